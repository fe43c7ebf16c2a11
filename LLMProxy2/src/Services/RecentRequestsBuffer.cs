using System.Collections.Concurrent;
using LLMProxy2.Models;

namespace LLMProxy2.Services;

/// <summary>
/// Bounded, in-memory ring of recently handled requests for the admin UI. Newest entries are at
/// the tail of the queue; eviction drops the oldest as new ones are added. Snapshot truncates
/// preview fields to a configured budget so the UI doesn't see whole prompts for every row.
/// </summary>
public class RecentRequestsBuffer
{
    private readonly int _capacity;
    private readonly ConcurrentQueue<RecentRequest> _q = new();

    public RecentRequestsBuffer(int capacity = 25)
    {
        _capacity = Math.Max(1, capacity);
    }

    public void Add(RecentRequest r)
    {
        if (r == null) return;
        _q.Enqueue(r);
        // Count and dequeue are not atomic; with concurrent adds the queue can briefly exceed
        // capacity, and the loop drops oldest items until it fits.
        while (_q.Count > _capacity && _q.TryDequeue(out _)) { }
    }

    /// <summary>
    /// Newest-first snapshot, truncating preview text to <paramref name="previewChars"/>. Returns
    /// a fresh list so the caller can mutate freely.
    /// </summary>
    public List<RecentRequest> Snapshot(int count, int previewChars)
    {
        var arr = _q.ToArray();
        // take is the index of the oldest entry to include; e.g. 25 stored with count 10 gives
        // take 15, so indices 24 down to 15 are returned.
        var take = Math.Max(0, arr.Length - Math.Max(0, count));
        var outList = new List<RecentRequest>(arr.Length - take);
        for (int i = arr.Length - 1; i >= take; i--)
        {
            var r = arr[i];
            // Each entry is copied so the truncated previews never change the stored records.
            outList.Add(new RecentRequest
            {
                Ts = r.Ts,
                Customer = r.Customer,
                Model = r.Model,
                Path = r.Path,
                Status = r.Status,
                PromptTokens = r.PromptTokens,
                CompletionTokens = r.CompletionTokens,
                LatencyMs = r.LatencyMs,
                Preview = Truncate(r.Preview, previewChars),
                ResponsePreview = Truncate(r.ResponsePreview, previewChars),
            });
        }
        return outList;
    }

    private static string Truncate(string? s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        if (max <= 0) return "";
        // Collapse newlines to spaces so the preview is single-line in the UI.
        s = s.Replace("\r", " ").Replace("\n", " ").Trim();
        // The ellipsis is added after cutting, so a truncated preview is max + 1 characters long.
        return s.Length <= max ? s : s[..max] + "…";
    }
}
