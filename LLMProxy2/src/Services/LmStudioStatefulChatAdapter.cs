/*
 * Turns OpenAI-style POST /v1/chat/completions requests into LM Studio /api/v1/chat calls, and the
 * backend reply back into a chat.completion object. TryBuildRequest runs a fixed chain of checks,
 * each refusal giving a reason code. It then asks the session store for a prior response id: if
 * one exists, only the latest user text is sent with previous_response_id; if not, the full
 * non-system transcript is sent with a system prompt. BuildChatCompletionResponse saves the new
 * response id and updates prompt usage. A later request continues a session only after that step
 * has run for the previous turn.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LLMProxy2.Models;
using RelayCore;

namespace LLMProxy2.Services;

// ── Nebeneffekt-frei: unit-testbare Helfer ───────────────────────────────────
public sealed class LmStudioStatefulRequest
{
    public string SessionId { get; init; } = string.Empty;
    /// <summary>
    /// TryBuildRequest always sets this same path.
    /// </summary>
    public string TargetPath { get; init; } = "/api/v1/chat";
    public string RequestBody { get; init; } = string.Empty;
    public string RequestedModel { get; init; } = string.Empty;
    public string TargetModel { get; init; } = string.Empty;
    /// <summary>
    /// Either "started" or "continued"; BuildChatCompletionResponse compares it to decide how
    /// prompt usage accumulates.
    /// </summary>
    public string CacheStatus { get; init; } = "started";
}

public sealed class LmStudioStatefulResponse
{
    public string ResponseBody { get; init; } = string.Empty;
    public Dictionary<string, string> Headers { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);
    public (int Input, int Output) Tokens { get; init; }
    /// <summary>
    /// Prompt tokens from earlier turns of the same session; 0 on a first turn or when the backend
    /// returned no response id.
    /// </summary>
    public int CachedTokens { get; init; }
}

public sealed class LmStudioStatefulChatAdapter
{
    /// <summary>
    /// SessionHeader is read from the incoming headers; all five names are written back by
    /// CreateHeaders.
    /// </summary>
    public const string SessionHeader     = "X-LLMProxy-Session-Id";
    public const string CacheStatusHeader = "X-LLMProxy-Cache-Status";
    public const string CacheReasonHeader = "X-LLMProxy-Cache-Reason";
    public const string ResponseIdHeader  = "X-LLMProxy-Response-Id";
    public const string BackendPathHeader = "X-LLMProxy-Backend-Path";

    private readonly LmStudioSessionStore _store;

    public LmStudioStatefulChatAdapter(LmStudioSessionStore store) => _store = store;

    /// <summary>
    /// A header, when present, wins even if its value is blank (then null is returned, without
    /// falling back to the body). Otherwise the body's "session_id" string is used, and invalid
    /// JSON yields null.
    /// </summary>
    public string? GetSessionId(string? body, IDictionary<string, string>? headers)
    {
        if (headers is not null && TryGetHeaderValue(headers, SessionHeader, out var h))
            return NormalizeSessionId(h);
        if (string.IsNullOrWhiteSpace(body)) return null;
        try { return NormalizeSessionId(TryGetString(JsonNode.Parse(body)?["session_id"])); }
        catch { return null; }
    }

    /// <summary>
    /// Exact case-insensitive match, so a trailing slash or query string makes the path
    /// unsupported.
    /// </summary>
    public bool IsChatCompletionsPath(string path) =>
        string.Equals(path, "/v1/chat/completions", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// On refusal, reason holds the code; on success it holds the cache status.
    /// </summary>
    public bool TryBuildRequest(CustomerAccount customer, string path, string method,
        string? requestBody, IDictionary<string, string>? headers,
        out LmStudioStatefulRequest? request, out string? reason)
    {
        request = null;
        // The check order decides which reason is reported; for example, a GET without a session
        // id gives unsupported_method.
        if (!customer.EnableStatefulCache)                                              { reason = "stateful_disabled"; return false; }
        if (!string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))         { reason = "unsupported_method"; return false; }
        if (!IsChatCompletionsPath(path))                                               { reason = "unsupported_path"; return false; }
        var sessionId = GetSessionId(requestBody, headers);
        if (string.IsNullOrWhiteSpace(sessionId))                                       { reason = "session_missing"; return false; }
        if (string.IsNullOrWhiteSpace(requestBody))                                     { reason = "body_missing"; return false; }
        JsonNode? rootNode;
        try { rootNode = JsonNode.Parse(requestBody); }
        catch { reason = "invalid_json"; return false; }
        // An empty messages array counts as missing.
        if (rootNode is not JsonObject root || root["messages"] is not JsonArray messages || messages.Count == 0)
                                                                                        { reason = "messages_missing"; return false; }
        if (OpenAiMessageInspector.ContainsVisionInput(root))                           { reason = "multimodal_not_supported"; return false; }
        // An empty tools array passes, but any non-null tool_choice refuses the request.
        if (root["tools"] is JsonArray { Count: > 0 } || root["tool_choice"] is not null)
                                                                                        { reason = "tools_not_supported"; return false; }

        var requestedModel = TryGetString(root["model"]) ?? string.Empty;
        var targetModel    = ResolveTargetModel(customer, requestedModel);
        if (string.IsNullOrWhiteSpace(targetModel))                                     { reason = "model_missing"; return false; }

        // The presence of a stored id alone selects the mode, and the lookup also refreshes the
        // session's expiry.
        bool cacheContinued = _store.TryGetResponseId(customer.Id, sessionId, out var previousResponseId);
        // A continued turn sends only the newest user text, because earlier turns are reached
        // through previous_response_id.
        var input = cacheContinued ? ExtractLatestUserPrompt(messages) : BuildTranscript(messages);
        if (string.IsNullOrWhiteSpace(input))
            { reason = cacheContinued ? "latest_user_missing" : "text_messages_missing"; return false; }

        // The response_id returned for this request is what the next turn sends as
        // previous_response_id.
        var lmStudio = new JsonObject { ["model"] = targetModel, ["input"] = input, ["store"] = true };
        // System messages go out only on the first turn of a session, and are not resent on
        // continuation.
        if (!cacheContinued)
        {
            var systemPrompt = BuildSystemPrompt(messages);
            if (!string.IsNullOrWhiteSpace(systemPrompt)) lmStudio["system_prompt"] = systemPrompt;
        }
        else lmStudio["previous_response_id"] = previousResponseId;

        // Each option is copied only when present, and any scalar value passes, not only numbers.
        CopyNumber(root, lmStudio, "temperature");
        CopyNumber(root, lmStudio, "top_p");
        CopyNumber(root, lmStudio, "top_k");
        CopyNumber(root, lmStudio, "min_p");
        CopyNumber(root, lmStudio, "repeat_penalty");
        CopyNumber(root, lmStudio, "context_length");
        // max_tokens is renamed to max_output_tokens for the backend.
        CopyNumber(root, lmStudio, "max_tokens", "max_output_tokens");
        // Deep-cloned because a JSON node can belong to only one parent.
        if (root["reasoning"] is not null) lmStudio["reasoning"] = root["reasoning"]!.DeepClone();

        request = new LmStudioStatefulRequest
        {
            SessionId      = sessionId,
            TargetPath     = "/api/v1/chat",
            RequestBody    = lmStudio.ToJsonString(),
            RequestedModel = requestedModel,
            TargetModel    = targetModel,
            CacheStatus    = cacheContinued ? "continued" : "started",
        };
        reason = request.CacheStatus;
        return true;
    }

    /// <summary>
    /// lmStudioBody must be valid JSON, or JsonDocument.Parse throws; the model argument is echoed
    /// as is.
    /// </summary>
    public LmStudioStatefulResponse BuildChatCompletionResponse(
        string customerId, string model, LmStudioStatefulRequest request, string lmStudioBody)
    {
        using var doc  = JsonDocument.Parse(lmStudioBody);
        var root       = doc.RootElement;
        var assistant  = ExtractAssistantMessage(root);
        var responseId = TryGetString(root, "response_id");
        // Without a response id nothing is stored, so the next turn starts a new transcript.
        if (!string.IsNullOrWhiteSpace(responseId))
            _store.SaveResponseId(customerId, request.SessionId, responseId);

        // A missing stats object or field counts as 0.
        var inputTokens  = TryGetInt32(root, "stats", "input_tokens");
        var outputTokens = TryGetInt32(root, "stats", "total_output_tokens");
        var continued    = string.Equals(request.CacheStatus, "continued", StringComparison.OrdinalIgnoreCase);
        // For example, with 900 tokens stored from earlier turns, a continued turn reporting 1300
        // input tokens yields 900 cached tokens.
        var cachedTokens = !string.IsNullOrWhiteSpace(responseId)
            ? _store.UpdatePromptUsage(customerId, request.SessionId, responseId, inputTokens, continued) : 0;

        // The id reuses the backend response id when there is one, or else a 32-hex-digit GUID.
        var response = new JsonObject
        {
            ["id"]      = !string.IsNullOrWhiteSpace(responseId) ? $"chatcmpl_{responseId}" : $"chatcmpl_{Guid.NewGuid():N}",
            ["object"]  = "chat.completion",
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["model"]   = model,
            ["choices"] = new JsonArray
            {
                new JsonObject
                {
                    // Always a single choice, and finish_reason is fixed at "stop" whatever the
                    // backend returned.
                    ["index"] = 0,
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = assistant },
                    ["finish_reason"] = "stop",
                },
            },
            ["usage"] = new JsonObject
            {
                ["prompt_tokens"]     = inputTokens,
                ["completion_tokens"] = outputTokens,
                ["total_tokens"]      = inputTokens + outputTokens,
            },
        };
        var headers = CreateHeaders(request.SessionId, request.CacheStatus, request.TargetPath, responseId: responseId);
        headers["Content-Type"] = "application/json; charset=utf-8";
        return new LmStudioStatefulResponse
        {
            ResponseBody = response.ToJsonString(new JsonSerializerOptions { WriteIndented = false }),
            Headers      = headers,
            Tokens       = (inputTokens, outputTokens),
            CachedTokens = cachedTokens,
        };
    }

    /// <summary>
    /// The response-id and reason headers are added only when non-blank.
    /// </summary>
    public Dictionary<string, string> CreateHeaders(string sessionId, string status,
        string backendPath, string? responseId = null, string? reason = null)
    {
        var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [SessionHeader]     = sessionId,
            [CacheStatusHeader] = status,
            [BackendPathHeader] = backendPath,
        };
        if (!string.IsNullOrWhiteSpace(responseId)) h[ResponseIdHeader]  = responseId;
        if (!string.IsNullOrWhiteSpace(reason))     h[CacheReasonHeader] = reason;
        return h;
    }

    // ── Helfer ────────────────────────────────────────────────────────────────

    private static string ResolveTargetModel(CustomerAccount customer, string requestedModel)
    {
        // Precedence: the model named in the request, then BackendModel, then
        // Metadata["backendModel"].
        if (!string.IsNullOrWhiteSpace(requestedModel)) return requestedModel;
        if (!string.IsNullOrWhiteSpace(customer.BackendModel)) return customer.BackendModel;
        if (customer.Metadata.TryGetValue("backendModel", out var m) && !string.IsNullOrWhiteSpace(m)) return m;
        // A blank result here makes TryBuildRequest refuse with model_missing.
        return requestedModel;
    }

    /// <summary>
    /// Texts of all system messages, trimmed and joined by blank lines, in message order.
    /// </summary>
    private static string BuildSystemPrompt(JsonArray messages)
    {
        var parts = new List<string>();
        foreach (var node in messages)
            if (node is JsonObject o
                && TryGetString(o["role"]) is { } r
                && string.Equals(r, "system", StringComparison.OrdinalIgnoreCase)
                && OpenAiMessageInspector.ExtractMessageText(o["content"], o) is { } t
                && !string.IsNullOrWhiteSpace(t))
                parts.Add(t.Trim());
        return string.Join("\n\n", parts);
    }

    /// <summary>
    /// A message without a role counts as a user message, and unknown roles are labelled User; for
    /// example, the output is "User: hi\n\nAssistant: hello".
    /// </summary>
    private static string BuildTranscript(JsonArray messages)
    {
        var parts = new List<string>();
        foreach (var node in messages)
        {
            if (node is not JsonObject o) continue;
            var role = (TryGetString(o["role"]) ?? "user").Trim().ToLowerInvariant();
            if (role == "system") continue;
            var text = OpenAiMessageInspector.ExtractMessageText(o["content"], o);
            if (string.IsNullOrWhiteSpace(text)) continue;
            var label = role switch {
                "assistant" => "Assistant", "tool" => "Tool",
                _           => "User", };
            parts.Add($"{label}: {text.Trim()}");
        }
        return string.Join("\n\n", parts);
    }

    /// <summary>
    /// Scans backwards and returns the last user message with non-blank text; all earlier messages
    /// are ignored.
    /// </summary>
    private static string ExtractLatestUserPrompt(JsonArray messages)
    {
        for (int i = messages.Count - 1; i >= 0; i--)
            if (messages[i] is JsonObject o
                && string.Equals(TryGetString(o["role"]), "user", StringComparison.OrdinalIgnoreCase)
                && OpenAiMessageInspector.ExtractMessageText(o["content"], o) is { } t
                && !string.IsNullOrWhiteSpace(t))
                return t.Trim();
        return string.Empty;
    }

    /// <summary>
    /// Only items whose content is a plain string are read.
    /// </summary>
    private static string ExtractAssistantMessage(JsonElement root)
    {
        if (!root.TryGetProperty("output", out var output) || output.ValueKind != JsonValueKind.Array)
            return string.Empty;

        // LM Studio liefert bei Reasoning-Modellen zusätzlich zur Antwort ein "reasoning"-Item.
        // Texte der message sammeln; nur falls keine da sind, den reasoning-Text verwenden.
        var messageTexts = new List<string>();
        var reasoningTexts = new List<string>();
        foreach (var item in output.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            if (TryGetString(item, "type") == "message"
                && item.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String)
                messageTexts.Add(c.GetString() ?? string.Empty);
            else if (TryGetString(item, "type") == "reasoning"
                && item.TryGetProperty("content", out var rc) && rc.ValueKind == JsonValueKind.String)
                reasoningTexts.Add(rc.GetString() ?? string.Empty);
        }

        // Blank message texts are dropped, and reasoning text is used only when no message text
        // remains.
        var messages = messageTexts.Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
        if (messages.Count > 0) return string.Join("\n\n", messages);
        return string.Join("\n\n", reasoningTexts.Where(v => !string.IsNullOrWhiteSpace(v)));
    }

    private static void CopyNumber(JsonObject source, JsonObject target, string sourceName, string? targetName = null)
    {
        if (source[sourceName] is not JsonValue v) return;
        // Round-trips through JSON text to get a detached copy of the value.
        target[targetName ?? sourceName] = JsonNode.Parse(v.ToJsonString());
    }

    /// <summary>
    /// A linear scan with case-insensitive matching, whatever comparer the given dictionary uses.
    /// </summary>
    private static bool TryGetHeaderValue(IDictionary<string, string> headers, string name, out string? value)
    {
        foreach (var (k, v) in headers)
            if (string.Equals(k, name, StringComparison.OrdinalIgnoreCase)) { value = v; return true; }
        value = null; return false;
    }

    private static string? NormalizeSessionId(string? sessionId)
    {
        var t = sessionId?.Trim();
        return string.IsNullOrWhiteSpace(t) ? null : t;
    }

    private static string? TryGetString(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        // Non-string values such as numbers yield null.
        try { return v.GetValue<string>(); } catch { return null; }
    }

    private static string? TryGetString(JsonElement node, string propertyName) =>
        node.TryGetProperty(propertyName, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static int TryGetInt32(JsonElement node, string propertyName, string childPropertyName)
    {
        if (!node.TryGetProperty(propertyName, out var parent) || parent.ValueKind != JsonValueKind.Object) return 0;
        if (!parent.TryGetProperty(childPropertyName, out var child)) return 0;
        // Integers that fit only in 64 bits are narrowed by a cast to int; non-integer values give
        // 0.
        return child.TryGetInt32(out var i) ? i : child.TryGetInt64(out var l) ? (int)l : 0;
    }
}
