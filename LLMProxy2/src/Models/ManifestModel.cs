namespace LLMProxy2.Models;

/// <summary>One model of the catalogue: where to download it and what it must contain.</summary>
public sealed class ManifestModel
{
    public string Id { get; set; } = "";
    public string? DisplayName { get; set; }
    /// <summary>"zip" or "gguf".</summary>
    public string Format { get; set; } = "";
    public string Url { get; set; } = "";
    /// <summary>0 when unknown.</summary>
    public long SizeBytes { get; set; }
    public string? Sha256 { get; set; }
    public string? Target { get; set; }
    public List<string>? ExpectFiles { get; set; }
    public string? ExtractTo { get; set; }
}
