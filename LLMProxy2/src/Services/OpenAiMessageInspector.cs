/*
 * Inspects OpenAI-style request and response JSON to decide whether a request carries image input
 * and to build short one-line previews of the latest user message and the assistant reply.
 * Requests are walked as JsonNode trees and responses as read-only JsonDocument elements, so text
 * extraction exists twice: ExtractMessageText for nodes and ExtractTextContent for elements. Every
 * preview ends in TrimPreview. A parse failure gives a trimmed copy of the raw body instead of an
 * exception.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LLMProxy2.Services;

public static class OpenAiMessageInspector
{
    /// <summary>
    /// Returns true at the first message object with vision content. A missing or non-array
    /// messages field gives false, and entries that are not objects are skipped.
    /// </summary>
    public static bool ContainsVisionInput(JsonObject? root)
    {
        if (root?["messages"] is not JsonArray messages)
            return false;

        foreach (var node in messages)
        {
            if (node is not JsonObject message)
                continue;

            if (MessageContainsVision(message))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Walks messages from the end so the most recent user message wins, comparing role without
    /// regard to case. If there is no such message, a string input field is tried; failing that,
    /// the trimmed raw body is returned.
    /// </summary>
    public static string ExtractLatestUserPreview(string? requestBody)
    {
        if (string.IsNullOrWhiteSpace(requestBody))
            return string.Empty;

        try
        {
            var root = JsonNode.Parse(requestBody) as JsonObject;
            var messages = root?["messages"] as JsonArray;
            if (messages != null)
            {
                for (int i = messages.Count - 1; i >= 0; i--)
                {
                    if (messages[i] is not JsonObject message)
                        continue;

                    if (!string.Equals(GetString(message["role"]), "user", StringComparison.OrdinalIgnoreCase))
                        continue;

                    return BuildPreview(message);
                }
            }

            // Reached when there is no messages array or it holds no user entry.
            var input = GetString(root?["input"]);
            if (!string.IsNullOrWhiteSpace(input))
                return TrimPreview(input);
        }
        catch
        {
            // Text that is not valid JSON still yields a preview from the raw body.
            return TrimPreview(requestBody);
        }

        return TrimPreview(requestBody);
    }

    public static string ExtractAssistantPreview(string? responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
            return string.Empty;

        try
        {
            using var document = JsonDocument.Parse(responseBody);
            var root = document.RootElement;

            // Only the first choice is read. A choice without a message property makes GetProperty
            // throw, which lands in the catch and previews the raw body.
            if (root.TryGetProperty("choices", out var choices) &&
                choices.ValueKind == JsonValueKind.Array &&
                choices.GetArrayLength() > 0)
            {
                var first = choices[0];
                var message = first.GetProperty("message");
                if (message.TryGetProperty("content", out var content))
                {
                    return TrimPreview(ExtractTextContent(content));
                }
            }

            // Text from every output item's content is joined with spaces, and blank pieces are
            // dropped.
            if (root.TryGetProperty("output", out var output) && output.ValueKind == JsonValueKind.Array)
            {
                var parts = new List<string>();
                foreach (var item in output.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.Object &&
                        item.TryGetProperty("content", out var contentItem))
                    {
                        var text = ExtractTextContent(contentItem);
                        if (!string.IsNullOrWhiteSpace(text))
                            parts.Add(text);
                    }
                }

                if (parts.Count > 0)
                    return TrimPreview(string.Join(" ", parts));
            }

            // Error bodies preview the error itself, given either as a plain string or as
            // error.message.
            if (root.TryGetProperty("error", out var error))
            {
                if (error.ValueKind == JsonValueKind.String)
                    return TrimPreview(error.GetString());

                if (error.ValueKind == JsonValueKind.Object &&
                    error.TryGetProperty("message", out var errorMessage))
                {
                    return TrimPreview(errorMessage.GetString());
                }
            }
        }
        catch
        {
            return TrimPreview(responseBody);
        }

        return TrimPreview(responseBody);
    }

    /// <summary>
    /// Accepts content that is either a plain string or an array of typed parts. Parts of type
    /// text, input_text or output_text add their trimmed text, and with includeImageMarkers, image
    /// parts add "[image]". Pieces are joined by newlines, so a result with nothing in it is an
    /// empty string. Example: a text part "hi" followed by an image_url part, with markers on,
    /// gives "hi\n[image]".
    /// </summary>
    public static string? ExtractMessageText(JsonNode? contentNode, JsonObject? message = null, bool includeImageMarkers = false)
    {
        var parts = new List<string>();

        var raw = GetString(contentNode);
        if (!string.IsNullOrWhiteSpace(raw))
            parts.Add(raw.Trim());

        if (contentNode is JsonArray contentArray)
        {
            foreach (var part in contentArray)
            {
                if (part is not JsonObject obj)
                    continue;

                var type = GetString(obj["type"]) ?? string.Empty;
                if (type.Equals("text", StringComparison.OrdinalIgnoreCase) ||
                    type.Equals("input_text", StringComparison.OrdinalIgnoreCase) ||
                    type.Equals("output_text", StringComparison.OrdinalIgnoreCase))
                {
                    var text = GetString(obj["text"]);
                    if (!string.IsNullOrWhiteSpace(text))
                        parts.Add(text.Trim());
                }
                else if (includeImageMarkers && IsImageType(type))
                {
                    parts.Add("[image]");
                }
            }
        }

        // A message-level images array adds one summary marker; three entries give "[3 images]".
        if (message?["images"] is JsonArray imagesArray && includeImageMarkers && imagesArray.Count > 0)
            parts.Add(imagesArray.Count == 1 ? "[image]" : $"[{imagesArray.Count} images]");

        return string.Join("\n", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>
    /// Vision means a non-empty images array, a message-level image_url, or any content part whose
    /// type is an image type or which carries image_url.
    /// </summary>
    private static bool MessageContainsVision(JsonObject message)
    {
        if (message["images"] is JsonArray images && images.Count > 0)
            return true;

        if (message["image_url"] != null)
            return true;

        if (message["content"] is not JsonArray content)
            return false;

        foreach (var node in content)
        {
            if (node is not JsonObject obj)
                continue;

            var type = GetString(obj["type"]) ?? string.Empty;
            if (IsImageType(type) || obj["image_url"] != null)
                return true;
        }

        return false;
    }

    private static bool IsImageType(string type) =>
        type.Equals("image", StringComparison.OrdinalIgnoreCase) ||
        type.Equals("image_url", StringComparison.OrdinalIgnoreCase) ||
        type.Equals("input_image", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The fallback covers vision that the text pass does not mark, such as a message-level
    /// image_url, so an image-only message never previews as empty.
    /// </summary>
    private static string BuildPreview(JsonObject message)
    {
        var text = ExtractMessageText(message["content"], message, includeImageMarkers: true);
        if (string.IsNullOrWhiteSpace(text) && MessageContainsVision(message))
            text = "[image]";

        return TrimPreview(text);
    }

    /// <summary>
    /// Works on JsonElement values from response bodies. Unlike ExtractMessageText, it joins pieces
    /// with spaces and does not trim each piece. A text-typed part without a string text value adds
    /// nothing.
    /// </summary>
    private static string ExtractTextContent(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.String)
            return element.GetString() ?? string.Empty;

        if (element.ValueKind != JsonValueKind.Array)
            return string.Empty;

        var parts = new List<string>();
        foreach (var item in element.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                continue;

            if (item.TryGetProperty("type", out var typeElement) &&
                typeElement.ValueKind == JsonValueKind.String)
            {
                var type = typeElement.GetString() ?? string.Empty;
                if (type.Equals("text", StringComparison.OrdinalIgnoreCase) ||
                    type.Equals("input_text", StringComparison.OrdinalIgnoreCase) ||
                    type.Equals("output_text", StringComparison.OrdinalIgnoreCase))
                {
                    if (item.TryGetProperty("text", out var textElement) && textElement.ValueKind == JsonValueKind.String)
                    {
                        parts.Add(textElement.GetString() ?? string.Empty);
                        continue;
                    }
                }

                if (IsImageType(type))
                    parts.Add("[image]");
            }
        }

        return string.Join(" ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>
    /// Replaces CR, LF and tab with spaces, collapses runs of spaces into one, trims, and caps the
    /// result at 180 characters plus "...". Example: a 200-character line becomes its first 180
    /// characters and "...", 183 characters in total.
    /// </summary>
    private static string TrimPreview(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var normalized = value.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
        while (normalized.Contains("  "))
            normalized = normalized.Replace("  ", " ");
        normalized = normalized.Trim();

        return normalized.Length > 180 ? normalized[..180] + "..." : normalized;
    }

    /// <summary>
    /// Only JSON string values produce text. Numbers, booleans, objects and arrays give null,
    /// because GetValue&lt;string&gt; throws on them and the exception is swallowed, so a
    /// non-string role or type reads as absent.
    /// </summary>
    private static string? GetString(JsonNode? node)
    {
        if (node is not JsonValue value)
            return null;

        try
        {
            return value.GetValue<string>();
        }
        catch
        {
            return null;
        }
    }
}
