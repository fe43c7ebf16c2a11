using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using LLMProxy2.Models;

namespace LLMProxy2.Services;

/// <summary>
/// Swaps each customer's active keyword mappings for their replacements in outgoing text and back
/// in responses.
/// </summary>
public class AnonymizationService
{
    private readonly DatabaseManager _db;

    // Fires once per keyword replacement (customerId, original, replacement).
    // DataUriRegex shields inline base64 data URIs before anonymization and
    // restores them after, so short terms cannot corrupt image payloads.
    public event Action<string, string, string>? OnWordAnonymized;
    private static readonly Regex DataUriRegex = new(
        @"data:[\w.+-]+/[\w.+-]+;base64,[A-Za-z0-9+/=]+",
        RegexOptions.Compiled);

    // Literal (non-structural) values inside JSON request bodies are anonymized
    // node-by-node instead — see AnonymizeJsonBody; this regex stays string-level.

    // Per-customer compiled-pattern cache, invalidated via InvalidateCache.
    private readonly Dictionary<string, List<(Regex regex, KeywordMapping mapping)>> _cache = new();
    private readonly object _cacheLock = new();

    private readonly string _baseUrl;

    /// <param name="baseUrl">The upstream chat API (DeepSeek:BaseUrl) that the keyword scan asks.</param>
    public AnonymizationService(DatabaseManager db, string baseUrl = "https://api.deepseek.com")
    {
        _db = db;
        _baseUrl = baseUrl.TrimEnd('/');
    }

    public void InvalidateCache(string customerId)
    {
        lock (_cacheLock)
        {
            _cache.Remove(customerId);
        }
    }

    /// <summary>
    /// Builds and caches one compiled regex per active mapping under the lock, so concurrent first
    /// calls for a customer compile only once. A customer with no valid mappings caches an empty
    /// list, which callers treat as "nothing to do".
    /// </summary>
    private List<(Regex regex, KeywordMapping mapping)> GetCompiledPatterns(string customerId)
    {
        lock (_cacheLock)
        {
            if (_cache.TryGetValue(customerId, out var cached)) return cached;

            var rows = _db.GetKeywordMappings(customerId).Where(m => m.IsActive).ToList();
            var compiled = new List<(Regex, KeywordMapping)>();

            foreach (var mapping in rows)
            {
                try
                {
                    var pattern = mapping.BuildRegexPattern();
                    // Case-insensitive unless the mapping asks otherwise; Compiled trades a slower
                    // first build for faster reuse from the cache.
                    var options = (mapping.CaseSensitive ? 0 : RegexOptions.IgnoreCase) | RegexOptions.Compiled;
                    compiled.Add((new Regex(pattern, options), mapping));
                }
                catch
                {
                    // Skip invalid patterns; one bad mapping must not break anonymization.
                }
            }

            // The cached list stays until InvalidateCache, so edits to mappings are invisible
            // until then.
            _cache[customerId] = compiled;
            return compiled;
        }
    }

    public string Anonymize(string text, string customerId)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var compiled = GetCompiledPatterns(customerId);
        if (compiled.Count == 0) return text;

        // Shield inline image data: URIs from substitution so short mapping
        // terms like "id"/"sig" can't corrupt base64. Restored unchanged
        // after the anonymization pass below.
        List<string>? shielded = null;
        // Each data URI becomes "\0IMG<n>\0", e.g. the second one found turns into "\0IMG1\0". The
        // NUL delimiters keep the placeholder out of ordinary text and mapping terms.
        var result = DataUriRegex.Replace(text, match =>
        {
            shielded ??= new List<string>();
            shielded.Add(match.Value);
            return "\0IMG" + (shielded.Count - 1) + "\0";
        });

        // Mappings run in cache order, so a later pattern sees the output of earlier ones and can
        // match inside a replacement already inserted.
        foreach (var (regex, mapping) in compiled)
        {
            var replacement = mapping.Replacement;
            result = regex.Replace(result, match =>
            {
                var preserved = PreserveCase(match.Value, replacement);
                // Fires once per match, not once per distinct term.
                OnWordAnonymized?.Invoke(customerId, match.Value, preserved);
                return preserved;
            });
        }

