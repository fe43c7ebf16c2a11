using System.Text.RegularExpressions;

namespace LLMProxy2.Services;

/// <summary>
/// Derives a short, readable identification of the calling client for request-audit logs.
///
/// Best-effort heuristic: the gateway only sees one request, so a proxy chain
/// cannot be reconstructed end-to-end. The most reliable signal is the resolved source
/// IP; the rest is a name hint (client name and/or product URL) when the client offers one.
/// Pure string helpers; no HttpContext so they are unit-testable.
/// </summary>
public static class CallerResolver
{
    /// <summary>
    /// Picks the most informative identification of the calling client:
    ///   - IP:          the given client address, else the first hop of X-Forwarded-For.
    ///   - Agent:       X-Title (the OpenRouter client-identification header, sent e.g. by
    ///                  Roo Code and Cline), else the shortened User-Agent.
    ///   - Product URL: the first URL found in HTTP-Referer, Referer, Origin, then User-Agent.
    ///
    /// Agent and product URL are combined when both are known, e.g. "Roo-Code https://github.com",
    /// with the source IP (e.g. 203.0.113.10) returned alongside. Either part alone is used if the
    /// other is unknown. Returns (hintValue, ip). hintValue is empty when nothing identifying is present.
    /// </summary>
    public static (string hintValue, string ip) Resolve(IDictionary<string, string>? headers, string? clientIp)
    {
        // The given address wins over X-Forwarded-For, which the client can set itself.
        var ip = NormalizeIp(clientIp);
        if (string.IsNullOrWhiteSpace(ip))
            ip = NormalizeIp(GetHeader(headers, "X-Forwarded-For"));

        var userAgent = GetHeader(headers, "User-Agent");
        // X-Title is clipped to 60 characters, the same limit ShortenAgent uses.
        var xTitle = Clip(GetHeader(headers, "X-Title").Trim(), 60);
        var agent = string.IsNullOrWhiteSpace(xTitle) ? ShortenAgent(userAgent) : xTitle;

        // First product URL the client advertises, checked in header order.
        var product = FirstUrl(GetHeader(headers, "HTTP-Referer"));
        if (string.IsNullOrWhiteSpace(product)) product = FirstUrl(GetHeader(headers, "Referer"));
        if (string.IsNullOrWhiteSpace(product)) product = FirstUrl(GetHeader(headers, "Origin"));
        if (string.IsNullOrWhiteSpace(product)) product = FirstUrl(userAgent);

        string hint;
        if (!string.IsNullOrWhiteSpace(product) && !string.IsNullOrWhiteSpace(agent))
            hint = $"{agent} {product}";
        else
            hint = !string.IsNullOrWhiteSpace(product) ? product : agent;
        return (hint, ip);
    }

    /// <summary>
    /// Normalises a client address: first hop of a forwarded chain, "Unknown" treated as empty.
    /// </summary>
    public static string NormalizeIp(string? ip)
    {
        if (string.IsNullOrWhiteSpace(ip)) return string.Empty;
        // "a, b" yields "a"; a value like "Unknown" from a proxy is treated as no address.
        var first = ip.Split(',')[0].Trim();
        return string.Equals(first, "Unknown", StringComparison.OrdinalIgnoreCase) ? string.Empty : first;
    }

    /// <summary>
    /// Reduces a full User-Agent string to its first token, e.g. "curl/8.10.0" or "PowerShell/7.4".
    /// Takes the first whitespace/; delimited token, trims trailing ';'/',', caps the length at 60.
    /// </summary>
    public static string ShortenAgent(string? userAgent)
    {
        if (string.IsNullOrWhiteSpace(userAgent)) return string.Empty;
        var s = userAgent.Trim();
        var cut = s.IndexOfAny(new[] { ' ', ';' });
        // A leading space or ';' gives cut 0, and then the whole trimmed string is kept.
        var first = cut > 0 ? s.Substring(0, cut) : s;
        first = first.TrimEnd(';', ',');
        return first.Length <= 60 ? first : first.Substring(0, 60);
    }

    /// <summary>
    /// Extracts the first absolute http(s) URL from free text, trailing punctuation stripped.
    /// Returns empty if none. Used to surface a client's embedded product URL from headers such
    /// as <c>(clientName; https://www.anthropic.com/claude-code)</c> or a Referer value.
    /// </summary>
    public static string FirstUrl(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        // The match stops at whitespace, ';', ',' or ')' so a URL inside a parenthesized
        // User-Agent comment ends cleanly.
        var match = Regex.Match(text, @"https?://[^\s;,)]+");
        if (!match.Success) return string.Empty;
        var url = match.Value.TrimEnd('.', ',', ')');
        return url.Length <= 120 ? url : url.Substring(0, 120);
    }

    /// <summary>
    /// Flattens a full header dictionary into one "Name=value; ..." line. Names and case are
    /// preserved exactly as the client sent them.
    /// </summary>
    public static string DescribeClient(IDictionary<string, string>? headers)
    {
        if (headers == null) return string.Empty;
        var parts = new List<string>();
        foreach (var header in headers)
        {
            if (string.IsNullOrWhiteSpace(header.Key)) continue;
            parts.Add(header.Key + "=" + (header.Value?.Trim() ?? string.Empty));
        }
        return string.Join("; ", parts);
    }

    /// <summary>
    /// Null becomes empty; longer text is cut to max characters with no marker added.
    /// </summary>
    private static string Clip(string? value, int max)
    {
        return value != null && value.Length > max ? value.Substring(0, max) : value ?? string.Empty;
    }

    /// <summary>
    /// Linear search, so header lookup ignores case even when the dictionary's own comparer does
    /// not; the first key that matches wins.
    /// </summary>
    private static string GetHeader(IDictionary<string, string>? headers, string name)
    {
        if (headers == null) return string.Empty;
        foreach (var kv in headers)
        {
            if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
                return kv.Value ?? string.Empty;
        }
        return string.Empty;
    }
}
