/*
 * Turns a customer's stored endpoint, either a tenant slug or an absolute http(s) address, into a
 * jump server URL, an OpenAI-style base URL, a worker client id and a display string. Most public
 * lookups first run NormalizeEndpointInput, then use TryNormalizeAbsoluteJumpServerUrl to pick a
 * branch. Absolute addresses lose nested URLs, doubled script names and API suffixes. Slugs are
 * trimmed of slashes and placed under a shared default base URL, which
 * ConfigureDefaultTenantBaseUrl may replace, so results depend on the order of configuration and
 * lookup calls.
 */
using System;
using System.Linq;
using System.Text;
using LLMProxy2.Models;

namespace LLMProxy2.Services;

public static class JumpServerEndpointResolver
{
    /// <summary>
    /// Shared by every caller; once set through ConfigureDefaultTenantBaseUrl it has no trailing
    /// slash, jumpserver script name or "/v1".
    /// </summary>
    private static string _defaultTenantBaseUrl = "https://tenants.example/apps/proxy";

    public static void ConfigureDefaultTenantBaseUrl(string? value)
    {
        var normalized = NormalizeDefaultTenantBaseUrl(value);
        // A null or blank value resets the base to the built-in default; only a value that strips
        // to nothing, such as "/v1", leaves the current base unchanged.
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            _defaultTenantBaseUrl = normalized;
        }
    }

    public static string GetJumpServerUrl(CustomerAccount customer)
    {
        var normalized = NormalizeEndpointInput(customer.EndpointPath);
        // The absolute test is repeated on the already normalized input to choose between
        // returning it and building a slug URL.
        if (TryNormalizeAbsoluteJumpServerUrl(normalized, out var absoluteUrl))
        {
            return absoluteUrl;
        }

        var slug = NormalizeSlug(normalized);
        // Slug "baeckerei" gives "{base}/baeckerei/jumpserver.ashx"; an empty endpoint gives
        // "{base}/unknown/jumpserver.ashx".
        return $"{_defaultTenantBaseUrl}/{slug}/jumpserver.ashx";
    }

    public static string GetOpenAiBaseUrl(CustomerAccount customer) =>
        GetJumpServerUrl(customer).TrimEnd('/') + "/v1";

    public static string GetWorkerClientId(CustomerAccount customer)
    {
        var normalized = NormalizeEndpointInput(customer.EndpointPath);
        var sourceValue = TryNormalizeAbsoluteJumpServerUrl(normalized, out var absoluteUrl)
            ? ExtractTenantSlug(absoluteUrl)
            : normalized;

        if (string.IsNullOrWhiteSpace(sourceValue))
        {
            sourceValue = absoluteUrl;
        }

        var safe = Sanitize(sourceValue);
        if (string.IsNullOrWhiteSpace(safe))
        {
            // Slug "---" sanitizes to nothing, so the customer Id is used; if that is blank too
            // the result is just "worker_".
            safe = Sanitize(customer.Id);
        }

        return $"worker_{safe}";
    }

    private static string ExtractTenantSlug(string absoluteJumpServerUrl)
    {
        if (!Uri.TryCreate(absoluteJumpServerUrl, UriKind.Absolute, out var uri))
        {
            return string.Empty;
        }

        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
        {
            return string.Empty;
        }

        var last = segments[^1];
        if (last.StartsWith("jumpserver.", StringComparison.OrdinalIgnoreCase))
        {
            return segments.Length >= 2 ? segments[^2] : string.Empty;
        }

        return last;
    }

    /// <summary>
    /// IsSlug checks the raw EndpointPath; an empty path normalizes to "unknown", which passes.
    /// </summary>
    public static bool CanAutoCreateTenant(CustomerAccount customer)
    {
        var normalized = NormalizeEndpointInput(customer.EndpointPath);
        return !TryNormalizeAbsoluteJumpServerUrl(normalized, out _) &&
               IsSlug(customer.EndpointPath);
    }

    public static string GetEndpointDisplay(CustomerAccount customer)
    {
        var normalized = NormalizeEndpointInput(customer.EndpointPath);
        return TryNormalizeAbsoluteJumpServerUrl(normalized, out var absoluteUrl)
            ? absoluteUrl
            : NormalizeSlug(customer.EndpointPath);
    }

    public static string NormalizeEndpointInput(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim();
        if (TryNormalizeAbsoluteJumpServerUrl(trimmed, out var absoluteUrl))
        {
            return absoluteUrl;
        }

        return NormalizeSlug(trimmed);
    }

    public static bool TryNormalizeAbsoluteJumpServerUrl(string? value, out string jumpServerUrl)
    {
        jumpServerUrl = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        // Only web addresses count: on Linux "/baeckerei/" is an absolute file URI, yet a slug.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        jumpServerUrl = NormalizeAbsoluteUrl(trimmed);
        return true;
    }

    private static string NormalizeAbsoluteUrl(string value)
    {
        // Unwrapping first keeps only the innermost embedded http(s) address; doubled or mixed
        // script names then collapse to the last one, so ".../jumpserver.ashx/jumpserver.php"
        // becomes ".../jumpserver.php".
        var normalized = UnwrapNestedAbsoluteUrl(value.Trim()).TrimEnd('/')
            .Replace("/jumpserver.ashx/jumpserver.ashx", "/jumpserver.ashx", StringComparison.OrdinalIgnoreCase)
            .Replace("/jumpserver.php/jumpserver.php", "/jumpserver.php", StringComparison.OrdinalIgnoreCase)
            .Replace("/jumpserver.ashx/jumpserver.php", "/jumpserver.php", StringComparison.OrdinalIgnoreCase)
            .Replace("/jumpserver.php/jumpserver.ashx", "/jumpserver.ashx", StringComparison.OrdinalIgnoreCase);

        // Each suffix is removed at most once, in this order; ".../jumpserver.ashx/v1/models"
        // loses "/v1/models" and nothing more.
        normalized = StripSuffix(normalized, "/v1/chat/completions");
        normalized = StripSuffix(normalized, "/v1/responses");
        normalized = StripSuffix(normalized, "/api/v1/chat");
        normalized = StripSuffix(normalized, "/v1/models");
        normalized = StripSuffix(normalized, "/v1");

        return normalized.TrimEnd('/');
    }

    private static string NormalizeDefaultTenantBaseUrl(string? value)
    {
        var normalized = string.IsNullOrWhiteSpace(value)
            ? "https://tenants.example/apps/proxy"
            : value.Trim().TrimEnd('/');

        normalized = StripSuffix(normalized, "/jumpserver.ashx");
        normalized = StripSuffix(normalized, "/jumpserver.php");
        normalized = StripSuffix(normalized, "/v1");
        return normalized.TrimEnd('/');
    }

    /// <summary>
    /// Case-insensitive and removes a single occurrence only.
    /// </summary>
    private static string StripSuffix(string value, string suffix) =>
        value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
            ? value[..^suffix.Length]
            : value;

    private static string NormalizeSlug(string? value)
    {
        // Inner slashes stay, so "a/b" remains "a/b".
        var trimmed = (value ?? string.Empty).Trim().Trim('/');
        return string.IsNullOrWhiteSpace(trimmed) ? "unknown" : trimmed;
    }

    /// <summary>
    /// A value such as "a/b" fails because of the slash.
    /// </summary>
    private static bool IsSlug(string? value) =>
        NormalizeSlug(value).All(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_');

    private static string Sanitize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        foreach (var ch in value)
        {
            // "my.tenant" becomes "my_tenant".
            sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
        }

        // Leading and trailing underscores go, including original ones, so "_a-b_" becomes "a_b".
        return sb.ToString().Trim('_');
    }

    private static string UnwrapNestedAbsoluteUrl(string value)
    {
        var current = value;
        // Each nested match starts after the current value's first "://", so the string shrinks on
        // every pass and the loop ends.
        while (TryFindNestedAbsoluteUrl(current, out var nested))
        {
            current = nested;
        }

        return current;
    }

    private static bool TryFindNestedAbsoluteUrl(string value, out string nestedUrl)
    {
        var searchStart = value.IndexOf("://", StringComparison.Ordinal);
        searchStart = searchStart >= 0 ? searchStart + 3 : 0;

        var httpsIndex = value.IndexOf("https://", searchStart, StringComparison.OrdinalIgnoreCase);
        var httpIndex = value.IndexOf("http://", searchStart, StringComparison.OrdinalIgnoreCase);
        // IndexOf gives -1 when there is no match, so Max picks whichever was found, or -1 if
        // neither was.
        var nestedIndex = httpsIndex >= 0 && httpIndex >= 0
            ? Math.Min(httpsIndex, httpIndex)
            : Math.Max(httpsIndex, httpIndex);

        if (nestedIndex < 0)
        {
            nestedUrl = string.Empty;
            return false;
        }

        nestedUrl = value[nestedIndex..];
        return true;
    }
}
