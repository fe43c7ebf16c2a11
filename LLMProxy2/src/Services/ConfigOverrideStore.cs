/*
 * Keeps the latest fleet override configuration and its etag. When a payload with a new etag
 * arrives, both are replaced under one lock, and Changed is then raised with the new configuration
 * outside the lock.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using LLMProxy2.Models;

namespace LLMProxy2.Services;

public class ConfigOverrideStore
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private FleetConfig _current = new();
    private string _etag = "";
    private readonly object _lock = new();

    public event Action<FleetConfig>? Changed;

    public string Etag
    {
        get
        {
            lock (_lock) return _etag;
        }
    }

    public FleetConfig Current()
    {
        lock (_lock) return _current;
    }

    public void Update(JsonNode? configNode)
    {
        if (configNode == null) return;
        FleetConfig? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<FleetConfig>(configNode, JsonOpts);
        }
        catch
        {
            return;
        }
        // Payloads that fail to deserialize or lack a Customers map are dropped, keeping the
        // previous configuration.
        if (parsed?.Customers == null) return;

        var etag = !string.IsNullOrEmpty(parsed.Etag) ? parsed.Etag : ContentEtag(configNode);
        lock (_lock)
        {
            if (etag == _etag) return;
            _current = parsed;
            _etag = etag;
        }
        Changed?.Invoke(parsed);
    }

    private static string ContentEtag(JsonNode node)
    {
        // This fallback tag comes from the string hash of the JSON text. .NET randomizes string
        // hashes per process, so the tag only matches within one run.
        return node.ToJsonString().GetHashCode().ToString("x");
    }
}
