/*
 * Keeps a mapping from requested model names to replacement names, plus an optional default, as
 * one immutable snapshot held in a volatile field. Update builds a new snapshot from a JSON object
 * and swaps it in with a single write, so readers see either the old map or the new one entirely.
 * A payload without a "map" object, with an etag equal to the current one, or that fails to parse
 * leaves the current snapshot in place.
 */
using System.Text.Json.Nodes;

namespace LLMProxy2.Services;

/// <summary>
/// Holds the currently pushed public-to-upstream model mapping for a reverse connection.
/// Stored as an immutable snapshot so concurrent request handling can read without locks.
/// </summary>
public class ModelMapStore
{
    private sealed class Snapshot
    {
        public string Etag { get; }
        public Dictionary<string, string> Map { get; }
        public string? Default { get; }
        public string MatchMode { get; }
        public Snapshot(string etag, Dictionary<string, string> map, string? def, string matchMode)
        {
            Etag = etag;
            Map = map;
            Default = def;
            MatchMode = matchMode;
        }

        /// <summary>
        /// The starting snapshot has no entries, case-insensitive keys and match mode "exact".
        /// </summary>
        public static readonly Snapshot Empty = new("", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), null, "exact");
    }

    private volatile Snapshot _current = Snapshot.Empty;

    public string Etag => _current.Etag;

    public void Update(JsonNode? modelMapNode)
    {
        try
        {
            if (modelMapNode is not JsonObject obj) return;
            var mapNode = obj["map"] as JsonObject;
            if (mapNode == null) return;

            var etag = obj["etag"]?.GetValue<string>() ?? "";
            // Only a non-empty etag equal to the current one skips the rebuild; an empty etag
            // always rebuilds.
            if (etag.Length > 0 && etag == _current.Etag) return;

            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in mapNode)
            {
                // Keys and values are trimmed and blank ones dropped; a key differing only in case
                // overwrites an earlier one, and a non-string value throws, which aborts the whole
                // update.
                var k = kv.Key?.Trim();
                var v = kv.Value?.GetValue<string>()?.Trim();
                if (!string.IsNullOrWhiteSpace(k) && !string.IsNullOrWhiteSpace(v)) map[k] = v;
            }
            var def = obj["default"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(def)) def = null;
            // Stored in lower case, defaulting to "exact".
            var matchMode = obj["matchMode"]?.GetValue<string>()?.Trim().ToLowerInvariant() ?? "exact";
            _current = new Snapshot(etag, map, def, matchMode);
        }
        catch { /* ignore malformed payload; keep previous map */ }
    }

    public string Resolve(string? model)
    {
        // Reading the field once keeps all checks on the same snapshot even if Update swaps it
        // meanwhile.
        var s = _current;
        // A blank model is returned unchanged, and null becomes "".
        if (string.IsNullOrWhiteSpace(model)) return model ?? "";
        // A case-insensitive map hit wins, then the default, then the input. With map "gpt-4" to
        // "x" and default "y", "GPT-4" gives "x" and "other" gives "y".
        if (s.Map.TryGetValue(model, out var hit) && !string.IsNullOrWhiteSpace(hit)) return hit;
        if (!string.IsNullOrWhiteSpace(s.Default)) return s.Default!;
        return model;
    }

    public bool IsEmpty => _current.Map.Count == 0 && string.IsNullOrEmpty(_current.Default);

    /// <summary>
    /// Returns a copy, so callers cannot change the stored snapshot.
    /// </summary>
    public IDictionary<string, string> CurrentMap() => new Dictionary<string, string>(_current.Map, StringComparer.OrdinalIgnoreCase);
}
