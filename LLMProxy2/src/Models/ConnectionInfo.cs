/*
 * Live per-customer connection record. Counters, last-request details and token totals are plain
 * settable state, and the Text properties build display strings from them on each read. StatusText
 * feeds SummaryText, and LatencyText and TotalTokens feed MetricsText, so a format change in one
 * shows up in the composed lines.
 */
namespace LLMProxy2.Models;

public class ConnectionInfo
{
    public string CustomerId { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string EndpointPath { get; set; } = "";
    public DateTime ConnectedSince { get; set; } = DateTime.UtcNow;
    public DateTime LastActivity { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Same default priority as CustomerAccount.Priority.
    /// </summary>
    public int Priority { get; set; } = 5;
    public int PendingRequests { get; set; }
    public bool IsActive { get; set; }
    public int CompletedRequests { get; set; }
    public int FailedRequests { get; set; }
    public double AvgLatencyMs { get; set; }
    public int LastStatusCode { get; set; }
    public string LastRequestId { get; set; } = "";
    public string LastPath { get; set; } = "";
    public string LastPreview { get; set; } = "";
    public string LastCallerReference { get; set; } = "";
    public string LastCallerAddress { get; set; } = "";
    public string LastTransport { get; set; } = "";
    public string LastTranscriptRelativePath { get; set; } = "";
    public string LastTranscriptFullPath { get; set; } = "";
    public long TotalPromptTokens { get; set; }
    public long TotalCompletionTokens { get; set; }
    public long TotalCachedTokens { get; set; }

    public string StatusText => IsActive ? $"Active ({PendingRequests} pending)" : "Idle";
    /// <summary>
    /// Shows "-" until a request completes, so an unset average never appears as "0ms". F0 rounds,
    /// so 123.6 gives "124ms".
    /// </summary>
    public string LatencyText => CompletedRequests > 0 ? $"{AvgLatencyMs:F0}ms" : "-";
    /// <summary>
    /// Cached tokens are not added here; MetricsText lists them on their own.
    /// </summary>
    public long TotalTokens => TotalPromptTokens + TotalCompletionTokens;
    /// <summary>
    /// Falls back to the endpoint path until a request has recorded a path.
    /// </summary>
    public string SummaryText => !string.IsNullOrWhiteSpace(LastPath) ? $"{LastPath}  |  {StatusText}" : EndpointPath;
    public string DetailText => !string.IsNullOrWhiteSpace(LastPreview) ? LastPreview : EndpointPath;
    public string MetricsText =>
        $"OK {CompletedRequests}  |  Fail {FailedRequests}  |  Avg {LatencyText}  |  Tok {TotalTokens:N0}  |  Cache {TotalCachedTokens:N0}";
    public string CallerText
    {
        get
        {
            // Blank fields are skipped, so no empty segments or doubled separators appear. With
            // all three blank, the result is an empty string.
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(LastCallerReference))
                parts.Add(LastCallerReference);
            if (!string.IsNullOrWhiteSpace(LastCallerAddress))
                parts.Add(LastCallerAddress);
            if (!string.IsNullOrWhiteSpace(LastRequestId))
                parts.Add(LastRequestId);
            return string.Join("  |  ", parts);
        }
    }
}
