/*
 * Plain data carriers with no behaviour: TranscriptRecord holds one request's identity, timing,
 * token counts, cost, caller details and text previews, and TokenTimelineBucket holds prompt,
 * completion and cached token counts under a UTC start time.
 */
namespace LLMProxy2.Models;

/// <summary>One handled request; bodies are null when content is not kept.</summary>
public sealed class TranscriptRecord
{
    public DateTime TimestampUtc { get; set; }
    /// <summary>
    /// Every string property except the two bodies starts as an empty string, so only RequestBody
    /// and ResponseBody can be null.
    /// </summary>
    public string RequestId { get; set; } = "";
    public string CustomerId { get; set; } = "";
    public string Method { get; set; } = "";
    public string Path { get; set; } = "";
    public string? RequestBody { get; set; }
    public string? ResponseBody { get; set; }
    public int StatusCode { get; set; }
    public double LatencyMs { get; set; }
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
    public long CachedTokens { get; set; }
    public double Cost { get; set; }
    public string CallerReference { get; set; } = "";
    public string CallerAddress { get; set; } = "";
    public string ClientInfo { get; set; } = "";
    public string Transport { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public string FullPath { get; set; } = "";
    public string Model { get; set; } = "";
    public string RequestPreview { get; set; } = "";
    public string ResponsePreview { get; set; } = "";
}

public sealed class TokenTimelineBucket
{
    public DateTime BucketStartUtc { get; set; }
    public long PromptTokens { get; set; }
    public long CompletionTokens { get; set; }
    public long CachedTokens { get; set; }
}
