/*
 * Keeps, for each customer and session, the latest LM Studio response id and a running
 * prompt-token total, so a chat can continue from its previous response. Entries live in one
 * concurrent dictionary keyed case-insensitively on "customerId::sessionId". Every public call
 * first sweeps out entries whose last update is older than the TTL, so expiry happens lazily on
 * access rather than on a timer.
 */
using System.Collections.Concurrent;

namespace LLMProxy2.Services;

public sealed class LmStudioSessionStore
{
    private readonly TimeSpan _ttl;
    private readonly ConcurrentDictionary<string, SessionEntry> _sessions =
        new(StringComparer.OrdinalIgnoreCase);

    public LmStudioSessionStore(TimeSpan? ttl = null)
    {
        // With no TTL given, an idle session survives 12 hours.
        _ttl = ttl ?? TimeSpan.FromHours(12);
    }

    /// <summary>
    /// A hit refreshes the entry's timestamp, so a session that keeps being read stays alive; a
    /// miss yields an empty id and false.
    /// </summary>
    public bool TryGetResponseId(string customerId, string sessionId, out string responseId)
    {
        CleanupExpired();
        if (_sessions.TryGetValue(BuildKey(customerId, sessionId), out var entry))
        {
            entry.LastUpdatedUtc = DateTime.UtcNow;
            responseId = entry.ResponseId;
            return true;
        }

        responseId = string.Empty;
        return false;
    }

    public void SaveResponseId(string customerId, string sessionId, string responseId)
    {
        CleanupExpired();
        var key = BuildKey(customerId, sessionId);
        _sessions.AddOrUpdate(
            key,
            _ => new SessionEntry
            {
                ResponseId = responseId,
                LastUpdatedUtc = DateTime.UtcNow
            },
            (_, entry) =>
            {
                entry.ResponseId = responseId;
                entry.LastUpdatedUtc = DateTime.UtcNow;
                return entry;
            });
    }

    /// <summary>
    /// Returns the tokens already counted for earlier turns. For example, with 1000 stored and
    /// continued true, a 1200-token prompt returns 1000 and stores 2200; with continued false it
    /// returns 0 and stores 1200; a new entry returns 0.
    /// </summary>
    public int UpdatePromptUsage(string customerId, string sessionId, string responseId, int promptTokens, bool continued)
    {
        CleanupExpired();
        var key = BuildKey(customerId, sessionId);
        var cachedTokens = 0;
        _sessions.AddOrUpdate(
            key,
            _ => new SessionEntry
            {
                ResponseId = responseId,
                LastUpdatedUtc = DateTime.UtcNow,
                CumulativePromptTokens = Math.Max(0, promptTokens)
            },
            (_, entry) =>
            {
                // Concurrent turns of one session update the shared entry one at a time.
                lock (entry)
                {
                    cachedTokens = continued ? Math.Max(0, entry.CumulativePromptTokens) : 0;
                    entry.ResponseId = responseId;
                    entry.LastUpdatedUtc = DateTime.UtcNow;
                    entry.CumulativePromptTokens = continued
                        ? Math.Max(0, entry.CumulativePromptTokens) + Math.Max(0, promptTokens)
                        : Math.Max(0, promptTokens);
                    return entry;
                }
            });
        return cachedTokens;
    }

    private void CleanupExpired()
    {
        var cutoff = DateTime.UtcNow - _ttl;
        // Iterates a snapshot so entries can be removed during the loop.
        foreach (var entry in _sessions.ToArray())
        {
            if (entry.Value.LastUpdatedUtc < cutoff)
                _sessions.TryRemove(entry.Key, out _);
        }
    }

    /// <summary>
    /// "C1::S1" and "c1::s1" address the same entry because the dictionary comparer ignores case.
    /// </summary>
    private static string BuildKey(string customerId, string sessionId) => $"{customerId}::{sessionId}";

    private sealed class SessionEntry
    {
        public string ResponseId { get; set; } = string.Empty;
        public DateTime LastUpdatedUtc { get; set; }
        public int CumulativePromptTokens { get; set; }
    }
}
