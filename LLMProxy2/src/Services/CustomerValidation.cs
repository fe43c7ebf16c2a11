/*
 * Finds another enabled customer that shares the edited customer's worker client id but uses a
 * different API key, returning the first such match or null.
 */
using System;
using System.Collections.Generic;
using LLMProxy2.Models;

namespace LLMProxy2.Services;

public static class CustomerValidation
{
    public static CustomerAccount? TokenConflictPartner(CustomerAccount? edited, IEnumerable<CustomerAccount>? all)
    {
        // A null or disabled edited customer never conflicts.
        if (edited == null || !edited.Enabled || all == null) return null;

        string editedWorker = JumpServerEndpointResolver.GetWorkerClientId(edited);
        string editedKey = (edited.ApiKey ?? string.Empty).Trim();

        foreach (var other in all)
        {
            if (other == null || !other.Enabled) continue;
            if (string.Equals(other.Id, edited.Id, StringComparison.OrdinalIgnoreCase)) continue;

            string otherWorker = JumpServerEndpointResolver.GetWorkerClientId(other);
            if (!string.Equals(otherWorker, editedWorker, StringComparison.OrdinalIgnoreCase)) continue;

            string otherKey = (other.ApiKey ?? string.Empty).Trim();
            // Keys are trimmed and compared ordinally, while ids and worker ids ignore case. So
            // "abc " and "abc" match, but "ABC" does not.
            if (!string.Equals(otherKey, editedKey, StringComparison.Ordinal)) return other;
        }

        return null;
    }
}
