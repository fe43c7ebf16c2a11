/*
 * Applies per-customer overrides from a fleet configuration onto customer accounts in place and
 * reports which accounts actually changed. ApplyAll looks up each customer's override by Id and
 * hands it to Apply, which copies only the fields the override sets.
 */
using System.Collections.Generic;
using LLMProxy2.Models;

namespace LLMProxy2.Services;

public static class ConfigOverrideMerge
{
    /// <summary>
    /// Returns true only when at least one field differed. A null string or unset number in the
    /// override leaves the account's value alone, and negative rate or quota values are ignored, so
    /// an override of -1 keeps the current limit.
    /// </summary>
    public static bool Apply(CustomerAccount customer, CustomerOverride? ov)
    {
        if (customer == null || ov == null) return false;
        bool changed = false;
        // Keys and URLs compare ordinally, so a change in letter case counts as a change.
        if (ov.ApiKey != null && !string.Equals(customer.ApiKey, ov.ApiKey, System.StringComparison.Ordinal))
        {
            customer.ApiKey = ov.ApiKey;
            changed = true;
        }
        if (ov.BackendUrl != null && !string.Equals(customer.BackendUrl, ov.BackendUrl, System.StringComparison.Ordinal))
        {
            customer.BackendUrl = ov.BackendUrl;
            changed = true;
        }
        if (ov.Enabled.HasValue && customer.Enabled != ov.Enabled.Value)
        {
            customer.Enabled = ov.Enabled.Value;
            changed = true;
        }
        if (ov.RateLimitRpm.HasValue && ov.RateLimitRpm.Value >= 0 && customer.RateLimitRpm != ov.RateLimitRpm.Value)
        {
            customer.RateLimitRpm = ov.RateLimitRpm.Value;
            changed = true;
        }
        if (ov.DailyTokenQuota.HasValue && ov.DailyTokenQuota.Value >= 0 && customer.DailyTokenQuota != ov.DailyTokenQuota.Value)
        {
            customer.DailyTokenQuota = ov.DailyTokenQuota.Value;
            changed = true;
        }
        return changed;
    }

    public static List<string> ApplyAll(IEnumerable<CustomerAccount> customers, FleetConfig config)
    {
        var changed = new List<string>();
        if (customers == null || config?.Customers == null) return changed;

        foreach (var customer in customers)
        {
            if (customer == null || string.IsNullOrEmpty(customer.Id)) continue;
            if (!config.Customers.TryGetValue(customer.Id, out var ov) || ov == null) continue;
            if (Apply(customer, ov)) changed.Add(customer.Id);
        }
        return changed;
    }
}
