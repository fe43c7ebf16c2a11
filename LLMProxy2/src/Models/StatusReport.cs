/*
 * Data shapes of one status report. The top-level report carries node identity, activity counts,
 * optional host telemetry, a metrics snapshot, and lists of customer, model and recent-request
 * entries. All are mutable property bags. Strings and lists default to non-null values, except the
 * fields declared nullable.
 */
namespace LLMProxy2.Models;

/// <summary>What the node sends to the monitoring ingest (camelCase, nulls left out).</summary>
public sealed class StatusReport
{
    public string ClientId { get; set; } = "";
    /// <summary>
    /// The timestamp is kept as a string, as are the Ts fields of the recent-request entries.
    /// </summary>
    public string Ts { get; set; } = "";
    public string Version { get; set; } = "";
    public string ModelMapEtag { get; set; } = "";
    public bool Running { get; set; }
    public bool Busy { get; set; }
    public int Workers { get; set; }
    public int InFlight { get; set; }
    public int IdleSeconds { get; set; }
    /// <summary>
    /// Null when no host sample is attached, so the field is then left out.
    /// </summary>
    public HostTelemetry? Host { get; set; }
    public MetricsSnapshot Metrics { get; set; } = new();
    public List<CustomerStatus> Customers { get; set; } = new();
    public List<ModelStatus> Models { get; set; } = new();
    /// <summary>
    /// A plain string here, not the PauseReason enum, and null when the node gives no reason.
    /// </summary>
    public string? PauseReason { get; set; }
    public List<RecentRequest>? RecentRequests { get; set; }
}

public sealed class CustomerStatus
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Active { get; set; }
    public int Pending { get; set; }
    public int Completed { get; set; }
    public int Failed { get; set; }
    public int AvgLatencyMs { get; set; }
    public long TotalTokens { get; set; }
    public string LastPath { get; set; } = "";
    public int LastStatus { get; set; }
    public string Backend { get; set; } = "";
    public string BackendModel { get; set; } = "";
    /// <summary>
    /// Sent along with each customer entry as a plain string.
    /// </summary>
    public string ApiKey { get; set; } = "";
}

public sealed class ModelStatus
{
    public string Id { get; set; } = "";
    public string State { get; set; } = "";
    public long LoadedContextLength { get; set; }
    public long MaxContextLength { get; set; }
    public List<string> Capabilities { get; set; } = new();
    public string Quantization { get; set; } = "";
    public string Source { get; set; } = "";
}

public sealed class RecentRequest
{
    public string Ts { get; set; } = "";
    public string Customer { get; set; } = "";
    public string Model { get; set; } = "";
    public string Path { get; set; } = "";
    public int Status { get; set; }
    public long PromptTokens { get; set; }
    public long CompletionTokens { get; set; }
    public long LatencyMs { get; set; }
    /// <summary>
    /// Both previews are optional and default to null, unlike the other strings here.
    /// </summary>
    public string? Preview { get; set; }
    public string? ResponsePreview { get; set; }
}
