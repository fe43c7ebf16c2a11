/*
 * Snapshot of aggregated proxy metrics. Counters and totals are set from outside, while
 * SuccessRate, TotalTokens and the input/output aliases derive from them on each read.
 */
namespace LLMProxy2.Models;

public class MetricsSnapshot
{
    public int TotalRequests { get; set; }
    public int TotalSuccesses { get; set; }
    public int TotalFailures { get; set; }
    /// <summary>
    /// Zero requests gives 0 instead of dividing by zero. With 2 successes out of 3 requests the
    /// value is 66.67, which rounds to 67.
    /// </summary>
    public int SuccessRate =>
        TotalRequests <= 0 ? 0 : (int)Math.Round((double)TotalSuccesses / TotalRequests * 100d);
    public int StreamingRequests { get; set; }
    public int NonStreamingRequests { get; set; }
    public long TotalPromptTokens { get; set; }
    public long TotalCompletionTokens { get; set; }
    public long TotalTokens => TotalPromptTokens + TotalCompletionTokens;
    public int AvgLatencyMs { get; set; }
    public DateTime? LastRequestTime { get; set; }
    public int ActiveCustomers { get; set; }
    public int TotalCustomers { get; set; }
    public int AnonymizedWords { get; set; }
    public int RateLimitedRequests { get; set; }
    /// <summary>
    /// Preformatted display string, not a TimeSpan.
    /// </summary>
    public string UptimeFormatted { get; set; } = "00:00:00";
    public Dictionary<string, int> PathCounts { get; set; } = new();

    /// <summary>Running cost total.</summary>
    public double TotalCost { get; set; }

    /// <summary>Total cached prompt tokens.</summary>
    public long TotalCachedTokens { get; set; }

    // Mobile-token-panel naming — same source, different display name.
    public long InputTokens => TotalPromptTokens;
    /// <summary>
    /// InputTokens and OutputTokens always equal the prompt and completion totals.
    /// </summary>
    public long OutputTokens => TotalCompletionTokens;
}
