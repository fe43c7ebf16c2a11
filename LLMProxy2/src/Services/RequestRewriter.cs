using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using LLMProxy2.Models;

namespace LLMProxy2.Services;

/// <summary>
/// Rewrites the <c>model</c> field in request bodies, maps entitlement model names to runtime
/// model IDs, and strips proxy-only metadata.
/// </summary>
public class RequestRewriter
{
    private readonly ModelMappings _mappings;

    public RequestRewriter(ModelMappings mappings)
    {
        _mappings = mappings;
    }

    public string MapModelToTarget(string m)
    {
        var key = m.Trim();
        if (_mappings.Mappings.TryGetValue(key, out var target))
            return target;
        // The lowercase lookup only helps when mapping keys are stored in lowercase; keys with
        // capitals match only on the exact trimmed name.
        if (_mappings.Mappings.TryGetValue(key.ToLower(), out var targetLower))
            return targetLower;
        // Unknown entitlement model passes through unchanged; runtime validation catches invalid IDs.
        return m;
    }

    /// <summary>
    /// The default "*" inserts a wildcard model when the body has no model value.
    /// </summary>
    public string RewriteRequestBody(string body) => RewriteRequestBody(body, MapModelToTarget, "*");

    public string RewriteRequestBody(string body, string fixedModel) => RewriteRequestBody(body, _ => fixedModel, fixedModel);

    public string RewriteRequestBody(string body, Func<string, string>? modelRewriter, string defaultModel)
    {
        if (string.IsNullOrEmpty(body)) return body;
        try
        {
            var obj = JsonNode.Parse(body) as JsonObject;
            if (obj != null)
            {
                // A present but non-value model (object, array) falls to the default branch and is
                // replaced by defaultModel.
                if (obj["model"] is JsonValue jv)
                {
                    if (modelRewriter != null)
                        obj["model"] = modelRewriter(jv.GetValue<string>() ?? "");
                }
                else if (!string.IsNullOrWhiteSpace(defaultModel))
                {
                    obj["model"] = defaultModel;
                }
            }
            return obj?.ToJsonString() ?? body;
        }
        catch { return body; }
    }

    /// <summary>
    /// Default-on <c>reasoning_effort: none</c> for local/thinking models so completion tokens are
    /// answer tokens by default. Injects only when the request names one of
    /// <paramref name="modelSubstrings"/> as a case-insensitive substring of its model and the client did
    /// not already choose a reasoning mode (<c>reasoning_effort</c> or <c>enable_thinking</c>).
    /// </summary>
    public static string InjectReasoningNoneDefault(string body, params string[] modelSubstrings)
    {
        if (string.IsNullOrEmpty(body) || modelSubstrings == null || modelSubstrings.Length == 0) return body;
        try
        {
            if (JsonNode.Parse(body) is not JsonObject obj) return body;
            var model = (obj["model"] as JsonValue)?.GetValue<string>() ?? "";
            if (model.Length == 0) return body;
            var match = false;
            foreach (var sub in modelSubstrings)
            {
                if (!string.IsNullOrEmpty(sub) &&
                    model.IndexOf(sub, StringComparison.OrdinalIgnoreCase) >= 0) { match = true; break; }
            }
            if (!match) return body;
            // Presence alone counts as a client choice, so an explicit null reasoning_effort also
            // suppresses injection.
            if (obj.ContainsKey("reasoning_effort") || obj.ContainsKey("enable_thinking")) return body;
            obj["reasoning_effort"] = "none";
            return obj.ToJsonString();
        }
        catch { return body; }
    }

    /// <summary>Delete proxy-only metadata (<c>session_id</c> and any property starting with <c>_</c>) from a request JSON body.</summary>
    public string StripProxyProperties(string body)
    {
        if (string.IsNullOrEmpty(body)) return body;
        try
        {
            if (JsonNode.Parse(body) is not JsonObject obj) return body;
            obj.Remove("session_id");
            // Keys are copied to a list first because removing entries while enumerating the
            // object would throw.
            foreach (var key in obj.Select(entry => entry.Key).Where(key => key.StartsWith('_')).ToList())
                obj.Remove(key);
            return obj.ToJsonString();
        }
        catch { return body; }
    }

