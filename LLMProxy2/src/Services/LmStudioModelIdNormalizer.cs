using LLMProxy2.Models;

namespace LLMProxy2.Services;

/// <summary>
/// Converts stored operator aliases into LM Studio <c>/api/v0</c> model ids.
/// Keeps <c>CustomerAccount.BackendModel</c> and <c>Metadata["backendModel"]</c> in sync.
/// </summary>
public static class LmStudioModelIdNormalizer
{
    public const string LegacyElremexAlias = "qwen3.6-35b-a3b";
    public const string ElremexBackendModel = "qwen/qwen3.6-35b-a3b";

    /// <summary>Maps retired aliases to the id LM Studio expects on the actual backend.</summary>
    public static string Normalize(string? modelId)
    {
        // Whitespace is trimmed and null becomes empty; any other id passes through unchanged
        // apart from that trim.
        var value = modelId?.Trim() ?? string.Empty;
        if (string.Equals(value, LegacyElremexAlias, StringComparison.OrdinalIgnoreCase))
            return ElremexBackendModel;
        return value;
    }

    /// <summary>
    /// Persists upgraded ids after migration or UI save. Returns true when the record changed.
    /// </summary>
    public static bool UpgradeStoredAliases(CustomerAccount customer)
    {
        var upgraded = false;
        // The column and the metadata entry are checked separately because either one may still
        // hold the old alias while the other is already upgraded.
        if (string.Equals(customer.BackendModel?.Trim(), LegacyElremexAlias, StringComparison.OrdinalIgnoreCase))
        {
            customer.BackendModel = ElremexBackendModel;
            upgraded = true;
        }

        if (customer.Metadata.TryGetValue("backendModel", out var metaModel) &&
            string.Equals(metaModel?.Trim(), LegacyElremexAlias, StringComparison.OrdinalIgnoreCase))
        {
            customer.Metadata["backendModel"] = ElremexBackendModel;
            upgraded = true;
        }

        // True if at least one of the two places changed, so the caller knows to persist the
        // record.
        return upgraded;
    }
}