        if (shielded != null)
        {
            // Placeholders are restored only after all mappings ran; a mapping that matches a
            // placeholder's text would leave it unrestored.
            for (var i = 0; i < shielded.Count; i++)
            {
                result = result.Replace("\0IMG" + i + "\0", shielded[i]);
            }
        }
        return result;
    }

    // OpenAI envelope keys whose values must stay verbatim:
    // messages[].role, type tags and the model name are never mutated.
    private static bool IsStructuralField(string key)
        => key == "role" || key == "type" || key == "model";

    // Per-string anonymization of a JSON request body: literal values are
    // substituted individually so the JSON structure stays intact (a
    // whole-blob regex pass could touch spans straddling `":` / `",`).
    // Non-JSON bodies fall back to the plain string path.
    public string AnonymizeJsonBody(string body, string customerId)
    {
        if (string.IsNullOrEmpty(body)) return body;
        // Returning early keeps the body byte-identical when there is nothing to replace, avoiding
        // a needless parse and re-serialize.
        if (GetCompiledPatterns(customerId).Count == 0) return body;
        try
        {
            var root = JsonNode.Parse(body);
            // A literal "null" body parses to a null node and goes down the string path.
            if (root == null) return Anonymize(body, customerId);
            AnonymizeNode(root, customerId);
            // Re-serializing drops the original whitespace and formatting even where no value
            // changed.
            return root.ToJsonString(_jsonBodyOptions);
        }
        catch
        {
            // Non-JSON body (form data, plain text) — keep the old string path.
            return Anonymize(body, customerId);
        }
    }

    // Relaxed encoder: the default JsonSerializerOptions escapes +, =, & as
    // \u002B etc., which would change bytes outside anonymized spans.
    private static readonly JsonSerializerOptions _jsonBodyOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Walks objects and arrays recursively; only string values are rewritten, while numbers,
    /// booleans and nulls are left as they are.
    /// </summary>
    private void AnonymizeNode(JsonNode node, string customerId)
    {
        if (node is JsonObject obj)
        {
            // Snapshot keys: assigning into `obj[key]` below must not mutate
            // the collection being enumerated.
            foreach (var key in obj.Select(kv => kv.Key).ToList())
            {
                var child = obj[key];
                if (child is JsonValue)
                {
                    // The structural check looks at the key alone, so a "model" or "type" key at
                    // any depth is skipped.
                    if (IsStructuralField(key)) continue;
                    if (!child.AsValue().TryGetValue<string>(out var s) || s == null) continue;
                    var replacedString = Anonymize(s, customerId);
                    // Nodes are replaced only when the text changed, so untouched values keep
                    // their original node.
                    if (!string.Equals(replacedString, s, StringComparison.Ordinal))
                        obj[key] = JsonValue.Create(replacedString);
                }
                else if (child != null)
                {
                    AnonymizeNode(child, customerId);
                }
            }
        }
        else if (node is JsonArray arr)
        {
            for (var i = 0; i < arr.Count; i++)
            {
                var child = arr[i];
                // Array elements have no key, so strings in arrays are always anonymized, even
                // inside structural lists.
                if (child is JsonValue)
                {
                    if (!child.AsValue().TryGetValue<string>(out var s) || s == null) continue;
                    var replacedString = Anonymize(s, customerId);
                    if (!string.Equals(replacedString, s, StringComparison.Ordinal))
                        arr[i] = JsonValue.Create(replacedString);
                }
                else if (child != null)
                {
                    AnonymizeNode(child, customerId);
                }
            }
        }
    }

    /// <summary>
    /// Reverses Anonymize by matching each Replacement and restoring OriginalPattern. It always
    /// matches case-insensitively, whatever CaseSensitive says, and treats OriginalPattern as
    /// literal text.
    /// </summary>
    public string Deanonymize(string text, string customerId)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var compiled = GetCompiledPatterns(customerId);
        if (compiled.Count == 0) return text;

        // Apply longest replacements first so a short token can't match inside
        // a longer already-restored word.
        var entries = compiled
            .Where(p => p.mapping.IsActive)
            .OrderByDescending(p => p.mapping.Replacement.Length)
            .ToList();
        if (entries.Count == 0) return text;

        var result = text;
        foreach (var (_, mapping) in entries)
        {
            // Escaped because replacements are literal text, unlike the patterns used for
            // anonymization.
            var escaped = Regex.Escape(mapping.Replacement);
            // An \b boundary only on whole-word mappings, so a mid-word
            // replacement ("pla" inside "replacement") can't fire the regex.
            var pattern = mapping.MatchWholeWord ? $@"\b{escaped}\b" : escaped;
            // A new Regex is built on every call; unlike the forward direction, these are not
            // cached.
            result = Regex.Replace(result, pattern, match =>
                PreserveCase(match.Value, mapping.OriginalPattern),
                RegexOptions.IgnoreCase);
        }

        return result;
    }

    // ===== AI-powered keyword detection =====

    public async Task<List<KeywordMapping>> ScanAndSuggestKeywords(string sampleText, string customerId, string apiKey)
    {
        var prompt = BuildKeywordDetectionPrompt(sampleText);
        var suggestions = new List<KeywordMapping>();

        try
        {
            // A new client per scan with a 60-second limit; a timeout lands in the catch and
            // yields an empty list.
            using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            var requestBody = JsonSerializer.Serialize(new
            {
                model = "deepseek-chat",
                messages = new[]
                {
                    new { role = "system", content = "You are a keyword anonymization assistant. Identify sensitive information that should be replaced. Return ONLY valid JSON." },
                    new { role = "user", content = prompt }
                },
                temperature = 0.1,
                max_tokens = 2000
            });
            var request = new System.Net.Http.HttpRequestMessage(
                System.Net.Http.HttpMethod.Post,
                _baseUrl + "/v1/chat/completions")
            {
                Content = new System.Net.Http.StringContent(requestBody, System.Text.Encoding.UTF8, "application/json")
            };
            request.Headers.Add("Authorization", $"Bearer {apiKey}");

            // The status code is not checked; an error body fails to parse and also yields no
            // suggestions.
            var response = await client.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();
            suggestions = ParseKeywordSuggestions(json, customerId);
        }
        catch
        {
            // Best-effort; a failed scan just yields no suggestions.
        }

        return suggestions;
    }

    public static string BuildKeywordDetectionPrompt(string sampleText)
    {
        return $@"Analyze this text and identify ALL sensitive information that should be anonymized.
For each item, suggest a replacement that preserves the same meaning/structure/format.

Categories to detect:
1. API keys, tokens, secrets
2. Company names
3. Personal names
4. Email addresses
5. Phone numbers
6. IP addresses
7. URLs containing credentials
8. Project/internal code names
9. Database connection strings
10. Any other PII

Return ONLY a JSON array, no other text:
[
  {{""original"": ""ExactText"", ""replacement"": ""ReplacementText"", ""category"": ""category_name"", ""wholeWord"": true}},
  ...
]

Important: replacement should preserve:
- Same case pattern (uppercase stays uppercase)
- Same length where possible
- Same format structure
- Same meaning domain

Text to analyze:
---
{sampleText}
---";
    }

    /// <summary>
    /// Expects a chat-completions response whose first choice content holds a JSON array, possibly
    /// wrapped in prose or fences.
    /// </summary>
    public static List<KeywordMapping> ParseKeywordSuggestions(string jsonResponse, string customerId)
    {
        var results = new List<KeywordMapping>();
        try
        {
            using var doc = JsonDocument.Parse(jsonResponse);
            var content = doc.RootElement
                .GetProperty("choices")[0]
                .GetProperty("message")
                .GetProperty("content")
                .GetString();

            if (string.IsNullOrEmpty(content)) return results;

            // Extract the JSON array from the response (strip markdown fences).
            var start = content.IndexOf('[');
            var end = content.LastIndexOf(']');
            // If ']' comes before '[', Substring gets a negative length and throws; the catch then
            // returns an empty list.
            if (start < 0 || end < 0) return results;

            var arrayJson = content.Substring(start, end - start + 1);
            var suggestions = JsonSerializer.Deserialize<List<KeywordSuggestion>>(
                arrayJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (suggestions != null)
            {
                foreach (var s in suggestions)
                {
                    if (string.IsNullOrEmpty(s.Original) || string.IsNullOrEmpty(s.Replacement)) continue;
                    results.Add(new KeywordMapping
                    {
                        CustomerId = customerId,
                        OriginalPattern = s.Original.Trim(),
                        Replacement = s.Replacement.Trim(),
                        CaseSensitive = true,
                        MatchWholeWord = s.WholeWord,
                        Category = s.Category ?? "detected",
                        CreatedAt = DateTime.UtcNow
                    });
                }
            }
        }
        catch
        {
            // Malformed AI response; return whatever was parsed before the error.
        }

        return results;
    }

    /// <summary>
    /// Applies the casing shape of the matched text to the replacement, e.g. "ACME" gives "WIDGET"
    /// and "Acme" gives "Widget". One-letter input skips the upper and lower rules and falls to the
    /// Title Case rule, so "A" still gets a capitalized replacement. Mixed case such as "aCME" or
    /// "Muster AG" returns the replacement unchanged, so it comes back as it was written.
    /// </summary>
    public static string PreserveCase(string original, string replacement)
    {
        if (string.IsNullOrEmpty(original) || string.IsNullOrEmpty(replacement)) return replacement;

        // ALL CAPS input -> ALL CAPS replacement.
        if (original == original.ToUpperInvariant() && original.Length > 1)
            return replacement.ToUpperInvariant();

        // all lower input -> all lower replacement.
        if (original == original.ToLowerInvariant() && original.Length > 1)
            return replacement.ToLowerInvariant();

        // Title Case input (first letter upper, rest lower) -> first letter upper replacement.
        if (original.Length > 0 && char.IsUpper(original[0]) && original[1..] == original[1..].ToLowerInvariant())
            return char.ToUpper(replacement[0]) + replacement[1..].ToLowerInvariant();

        return replacement;
    }

    private class KeywordSuggestion
    {
        public string Original { get; set; } = "";
        public string Replacement { get; set; } = "";
        public string Category { get; set; } = "";
        public bool WholeWord { get; set; } = true;
    }
}
