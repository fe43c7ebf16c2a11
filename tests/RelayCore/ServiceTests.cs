/*
 * Unit tests for RelayCore service helpers: upstream body rewriting, response-cache keys and
 * eligibility, output-token forecasts, runaway detection, throughput statistics, presence, the
 * credit economy, client registration, back-pressure keys, admin JSON, tunables, the channel log
 * writer, the persisted store, diagnostic frames and command records. Most calls are static and
 * stateless. The log and store tests write into a TempDir that is deleted when disposed, and all
 * times derive from the fixed UTC instant T0, so the arithmetic is deterministic.
 */
using System.Text.Json;
using RelayCore;
using RelayCore.Dto;

namespace Tests.RelayCore;

public class ServiceTests
{
    private static readonly DateTime T0 = new(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void FastPathAndCachePrepareBodies()
    {
        // The rewrite swaps in the given model, removes reasoning_content from the messages and
        // sets max_tokens to 1024 where the body asked for 100.
        var body = "{\"model\":\"auto:chat\",\"messages\":[{\"role\":\"assistant\",\"content\":\"a\",\"reasoning_content\":\"lang\"}],\"max_tokens\":100}";
        Assert.Equal("{\"model\":\"deepseek-chat\",\"messages\":[{\"role\":\"assistant\",\"content\":\"a\"}],\"max_tokens\":1024}",
            Upstream.PrepareRequestBody(body, "deepseek-chat", 1024));
        // When max_tokens is absent, it is added with the given minimum.
        Assert.Equal("{\"max_tokens\":64}", Upstream.EnsureMinMaxTokens("{}", 64));

        // The key is 64 characters long and changes when only the first argument changes.
        var key = ResponseCache.Key("t", "m", "{\"temperature\":0}");
        Assert.Equal(64, key.Length);
        Assert.NotEqual(key, ResponseCache.Key("t2", "m", "{\"temperature\":0}"));
        // A temperature of 0.0 counts as zero. Streaming, a non-zero temperature, or a tools
        // field, even an empty one, each make a body uncacheable.
        Assert.True(ResponseCache.IsCacheableBody("{\"temperature\":0.0,\"messages\":[]}"));
        Assert.False(ResponseCache.IsCacheableBody("{\"temperature\":0,\"stream\":true}"));
        Assert.False(ResponseCache.IsCacheableBody("{\"temperature\":0.7}"));
        Assert.False(ResponseCache.IsCacheableBody("{\"temperature\":0,\"tools\":[]}"));
    }

    [Fact]
    public void ForecastRunawayAndStatisticsRules()
    {
        int[] samples = [100, 200, 300, 400, 500];
        // On the five samples, the 0.75 percentile gives 400.
        Assert.Equal(400, OutputForecast.Percentile(samples, 0.75));
        // Half client wish, half forecast (p75 * 1.5 = 600), inside the bounds.
        Assert.Equal(1300, OutputForecast.EffectiveMaxTokens(2000, samples, 0.75, 1.5, 0.5, 3, 64, 8192));
        // A single sample is below the minimum of 3, so the client's 2000 is kept unchanged.
        Assert.Equal(2000, OutputForecast.EffectiveMaxTokens(2000, [100], 0.75, 1.5, 0.5, 3, 64, 8192));
        // With no client value and no samples, the result is the upper bound of 8192.
        Assert.Equal(8192, OutputForecast.EffectiveMaxTokens(0, null, 0.75, 1.5, 0.5, 3, 64, 8192));

        // Raising the first argument from 30 to 31 against the final 30 flips the result, so that
        // bound is exclusive. The optional sixth argument changes the outcome of the third call.
        Assert.False(RunawayGuard.IsRunaway(30, 1000, 0.01, 3, 30));
        Assert.True(RunawayGuard.IsRunaway(31, 1000, 0.01, 3, 30));
        Assert.False(RunawayGuard.IsRunaway(90, 10000, 0.001, 3, 30, 100));

        // 200 tokens over the 10 s between the second and first timestamps give 20 per second.
        Assert.Equal(20, StatsMath.RequestTps(T0.AddSeconds(12), T0.AddSeconds(2), T0, 200, 500), 3);
        // Too few tokens (10), or a last argument of 10 instead of 500, gives 0 instead of a rate.
        Assert.Equal(0, StatsMath.RequestTps(T0.AddSeconds(12), T0.AddSeconds(2), T0, 10, 500));
        Assert.Equal(0, StatsMath.RequestTps(T0.AddSeconds(12), T0.AddSeconds(2), T0, 200, 10));
        var buckets = new Dictionary<long, long[]>();
        var now = new DateTimeOffset(T0).ToUnixTimeMilliseconds();
        // Two adds 60 s apart, one true and one false, land in the same bucket key and are counted
        // in separate slots.
        StatsMath.ThroughputAdd(buckets, now, true, 2);
        StatsMath.ThroughputAdd(buckets, now + 60_000, false, 2);
        Assert.Equal([1L, 1L], buckets[now]);
        // Adds made one to nine hours later evict the oldest bucket.
        for (var h = 1; h <= 9; h++) StatsMath.ThroughputAdd(buckets, now + h * 3_600_000L, true, 2);
        Assert.DoesNotContain(now, buckets.Keys);
    }

    [Fact]
    public void PresenceAndEconomyCount()
    {
        // Polls 60 s apart within the 90 s gap limit extend the streak and add to the cumulative
        // time.
        var s = Presence.OnPoll(null, T0, 90);
        s = Presence.OnPoll(s, T0.AddSeconds(60), 90);
        Assert.Equal((60.0, 60.0), (s.CumulativeSec, Presence.CurrentStreakSec(s, T0.AddSeconds(60), 90)));
        // A 540 s gap exceeds 90 s, so a new session starts at that poll. The cumulative time
        // stays at 60 because the gap itself is not counted.
        s = Presence.OnPoll(s, T0.AddSeconds(600), 90);
        Assert.Equal((60.0, T0.AddSeconds(600)), (s.CumulativeSec, s.SessionStartUtc));

        var cfg = A78EconomyConfig.Defaults();
        // With the default config, earning on 1000 gives 25 at a factor of 1.0 and 20 at 0.
        // Spending the same amount costs 75.
        Assert.Equal(25, A78Economy.Earn(cfg, 1000, "unbekannt", 1.0));
        Assert.Equal(20, A78Economy.Earn(cfg, 1000, "unbekannt", 0));
        Assert.Equal(75, A78Economy.Spend(cfg, 1000, "unbekannt"));
        Assert.Equal(10, A78Economy.PrioPoints(cfg, 100, 10));
        // Priority points are capped at PrioMax and floored at 0 for negative input.
        Assert.Equal(cfg.PrioMax, A78Economy.PrioPoints(cfg, 100_000, 1));
        Assert.Equal(0, A78Economy.PrioPoints(cfg, -5, 10));
    }

    [Fact]
    public void ClientsRegisterOnceAndGetTheirKeys()
    {
        var list = new List<ClientRegistry.Entry>();
        // The first registration creates an entry whose key starts with "sk-".
        var first = ClientRegistry.Register(list, "Mein Tool", "Mia", "Tests", null, null, null, "10.0.0.1", T0, out var created, out var error);
        Assert.True(created);
        Assert.StartsWith("sk-", first.key);
        // A known identity gets no second entry and not the existing key.
        Assert.Null(ClientRegistry.Register(list, " mein tool ", "MIA", "anders", null, null, null, "10.0.0.2", T0, out created, out error));
        Assert.Equal(("Kennung bereits registriert.", false), (error, created));
        // The rejected attempt leaves the list holding only the first entry.
        Assert.Same(first, Assert.Single(list));
        // An empty author is reported by field name before anything is added.
        Assert.Null(ClientRegistry.Register(list, "x", "", "p", null, null, null, "", T0, out _, out error));
        Assert.Equal("Feld 'author' fehlt.", error);

        // An instance header overrides everything else and gives "inst:" followed by its value.
        Assert.Equal("inst:abc", BackpressureKeys.ConsumerKey(new Dictionary<string, string> { ["x-client-instance"] = "abc", ["X-Client"] = "c" }, "1.2.3.4"));
        // Without an instance header, the key joins the address, client and version, and ends with
        // a trailing separator.
        Assert.Equal("1.2.3.4|tool|1.0|", BackpressureKeys.ConsumerKey(new Dictionary<string, string> { ["X-Client"] = "tool", ["X-Client-Version"] = "1.0" }, "1.2.3.4"));
    }

    [Fact]
    public void AdminJsonAndTunablesAreValidJson()
    {
        // The auto:code entry with 0 is not listed. The fast entry follows auto:chat, and the
        // quoted model name must survive JSON escaping.
        var catalog = JsonDocument.Parse(AdminJson.ModelsCatalogJson([new("auto:chat", 32768), new("auto:code", 0)], true, Upstream.CatalogEntryJson(0), ["qwen \"x\""])).RootElement;
        var ids = catalog.GetProperty("data").EnumerateArray().Select(m => m.GetProperty("id").GetString()).ToList();
        Assert.Equal(["auto:chat", Upstream.FastId, "qwen \"x\""], ids);

        RouteEntry Route(string id, int seconds, int status) => new() { RequestId = id, NodeId = "n1", CreatedUtc = T0.AddSeconds(seconds), StatusCode = status, Model = "m" };
        var since = new DateTimeOffset(T0).ToUnixTimeMilliseconds();
        // The route at exactly the cursor and the open route with status 0 are left out. The 502
        // route is still reported, and events come in time order.
        var feed = JsonDocument.Parse(AdminJson.GameFeedJson([Route("old", 0, 200), Route("b", 20, 200), Route("a", 10, 502), Route("open", 30, 0)], since, _ => "owner")).RootElement;
        Assert.Equal(["a", "b"], feed.GetProperty("events").EnumerateArray().Select(e => e.GetProperty("jobId").GetString()));
        // The next cursor is the time of the newest event returned.
        Assert.Equal(since + 20_000, feed.GetProperty("nextCursor").GetInt64());
        // A route created before the cursor but finished after it still arrives.
        var late = Route("late", 5, 200);
        // The completion time, not the creation time, is compared with the cursor and becomes the
        // next cursor.
        late.CompletedUtc = T0.AddSeconds(40);
        feed = JsonDocument.Parse(AdminJson.GameFeedJson([late], since + 20_000, _ => "owner")).RootElement;
        Assert.Equal(("late", since + 40_000), (feed.GetProperty("events")[0].GetProperty("jobId").GetString(), feed.GetProperty("nextCursor").GetInt64()));

        // 12.6 is accepted and rounded to 13 as the effective value.
        Assert.True(Tunables.TryValidate("MaxInflightPerClient", 12.6, out var effective, out _));
        Assert.Equal(13, effective);
        // A value outside 1..100 is refused with a range message, and an unknown key is refused as
        // well.
        Assert.False(Tunables.TryValidate("MaxInflightPerClient", 1000, out _, out var error));
        Assert.Equal("Wert ausserhalb 1..100", error);
        Assert.False(Tunables.TryValidate("Unbekannt", 1, out _, out _));
        // BuildJson reports the value given for a key in its tunables array.
        var tunables = JsonDocument.Parse(Tunables.BuildJson(new Dictionary<string, double> { ["MaxInflightPerClient"] = 7 })).RootElement.GetProperty("tunables");
        Assert.Equal(7, tunables.EnumerateArray().First(t => t.GetProperty("key").GetString() == "MaxInflightPerClient").GetProperty("value").GetDouble());
    }

    [Fact]
    public void LogsGoToDailyChannelFiles()
    {
        using var dir = new TempDir();
        // MaxQueuedSystem 1 lets the system channel hold one pending line, so the second system
        // line is dropped.
        var writer = new RelayLogWriter(dir.Path, new RelayLogOptions { MaxQueuedSystem = 1 });
        writer.Enqueue(LogChannel.Request, T0, "GET /v1/models");
        writer.Enqueue(LogChannel.System, T0, "start");
        writer.Enqueue(LogChannel.System, T0, "verworfen");
        writer.Flush(T0);
        // Request lines go to the plain daily file, with a millisecond timestamp, " | " and CRLF.
        Assert.Equal("2026-03-01 10:00:00.000 | GET /v1/models\r\n", File.ReadAllText(dir.Combine("jumpserver_2026-03-01.log")));
        var system = File.ReadAllText(dir.Combine("jumpserver-system_2026-03-01.log"));
        Assert.Contains(" | start\r\n", system);
        Assert.DoesNotContain("verworfen\r\n", system);
        // The drop is reported as a LOG-DROP line in the newest system file.
        Assert.Contains("LOG-DROP: 1 Zeilen im Kanal system", File.ReadAllText(Directory.GetFiles(dir.Path, "jumpserver-system_*").Order().Last()));

        var summary = new SystemTrafficSummary();
        // Calls within one minute are only counted and return null. "Poll" and "poll" fall into
        // the same group.
        Assert.Null(summary.Add(T0, "Poll", "1.1.1.1", 20));
        Assert.Null(summary.Add(T0.AddSeconds(30), "poll", "1.1.1.1", 1500));
        // The first call in the next minute returns the summary of the previous minute, with count
        // and maximum duration. That call is not included in the total.
        Assert.Equal("SYS-MIN 10:00: poll@1.1.1.1=2(max 1500ms) total=2", summary.Add(T0.AddMinutes(1), "poll", "1.1.1.1", 5));
        // A 503 status is noteworthy and a 200 is not.
        Assert.True(SystemTrafficSummary.IsNoteworthy(10, 503) && !SystemTrafficSummary.IsNoteworthy(10, 200));
    }

    [Fact]
    public void StoresFramesAndCommandsRoundTrip()
    {
        using var dir = new TempDir();
        // The store path lies in a "state" subfolder that does not exist yet. Load on the missing
        // file gives null.
        var store = new PersistedStore<RCacheDiskDto>(dir.Combine("state", "cache.json"), 3600);
        Assert.Null(store.Load());
        Assert.True(store.SaveThrottled(new RCacheDiskDto { body = "{\"a\":1}", ct = "application/json", status = 200, utc = "2026-03-01" }));
        // A second save within the 3600 throttle is refused, and the file keeps the first record.
        Assert.False(store.SaveThrottled(new RCacheDiskDto()));
        var loaded = store.Load();
        Assert.Equal(("{\"a\":1}", 200), (loaded.body, loaded.status));
        // A corrupt file loads as null instead of throwing.
        File.WriteAllText(store.Path, "{kaputt");
        Assert.Null(store.Load());

        // The frame carries a data field for the node and an inner frame. The quoted message must
        // come back intact after JSON escaping.
        var frame = new DiagnosticFrame("relay", "i1", "error", CauseCodes.BackendTimeout, "Zeit \"um\"").With("node", "n1")
            .Wrapping(new DiagnosticFrame("node", "n1", "error", CauseCodes.ModelNotLoaded, "nicht geladen"));
        var json = JsonDocument.Parse(frame.ToJson()).RootElement;
        Assert.Equal(("backend_timeout", "Zeit \"um\"", "n1", "model_not_loaded"),
            (json.GetProperty("code").GetString(), json.GetProperty("message").GetString(), json.GetProperty("data").GetProperty("node").GetString(), json.GetProperty("inner").GetProperty("code").GetString()));

        var done = new NodeCommand { CommandId = "c1", NodeId = "n1", Command = "lms", Status = "done", Ok = true, CreatedUtc = T0, ResultUtc = T0.AddSeconds(5) };
        // Converting to the record and back keeps the times, and the unset DispatchedUtc stays at
        // its default.
        var back = CmdRec.From(done).To();
        Assert.Equal((T0, T0.AddSeconds(5), default(DateTime), "done"), (back.CreatedUtc, back.ResultUtc, back.DispatchedUtc, back.Status));
        // A command still marked as dispatched comes back as a failed error whose output starts
        // with "unterbrochen".
        var interrupted = CmdRec.From(new NodeCommand { CommandId = "c2", Status = "dispatched", CreatedUtc = T0 }).To();
        Assert.Equal(("error", false), (interrupted.Status, interrupted.Ok));
        Assert.StartsWith("unterbrochen", interrupted.Output);
    }
}