    // Strip <think>…</think> blocks and any trailing unclosed <think>…
    private static readonly Regex ThinkBlockRegex = new(
        @"<think>.*?</think>|<thinking>.*?</thinking>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TrailingOpenThinkRegex = new(
        @"<think(?:ing)?>.*$",
        RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Remove thinking/reasoning tags from the assistant content of a JSON response body.
    /// </summary>
    /// <param name="body">Raw response body (stream chunk or full JSON).</param>
    /// <param name="path">Request path (e.g., "/v1/models", "/v1/chat/completions").</param>
    /// <returns>Cleaned body with tags removed.</returns>
    public string RewriteResponseBody(string body, string path)
    {
        if (string.IsNullOrEmpty(body)) return body;
        try
        {
            // Streaming chunks are not parsed, so reasoning tags inside streamed deltas reach the
            // client.
            if (body.TrimStart().StartsWith("data:")) return body;           // SSE chunk untouched
            // Any path ending in /models is also matched, e.g. a nested route under another
            // prefix.
            if (path == "/v1/models" || path.EndsWith("/models")) return body;
            if (!body.TrimStart().StartsWith('{') && !body.TrimStart().StartsWith('[')) return body;
            var node = JsonNode.Parse(body);
            if (node == null) return body;
            NormalizeAssistantContent(node);
            return node.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
        }
        catch { return body; }
    }

    public bool IsModelsEndpoint(string p) => p == "/v1/models" || p.EndsWith("/models");

    /// <summary>Rewrite <c>/api/v1/chat</c> → <c>/v1/chat/completions</c> and <c>/api/v1/xxx</c> → <c>/v1/xxx</c>.</summary>
    public static string NormalizeOpenAiPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "/v1/chat/completions";
        if (string.Equals(path, "/api/v1/chat", StringComparison.OrdinalIgnoreCase)) return "/v1/chat/completions";
        if (path.StartsWith("/api/v1/", StringComparison.OrdinalIgnoreCase)) return path.Replace("/api/v1/", "/v1/", StringComparison.OrdinalIgnoreCase);
        return path;
    }

    private static void NormalizeAssistantContent(JsonNode node)
    {
        if (node is not JsonObject root) return;
        if (root["choices"] is not JsonArray choices) return;
        foreach (var choice in choices)
        {
            if (choice is not JsonObject c) continue;
            if (c["message"] is not JsonObject msg) continue;
            // Tool calls and multi-part content are answers of their own and stay as they are.
            if (msg["tool_calls"] is not null || msg["content"] is JsonArray) continue;
            var content = TryGetString(msg["content"]);
            var reasoning = TryGetString(msg["reasoning_content"]);
            var finishReason = TryGetString(c["finish_reason"]);
            // content is always overwritten with a string, so a null content becomes "" or the
            // stripped reasoning text.
            msg["content"] = ExtractAnswer(content, reasoning, finishReason);
        }
    }

    private static string StripThinking(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var result = ThinkBlockRegex.Replace(text, string.Empty);
        // Runs after block removal so only an unclosed opening tag and everything after it is cut;
        // closed blocks never reach this pattern.
        result = TrailingOpenThinkRegex.Replace(result, string.Empty);
        return result.Trim();
    }

    private static string ExtractAnswer(string? content, string? reasoning, string? finishReason)
    {
        var cleaned = StripThinking(content);
        if (!string.IsNullOrWhiteSpace(cleaned)) return cleaned;
        // A response cut off by the token limit returns empty rather than exposing partial
        // reasoning as the answer.
        if (string.Equals(finishReason, "length", StringComparison.OrdinalIgnoreCase)) return string.Empty;
        // When the answer is empty after stripping, the reasoning text becomes the content as a
        // fallback.
        return StripThinking(reasoning);
    }

    private static string? TryGetString(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        // Non-string values such as numbers make GetValue throw; they are treated as absent.
        try { return v.GetValue<string>(); }
        catch { return null; }
    }
}
