/*
 * Measures the compute module's token output. Each SampleAsync reads the live slot state from
 * /slots and the tokens_predicted_total counter from /metrics. It turns the counter's growth since
 * the last sample into a rate and pushes that rate into a fixed-length history. Today's token and
 * job totals reset when the local date changes, are read from activity/today.json at construction,
 * and are written back only when Flush is called.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BRIRARO.Connector.Application.Runtime;

/// <summary>
/// Token flow of the compute module, sampled once a second from its /slots and /metrics: the last
/// five minutes of tokens per second and today's totals (activity/today.json).
/// </summary>
public sealed class TokenActivityMonitor
{
    public const int HistorySeconds = 300;

    private readonly HttpClient _http;
    private readonly string _file;
    /// <summary>
    /// The queue is prefilled with HistorySeconds zeros, and every sample removes one entry and
    /// adds one, so the length never changes.
    /// </summary>
    private readonly Queue<double> _history = new(Enumerable.Repeat(0.0, HistorySeconds));
    /// <summary>
    /// Null until the first successful sample, which only sets the baseline, so a counter already
    /// running at start adds nothing to today.
    /// </summary>
    private long? _lastPredicted;
    private DateTime _lastSampleUtc;
    private DateOnly _day = DateOnly.FromDateTime(DateTime.Now);

    public TokenActivityMonitor(HttpClient localHttp, string dataDir)
    {
        _http = localHttp;
        _file = Path.Combine(dataDir, "activity", "today.json");
        try
        {
            var saved = JsonNode.Parse(File.ReadAllText(_file));
            // Saved totals are used only when their day matches today's local date; a missing
            // field throws NullReferenceException, which is caught below.
            if (saved?["day"]?.GetValue<string>() == _day.ToString("O", CultureInfo.InvariantCulture))
            {
                TodayTokens = saved["tokens"]!.GetValue<long>();
                TodayJobs = saved["jobs"]!.GetValue<int>();
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or NullReferenceException)
        {
            // No readable file: today starts at zero.
        }
    }

    public IEnumerable<double> History => _history.ToArray();
    public double TokensPerSecond { get; private set; }
    public long TodayTokens { get; private set; }
    public int TodayJobs { get; private set; }
    public bool Processing { get; private set; }
    public long LiveDecoded { get; private set; }

    /// <summary>One sample; a module that does not answer counts as idle. Only cancellation throws.</summary>
    public async Task SampleAsync(CancellationToken ct)
    {
        RollDay();
        var now = DateTime.UtcNow;
        double rate = 0;
        try
        {
            var slots = JsonNode.Parse(await _http.GetStringAsync(new Uri(PortableRuntimeService.Endpoint, "slots"), ct))?.AsArray() ?? [];
            Processing = slots.Any(s => s?["is_processing"]?.GetValue<bool>() == true);
            LiveDecoded = slots.Sum(s => s?["n_decoded"]?.GetValue<long>() ?? 0);
            var metrics = await _http.GetStringAsync(new Uri(PortableRuntimeService.Endpoint, "metrics"), ct);
            // When the counter line is absent, predicted is 0; an unparsable number throws and
            // counts as idle.
            var predicted = metrics.Split('\n').Where(l => l.StartsWith("llamacpp:tokens_predicted_total ", StringComparison.Ordinal))
                .Select(l => long.Parse(l.Split(' ')[1], CultureInfo.InvariantCulture)).FirstOrDefault();
            // A restarted module starts its counter again at zero.
            var delta = _lastPredicted is long last ? (predicted >= last ? predicted - last : predicted) : 0;
            // If last is 1000 and now 1250 after 5 s, delta is 250 and rate 50. If the module
            // restarted and reports 40, delta is 40. Math.Max keeps samples under 1 s apart from
            // inflating the rate.
            if (_lastPredicted is not null && delta > 0)
            {
                TodayTokens += delta;
                rate = delta / Math.Max(1.0, (now - _lastSampleUtc).TotalSeconds);
            }
            _lastPredicted = predicted;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception)
        {
            // _lastPredicted keeps its value, so the tokens made during failed samples are added
            // by the next good one.
            Processing = false;
            LiveDecoded = 0;
        }
        _lastSampleUtc = now;
        TokensPerSecond = rate;
        _history.Dequeue();
        _history.Enqueue(rate);
    }

    public void RecordJobCompleted()
    {
        RollDay();
        // The day rolls over first, so a job after midnight counts for the new day.
        TodayJobs++;
    }

    /// <summary>Keeps today's totals across a restart; a failed write is not worth an error.</summary>
    public void Flush()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(new { day = _day.ToString("O", CultureInfo.InvariantCulture), tokens = TodayTokens, jobs = TodayJobs }));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    private void RollDay()
    {
        var today = DateOnly.FromDateTime(DateTime.Now);
        // The previous day's totals are dropped here, not written.
        if (today == _day) return;
        _day = today;
        TodayTokens = 0;
        TodayJobs = 0;
    }
}
