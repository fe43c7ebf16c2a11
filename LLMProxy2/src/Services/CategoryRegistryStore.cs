/*
 * Holds the category-to-model registry built from a JSON payload and replaces it whole on each
 * accepted update. Update parses the payload into a fresh registry and publishes it as one
 * immutable snapshot through a volatile field. Each snapshot pairs an etag with the registry built
 * from that same payload. A payload with an unchanged non-empty etag, a wrong shape or any
 * exception leaves the previous snapshot in place.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using LLMProxy2.Dispatch;

namespace LLMProxy2.Services;

public class CategoryRegistryStore
{
    private sealed class Snapshot
    {
        public static readonly Snapshot Empty = new("", null);
        public string Etag { get; }
        public DispatchLogic.CategoryRegistry? Registry { get; }

        public Snapshot(string etag, DispatchLogic.CategoryRegistry? registry)
        {
            Etag = etag;
            Registry = registry;
        }
    }

    private volatile Snapshot _current = Snapshot.Empty;

    public string Etag => _current.Etag;

    public DispatchLogic.CategoryRegistry? Current() => _current.Registry;

    public void Update(JsonNode? node)
    {
        try
        {
            if (node is not JsonObject o) return;
            if (o["categories"] is not JsonObject categories) return;
            // An empty etag disables the skip below, so an untagged payload is always rebuilt.
            string etag = o["etag"]?.GetValue<string>() ?? "";
            if (etag.Length > 0 && etag == _current.Etag) return;

            var registry = new DispatchLogic.CategoryRegistry();
            foreach (var kv in categories)
            {
                // Names are trimmed and lowercased, so " Code" and "code" land in one entry, and
                // the later one wins.
                string name = kv.Key?.Trim().ToLowerInvariant() ?? "";
                if (name.Length == 0) continue;
                if (kv.Value is not JsonArray arr) continue;
                var candidates = new List<DispatchLogic.CategoryCandidate>();
                foreach (var item in arr)
                {
                    string model = item?.GetValue<string>()?.Trim() ?? "";
                    if (model.Length == 0) continue;
                    candidates.Add(new DispatchLogic.CategoryCandidate(model, null));
                }
                if (candidates.Count > 0) registry.Categories[name] = candidates;
            }
            // When no category keeps a model, the snapshot still records the etag but carries a
            // null registry.
            _current = registry.Categories.Count > 0 ? new Snapshot(etag, registry) : new Snapshot(etag, null);
        }
        catch
        {
        }
    }
}
