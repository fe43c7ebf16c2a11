/*
 * Collects proxy counters in memory: request totals, success and failure, the streaming split,
 * latency, token totals, per-path counts and an in-flight gauge. Updates use Interlocked or
 * concurrent collections, so request tasks record without locks. Token usage is also kept as a
 * queue of timestamped points, trimmed to 1000 entries and two days, which GetTokenTimeline sums
 * into fixed-width UTC buckets. GetSnapshot copies the counters and prices the tokens with
 * CostModel. Callers pair BeginRequest with EndRequest around each request.
 */
using System.Collections.Concurrent;
using LLMProxy2.Models;

namespace LLMProxy2.Services;

public class MetricsService
{
    private readonly ConcurrentDictionary<string, int> _paths = new();
    private readonly ConcurrentQueue<TokenTimelineBucket> _tokenTimeline = new();
    private readonly DateTime _start = DateTime.UtcNow;
    private int _total, _success, _fail, _stream, _nonStream, _latCount, _anonymized, _rateLimited, _inFlightRequests;
    private long _promptTokens, _completionTokens, _cachedTokens, _latSum;
    public DateTime? LastRequestTime { get; private set; }
    /// <summary>
    /// Clamped at 0 for readers even if the raw counter is briefly negative.
    /// </summary>
    public int CurrentInFlightRequests => Math.Max(0, Volatile.Read(ref _inFlightRequests));

    public void BeginRequest() => Interlocked.Increment(ref _inFlightRequests);

    public void EndRequest()
    {
        // An EndRequest without a matching BeginRequest would go below zero, so the counter is
        // reset to 0.
        if (Interlocked.Decrement(ref _inFlightRequests) < 0)
            Interlocked.Exchange(ref _inFlightRequests, 0);
    }

    public void RecordRequest(string p, bool streaming)
    {
        Interlocked.Increment(ref _total);
        LastRequestTime = DateTime.UtcNow;
        // A new path starts at 1; later calls for the same path add 1.
        _paths.AddOrUpdate(p, 1, (_, c) => c + 1);
        if (streaming) Interlocked.Increment(ref _stream); else Interlocked.Increment(ref _nonStream);
    }
    /// <summary>
    /// Latency is summed only for successes; GetSnapshot divides _latSum by _latCount for the
    /// average.
    /// </summary>
    public void RecordSuccess(long ms) { Interlocked.Increment(ref _success); Interlocked.Add(ref _latSum, ms); Interlocked.Increment(ref _latCount); }
    public void RecordFailure() => Interlocked.Increment(ref _fail);
    /// <summary>
    /// Totals add the values as given, while each timeline point clamps its values to at least
    /// zero.
    /// </summary>
    public void RecordTokens((int p, int c) t, int cached = 0, DateTime? timestampUtc = null)
    {
        Interlocked.Add(ref _promptTokens, t.p);
        Interlocked.Add(ref _completionTokens, t.c);
        Interlocked.Add(ref _cachedTokens, cached);
        _tokenTimeline.Enqueue(new TokenTimelineBucket
        {
            BucketStartUtc = (timestampUtc ?? DateTime.UtcNow).ToUniversalTime(),
            PromptTokens = Math.Max(0, t.p),
            CompletionTokens = Math.Max(0, t.c),
            CachedTokens = Math.Max(0, cached)
        });
        TrimTimeline();
    }
    public void SeedTokenTimeline(IEnumerable<TokenTimelineBucket> points)
    {
        if (points == null)
            return;

        foreach (var point in points.Where(p => p != null).OrderBy(p => p.BucketStartUtc))
        {
            _tokenTimeline.Enqueue(new TokenTimelineBucket
            {
                BucketStartUtc = point.BucketStartUtc.ToUniversalTime(),
                PromptTokens = Math.Max(0, point.PromptTokens),
                CompletionTokens = Math.Max(0, point.CompletionTokens),
                CachedTokens = Math.Max(0, point.CachedTokens),
            });
        }

        TrimTimeline();
    }
    public void RecordAnonymized() => Interlocked.Increment(ref _anonymized);
    public void RecordRateLimited() => Interlocked.Increment(ref _rateLimited);


