/*
 * Fleet-wide configuration with per-customer overrides keyed by customer id, ignoring case. Every
 * CustomerOverride field is nullable, so an override can leave any single setting unset.
 */
using System.Text.Json.Serialization;

namespace LLMProxy2.Models;

public sealed class FleetConfig
{
    public int Version { get; set; } = 1;
    public string? Etag { get; set; }
    // Filled into the case-insensitive dictionary instead of being replaced by a case-sensitive one.
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, CustomerOverride> Customers { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class CustomerOverride
{
    public string? ApiKey { get; set; }
    public string? BackendUrl { get; set; }
    public bool? Enabled { get; set; }
    public int? RateLimitRpm { get; set; }
    public long? DailyTokenQuota { get; set; }
}
