using System.Text.Json.Serialization;
using LLMProxy2.Services;

namespace LLMProxy2.Models;

/// <summary>
/// Persisted customer record; the JsonIgnore counters and timestamps are runtime state and never
/// serialized.
/// </summary>
public class CustomerAccount
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("apiKey")]
    public string ApiKey { get; set; } = "";

    [JsonPropertyName("endpointPath")]
    public string EndpointPath { get; set; } = "";

    [JsonPropertyName("priority")]
    public int Priority { get; set; } = 5;

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("dailyTokenQuota")]
    public long DailyTokenQuota { get; set; } = 1000000;

    [JsonPropertyName("dailyRequestQuota")]
    public int DailyRequestQuota { get; set; } = 10000;

    /// <summary>
    /// Saved with the customer, so the day's usage survives a reload and the quota can trip.
    /// </summary>
    [JsonPropertyName("dailyTokensUsed")]
    public long DailyTokensUsed { get; set; }

    [JsonPropertyName("dailyRequestsUsed")]
    public int DailyRequestsUsed { get; set; }

    /// <summary>
    /// Defaults to today's UTC date at construction.
    /// </summary>
    [JsonPropertyName("lastResetDate")]
    public DateTime LastResetDate { get; set; } = DateTime.UtcNow.Date;

    [JsonIgnore]
    public DateTime LastRequestTime { get; set; } = DateTime.MinValue;

    [JsonPropertyName("rateLimitRpm")]
    public int RateLimitRpm { get; set; } = 60;

    [JsonPropertyName("delayMs")]
    public int DelayMs { get; set; } = 1;

    [JsonPropertyName("pollIntervalMs")]
    public int PollIntervalMs { get; set; } = 1000;

    [JsonPropertyName("minPollIntervalMs")]
    public int MinPollIntervalMs { get; set; } = 1000;

    [JsonPropertyName("maxPollIntervalMs")]
    public int MaxPollIntervalMs { get; set; } = 10000;

    [JsonPropertyName("hotWindowSeconds")]
    public int HotWindowSeconds { get; set; } = 3600;

    [JsonPropertyName("warmWindowSeconds")]
    public int WarmWindowSeconds { get; set; } = 3600;

    /// <summary>
    /// Backend-Variante dieses Customers: "openai" (Default, Standard-
    /// OpenAI-Dialog/Format), "azure" (OpenAI-on-Azure mit api-key-Header +
    /// Pflicht-api-version-Query) oder "invokeai" (eigenes InvokeAI-Backend —
    /// kein Chat: jobType-Passthrough, bearer-Header, OpenAPI-Discovery). Mit
    /// <see cref="BackendUrl"/> + <see cref="BackendModel"/> +
    /// <see cref="BackendApiKey"/> ersetzt es den / überschreibt den Einzel-Backend.
    /// Im Modell tolerant über <see cref="IsAzure"/> / <see cref="IsInvokeAI"/>
    /// gelesen.
    /// </summary>
    [JsonPropertyName("backendType")]
    public string BackendType { get; set; } = "openai";

    /// <summary>
    /// Case-insensitive; any other value, including "", counts as neither azure nor invokeai.
    /// </summary>
    [JsonIgnore]
    public bool IsAzure => string.Equals(BackendType, "azure", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public bool IsInvokeAI => string.Equals(BackendType, "invokeai", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Backend-URL (Basis, ohne /v1) genau für diesen Kunden.
    /// </summary>
    [JsonPropertyName("backendUrl")]
    public string BackendUrl { get; set; } = "";

    /// <summary>
    /// Optionales Pro-Customer-Texttest-Modell für diesen API-Kunden.
    /// </summary>
    public string TestModel { get; set; } = "";

    /// <summary>Backend-Modell-KENNUNG für diesen Kunden (z.B. "qwen3.5-27b").</summary>
    [JsonPropertyName("backendModel")]
    public string BackendModel { get; set; } = "";

    /// <summary>Backend-API-Key genau für diesen Kunden.</summary>
    [JsonPropertyName("backendApiKey")]
    public string BackendApiKey { get; set; } = "";

    /// <summary>
    /// Resolved values are recomputed on every read and never serialized.
    /// </summary>
    [JsonIgnore]
    public string EndpointDisplay => JumpServerEndpointResolver.GetEndpointDisplay(this);

    [JsonIgnore]
    public string ResolvedJumpServerUrl => JumpServerEndpointResolver.GetJumpServerUrl(this);

    [JsonIgnore]
    public string ResolvedOpenAiBaseUrl => JumpServerEndpointResolver.GetOpenAiBaseUrl(this);

    /// <summary>
    /// Per-Customer prompt enhancement directive appended to the system prompt
    /// on every request that resolves to this customer. Empty/whitespace = no
    /// enhancement (byte-for-byte unchanged behavior). Retained when the
    /// customer is toggled off/on, consistent with keyword-rule retention.
    /// </summary>
    [JsonPropertyName("promptEnhancement")]
    public string PromptEnhancement { get; set; } = "";

    /// <summary>End-to-end prompt response cache (non-stateful). Defaults OFF —
    /// existing customers are unchanged until explicitly enabled.</summary>
    [JsonPropertyName("enableStatefulCache")]
    public bool EnableStatefulCache { get; set; } = false;

    /// <summary>
    /// CreatedAt and UpdatedAt default to construction time, so a record missing them in JSON gets
    /// the load time.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("updatedAt")]
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("metadata")]
    public Dictionary<string, string> Metadata { get; set; } = new();
}
