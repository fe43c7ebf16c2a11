using System.Collections.Concurrent;
using LLMProxy2.Models;

namespace LLMProxy2.Services;

/// <summary>Per-customer sliding-window rate limiter.</summary>
public class RateLimiter(MetricsService? metrics = null)
{
    private readonly ConcurrentDictionary<string, RateLimitBucket> _buckets = new();
    public int RateLimitedCount;

    public bool IsAllowed(CustomerAccount customer)
    {
        // Zero or negative rpm means unlimited, and no bucket is created for that customer.
        if (customer.RateLimitRpm <= 0) return true;
        // The bucket keeps the rpm it was created with; a later change to the customer's
        // RateLimitRpm has no effect until ResetDaily clears the buckets.
        var bucket = _buckets.GetOrAdd(customer.Id, _ => new RateLimitBucket(customer.RateLimitRpm));
        var allowed = bucket.TryConsume();
        if (!allowed)
        {
            Interlocked.Increment(ref RateLimitedCount);
            metrics?.RecordRateLimited();
        }
        return allowed;
    }

    /// <summary>Reset all buckets (e.g., daily reset).</summary>
    public void ResetDaily()
    {
        _buckets.Clear();
        RateLimitedCount = 0;
    }

    private class RateLimitBucket(int maxPerMinute)
    {
        private readonly int _maxPerMinute = maxPerMinute;
        private readonly object _gate = new();
        private long _tokens = maxPerMinute;
        private long _lastRefillTicks = DateTime.UtcNow.Ticks;

        public bool TryConsume()
        {
            // Refill, check and decrement run under one lock, so concurrent callers neither share
            // the last token nor overwrite each other's counts.
            lock (_gate)
            {
                Refill();
                if (Interlocked.Read(ref _tokens) > 0)
                {
                    Interlocked.Decrement(ref _tokens);
                    return true;
                }
                return false;
            }
        }

        private void Refill()
        {
            var nowTicks = DateTime.UtcNow.Ticks;
            var elapsedMinutes = (nowTicks - Interlocked.Read(ref _lastRefillTicks)) / (double)TimeSpan.TicksPerMinute;
            if (elapsedMinutes >= 1.0)
            {
                // A full minute or more since the last refill restores the whole budget at once
                // instead of adding proportionally.
                Interlocked.Exchange(ref _tokens, _maxPerMinute);
                Interlocked.Exchange(ref _lastRefillTicks, nowTicks);
            }
            else if (elapsedMinutes > 0)
            {
                // Proportional refill: if half a minute has passed, add half a minute's worth of tokens.
                var refill = (long)(elapsedMinutes * _maxPerMinute);
                // Refills under one token leave the timestamp untouched, so fractional time keeps
                // accumulating; e.g. 60 rpm after 0.5 s gives 0.5, truncated to 0, and the next
                // call still counts from the old tick.
                if (refill <= 0) return;
                var current = Interlocked.Read(ref _tokens);
                // Tokens never exceed the per-minute budget; e.g. 60 rpm, 20 left, 30 s elapsed
                // gives min(60, 20 + 30) = 50.
                var newTokens = Math.Min(_maxPerMinute, current + refill);
                Interlocked.Exchange(ref _tokens, newTokens);
                Interlocked.Exchange(ref _lastRefillTicks, nowTicks);
            }
        }
    }
}

/// <summary>Daily quota tracker for a customer.</summary>
public class QuotaManager
{
    /// <summary>Check if customer has quota available. Returns (allowed, reason).</summary>
    public bool CheckQuota(CustomerAccount customer, out string? reason)
    {
        reason = null;
        if (!customer.Enabled)
        {
            reason = "Account disabled";
            return false;
        }

        // Reset daily counters if needed
        var today = DateTime.UtcNow.Date;
        if (customer.LastResetDate < today)
        {
            customer.DailyTokensUsed = 0;
            customer.DailyRequestsUsed = 0;
            customer.LastResetDate = today;
        }

        // A quota of zero or less blocks every request.
        if (customer.DailyRequestsUsed >= customer.DailyRequestQuota)
        {
            reason = $"Daily request quota exceeded ({customer.DailyRequestQuota})";
            return false;
        }

        if (customer.DailyTokensUsed >= customer.DailyTokenQuota)
        {
            reason = $"Daily token quota exceeded ({customer.DailyTokenQuota:N0})";
            return false;
        }

        return true;
    }
}

/// <summary>Priority-based request queue.</summary>
public class PrioritizationService
{
    private readonly ConcurrentDictionary<string, ConcurrentQueue<PrioritizedRequest>> _queues = new();
    private readonly object _lock = new();

    public void Enqueue(string customerId, int priority, Action<PrioritizedRequest> request)
    {
        lock (_lock) _queues.GetOrAdd(customerId, _ => new ConcurrentQueue<PrioritizedRequest>()).Enqueue(new PrioritizedRequest
        {
            CustomerId = customerId,
            Priority = priority,
            EnqueuedAt = DateTime.UtcNow,
            Handler = request
        });
    }

    public PrioritizedRequest? DequeueNext()
    {
        // Counts are captured once from a copy of the dictionary, so queues emptied or added
        // meanwhile are seen as they were at copy time.
        var available = _queues.ToArray().Select(kv => new { kv.Key, kv.Value, Count = kv.Value.Count })
            .Where(q => q.Count > 0)
            .ToList();
        if (available.Count == 0) return null;

        // Priority order, then oldest enqueue time first to avoid starvation within a priority band.
        var selected = available
            .Select(q => new { q.Key, q.Value, Priority = q.Value.TryPeek(out var r) ? r.Priority : 10, EnqueuedAt = r?.EnqueuedAt })
            .OrderBy(q => q.Priority)
            .ThenBy(q => q.EnqueuedAt ?? DateTime.MaxValue)
            .First();

        if (selected.Value.TryDequeue(out var request))
        {
            // An emptied queue is removed under the lock Enqueue takes, so an item added meanwhile
            // keeps its queue.
            lock (_lock)
                if (selected.Value.IsEmpty)
                    _queues.TryRemove(selected.Key, out _);
            return request;
        }
        return null;
    }

    public int GetPendingCount(string customerId) =>
        _queues.TryGetValue(customerId, out var q) ? q.Count : 0;
}

public class PrioritizedRequest
{
    public string CustomerId { get; set; } = "";
    public int Priority { get; set; }
    public DateTime EnqueuedAt { get; set; }
    public Action<PrioritizedRequest>? Handler { get; set; }
}