    public List<TokenTimelineBucket> GetTokenTimeline(TimeSpan bucketSize, int maxBuckets = 36, DateTime? nowUtc = null)
    {
        // A zero width would divide by zero in AlignToBucketUtc.
        if (bucketSize <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(bucketSize));

        TrimTimeline();
        var bucketTicks = bucketSize.Ticks;
        var now = (nowUtc ?? DateTime.UtcNow).ToUniversalTime();
        // The window starts maxBuckets-1 widths before now, aligned down. With 1-hour buckets, 36
        // buckets and now at 14:20, that is 35 hours earlier at 03:20, aligned to 03:00, and the
        // buckets run through 14:00.
        var oldestBucketUtc = AlignToBucketUtc(now - TimeSpan.FromTicks(bucketTicks * Math.Max(0, maxBuckets - 1)), bucketTicks);

        var grouped = _tokenTimeline
            .Where(point => point.BucketStartUtc >= oldestBucketUtc)
            .GroupBy(point => AlignToBucketUtc(point.BucketStartUtc, bucketTicks))
            .ToDictionary(group => group.Key, group => new TokenTimelineBucket
            {
                BucketStartUtc = group.Key,
                PromptTokens = group.Sum(item => item.PromptTokens),
                CompletionTokens = group.Sum(item => item.CompletionTokens),
                CachedTokens = group.Sum(item => item.CachedTokens)
            });

        var result = new List<TokenTimelineBucket>(maxBuckets);
        // Empty slots are filled with zero buckets, so for a positive maxBuckets the list has
        // exactly that many entries in ascending order.
        for (var index = 0; index < maxBuckets; index++)
        {
            var bucketUtc = oldestBucketUtc.AddTicks(bucketTicks * index);
            result.Add(grouped.TryGetValue(bucketUtc, out var bucket)
                ? bucket
                : new TokenTimelineBucket { BucketStartUtc = bucketUtc });
        }

        return result;
    }

    public MetricsSnapshot GetSnapshot(int activeCust = 0, int totalCust = 0)
    {
        // Plain reads, so a snapshot taken during concurrent recording can mix values from
        // slightly different moments.
        var lc = _latCount; var pt = _promptTokens; var ct = _completionTokens; var cachedt = _cachedTokens;
        var cost = CostModel.EstimateUsd(pt, ct);
        return new MetricsSnapshot
        {
            TotalRequests = _total, TotalSuccesses = _success, TotalFailures = _fail,
            StreamingRequests = _stream, NonStreamingRequests = _nonStream,
            TotalPromptTokens = pt, TotalCompletionTokens = ct, TotalCachedTokens = cachedt,
            TotalCost = cost,
            AvgLatencyMs = lc > 0 ? (int)(_latSum / lc) : 0,
            UptimeFormatted = $"{(int)(DateTime.UtcNow - _start).TotalHours:D2}:{(DateTime.UtcNow - _start).Minutes:D2}:{(DateTime.UtcNow - _start).Seconds:D2}",
            LastRequestTime = LastRequestTime,
            PathCounts = new Dictionary<string, int>(_paths),
            ActiveCustomers = activeCust, TotalCustomers = totalCust,
            AnonymizedWords = _anonymized,
            RateLimitedRequests = _rateLimited
        };
    }

    private void TrimTimeline()
    {
        var cutoff = DateTime.UtcNow.AddDays(-2);
        // Removes from the head while there are more than 1000 points or the head is older than
        // two days; an old point behind a newer one stays until it reaches the head.
        while (_tokenTimeline.TryPeek(out var oldest) && (_tokenTimeline.Count > 1000 || oldest.BucketStartUtc < cutoff))
            _tokenTimeline.TryDequeue(out _);
    }

    private static DateTime AlignToBucketUtc(DateTime timestampUtc, long bucketTicks)
    {
        var utc = timestampUtc.Kind == DateTimeKind.Utc ? timestampUtc : timestampUtc.ToUniversalTime();
        // Integer division floors ticks to a multiple of the width; with 15-minute buckets, 10:52
        // becomes 10:45.
        var alignedTicks = (utc.Ticks / bucketTicks) * bucketTicks;
        return new DateTime(alignedTicks, DateTimeKind.Utc);
    }
}
