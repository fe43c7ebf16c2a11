/*
 * Shortens every absolute http or https URL in free text to its host name and leaves all other
 * text unchanged.
 */
using System.Text.RegularExpressions;

namespace LLMProxy2.Models;

public static class CallerFormat
{
    /// <summary>
    /// A match ends at whitespace or '|', so a URL inside a "  |  "-joined line stops at the
    /// separator.
    /// </summary>
    private static readonly Regex Url = new(@"https?://[^\s|]+", RegexOptions.Compiled);

    /// <summary>Replaces every absolute URL in the text by its host name.</summary>
    public static string ToHostOnly(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text ?? string.Empty;
        }

        return Url.Replace(text, match =>
            Uri.TryCreate(match.Value, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host)
                ? uri.Host
                : match.Value);
    }
}
