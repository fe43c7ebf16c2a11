/*
 * Pushes a status report to a monitoring ingest URL at a fixed interval and pulls server-side
 * config, categories and a model label map from that same URL using an action query parameter.
 * Start runs Loop on the thread pool. Loop fetches the remote settings, builds a report through
 * BuildReportGuarded and sends it. If a full build outlasts BuildTimeout, a light build sends the
 * last known host telemetry instead. The send response can lengthen the wait between cycles and
 * update the model map. Per-backend model lists are cached for 60 s, and the current full build
 * task, the last host telemetry and the server minimum interval are kept in fields across cycles.
 */
using System.Collections.Concurrent;
using System.Net.Http; 
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using LLMProxy2.Abstractions;
using LLMProxy2.Models;

namespace LLMProxy2.Services;

public class StatusReporterService
{
    /// <summary>
    /// How long BuildReportGuarded waits for the full build before falling back. It is static and
    /// not readonly, so it applies to every instance and can be changed from within the assembly.
    /// </summary>
    internal static TimeSpan BuildTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long the light fallback build may take; if it is slower, that cycle sends nothing.
    /// </summary>
    internal static TimeSpan LightBuildTimeout = TimeSpan.FromSeconds(15);

    private readonly string _ingestUrl;
    private readonly int _intervalSeconds;
    private readonly string _secret;
    private readonly string _clientId;
    private readonly MetricsService _metrics;
    private readonly ConnectionTracker _tracker;
    private readonly DatabaseManager _db;
    private readonly LoggingService _logger;
    private readonly Func<int> _workersProvider;
    private readonly ModelMapStore? _modelMapStore;
    private readonly ConfigOverrideStore? _configStore;
    private readonly CategoryRegistryStore? _categoryStore;
    private readonly RecentRequestsBuffer? _recentRequests;
    private readonly Func<string?>? _pauseReasonProvider;
    private readonly bool _requestLogEnabled;
    private readonly int _requestLogCount;
    private readonly int _requestLogPreviewChars;
    private readonly int _requestLogEveryNth; // ~jede n-te Meldung trägt Anfragevorschauen (≥1)
    /// <summary>
    /// Counts loop cycles, not successful sends, because it is incremented before the build; it
    /// decides which cycles carry request previews.
    /// </summary>
    private long _pushCount;
    /// <summary>
    /// Shared by the ingest calls and the backend model queries, so each request is capped at 8 s
    /// overall; model queries add their own 5 s token on top.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    // Modellangaben je Backend — der Inhalt ändert sich selten → 60-s-Cache pro Backend-URL.
    private static readonly TimeSpan ModelTtl = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Concurrent because a hanging full build and a light build both run CollectModels on
    /// thread-pool threads and can touch the cache at the same moment.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime At, List<ModelStatus> Models)> _modelCache = new();

    // Eigene Telemetriequelle + Leerlauf-Detektor.
    private readonly IHardwareInfo _telemetry;
    private readonly IIdleProbe _idle;

    /// <summary>
    /// Inputs are normalized here: a null ingest URL becomes empty, which makes Start a no-op, and
    /// missing telemetry or idle sources fall back to UnavailableHardwareInfo.Instance.
    /// </summary>
    public StatusReporterService(string ingestUrl, int intervalSeconds, string secret, string clientId,
        MetricsService metrics, ConnectionTracker tracker, DatabaseManager db, LoggingService logger, Func<int> workersProvider,
        ModelMapStore? modelMapStore = null,
        RecentRequestsBuffer? recentRequests = null, bool requestLogEnabled = false, int requestLogCount = 10, int requestLogPreviewChars = 200, int requestLogEveryNth = 4,
        ConfigOverrideStore? configStore = null,
        CategoryRegistryStore? categoryStore = null,
        Func<string?>? pauseReasonProvider = null,
        IHardwareInfo? telemetry = null, IIdleProbe? idleProbe = null)
    {
        _telemetry = telemetry ?? UnavailableHardwareInfo.Instance;
        _idle = idleProbe ?? UnavailableHardwareInfo.Instance;
        _configStore = configStore;
        _categoryStore = categoryStore;
        _pauseReasonProvider = pauseReasonProvider;
        _ingestUrl = ingestUrl?.Trim() ?? "";
        // The interval has a floor of 5 s, so a configured value of 2 becomes 5.
        _intervalSeconds = Math.Max(5, intervalSeconds);
        _secret = secret ?? "";
        _clientId = SanitizeClientId(clientId);
        _metrics = metrics;
        _tracker = tracker;
        _db = db;
        _logger = logger;
        _workersProvider = workersProvider;
        _modelMapStore = modelMapStore;
        _recentRequests = recentRequests;
        _requestLogEnabled = requestLogEnabled;
        _requestLogCount = requestLogCount;
        _requestLogPreviewChars = requestLogPreviewChars;
        // The floor of 1 keeps the modulo in Loop from dividing by zero.
        _requestLogEveryNth = Math.Max(1, requestLogEveryNth);
    }

    // Internal: fester Report, ersetzt Build (Test)
    internal Func<bool, bool, StatusReport>? BuildOverride;

    // Schutz gegen hängende Erhebung.
    private Task<StatusReport?>? _pendingFullBuild;
    /// <summary>
    /// Set when a full build starts and used only to report how long it hung once it recovers.
    /// </summary>
    private DateTime _pendingSinceUtc;
    private HostTelemetry? _lastHost; // leichte Meldungen tragen den letzten Host-Stand weiter

    private bool _hangLogged; // einmaliges Log des Erhebungs-Hängens
    private CancellationTokenSource? _cts;
    private bool? _lastSendOk; // für einmalige Zustandsmeldung
    private int _serverMinIntervalMs; // vom Monitoring-Endpunkt nextMinIntervalMs empfangen, nächster Zyklus beachtet Wert

    /// <summary>
    /// The loop gets the token of a new CancellationTokenSource; Stop cancels that token.
    /// </summary>
    public void Start()
    {
        if (string.IsNullOrWhiteSpace(_ingestUrl)) { _logger.Log("Status reporter disabled (no Monitoring:IngestUrl configured)."); return; }
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(() => Loop(ct), ct);
        _logger.Log($"Status reporter started → {_ingestUrl} (every {_intervalSeconds}s, clientId {_clientId}).");
    }

    /// <summary>
    /// Cancelling ends the loop at its next await, but a Build already running is not interrupted
    /// because Build takes no token.
    /// </summary>
    public void Stop() { try { _cts?.Cancel(); } catch { } _cts = null; }

    private async Task Loop(CancellationToken ct)
    {
        // Host-Telemetrie beim Start anstoßen, damit spätere Meldungen bereits Werte tragen.
        _telemetry.Sample();
        // The model map is fetched only here, and config and categories are fetched here and again
        // at the top of the first iteration, so both run twice before the first report.
        await FetchModelMapOnce(ct);
        await FetchConfig(ct);
        await FetchCategories(ct);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await FetchConfig(ct);
                await FetchCategories(ct);
                long seq = ++_pushCount;
                // Previews go into the first report and then every n-th one; with n = 4, cycles 1,
                // 4, 8 and 12 include them.
                bool includeLog = _requestLogEnabled && _recentRequests != null && (seq == 1 || seq % _requestLogEveryNth == 0);
                var report = await BuildReportGuarded(includeLog);
                // A null report means both the full and the light build timed out.
                if (report != null) await SendAsync(report, ct);
                // sonst: in diesem Zyklus keine Meldung
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { LogSendState(false, ex.Message); /* offline / unerreichbarer Endpunkt — später erneut senden */ }
            // The server value can only lengthen the wait: with a 30 s interval, a server value of
            // 45000 gives 45 s and a value of 0 gives 30 s.
            int delayMs = Math.Max(_intervalSeconds * 1000, _serverMinIntervalMs); // Server-Minimum beachtet — nicht schneller melden
            try { await Task.Delay(TimeSpan.FromMilliseconds(delayMs), ct); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Characters other than ASCII letters, digits, '-', '_' and '.' become '_', and the result is
    /// cut to 64 characters; for example " host:01 " becomes "host_01". An empty or whitespace id
    /// falls back to the machine name.
    /// </summary>
    private static string SanitizeClientId(string? raw)
    {
        var s = string.IsNullOrWhiteSpace(raw) ? Environment.MachineName : raw.Trim();
        var sb = new StringBuilder(s.Length);
        foreach (char c in s) sb.Append(char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' ? c : '_');
        var z = sb.ToString();
        if (z.Length > 64) z = z[..64];
        return string.IsNullOrWhiteSpace(z) ? "unknown" : z;
    }

    // Hängt die volle Erhebung länger als BuildTimeout, wird mit einer leichten Erhebung weiter gemeldet,
    // bis die volle zurückkommt.
    internal async Task<StatusReport?> BuildReportGuarded(bool includeLog)
    {
        // At most one full build is in flight; if the last one is still hanging, later cycles wait
        // on that same task again, and it keeps the includeLog flag of the cycle that started it.
        if (_pendingFullBuild == null)
        {
            _pendingSinceUtc = DateTime.UtcNow;
            _pendingFullBuild = Task.Run(() => Build(includeLog, false));
        }
        var full = _pendingFullBuild;
        // The delay task is not cancelled, and whichever task finishes first decides; done is true
        // only when the full build wins.
        bool done = ReferenceEquals(await Task.WhenAny(full, Task.Delay(BuildTimeout)), full);
        if (done)
        {
            _pendingFullBuild = null;
            if (_hangLogged) { _hangLogged = false; _logger.Log($"Status reporter: Erhebung wieder normal (hing {(DateTime.UtcNow - _pendingSinceUtc).TotalSeconds:F0} s)."); }
            // The field is cleared first, so an exception rethrown here reaches Loop's catch and
            // the next cycle still starts a new full build.
            return await full;
        }
        if (!_hangLogged) { _hangLogged = true; _logger.Log($"Status reporter: Erhebung hängt seit über {BuildTimeout.TotalSeconds:F0} s " +
                                                     $"(vermutlich nvidia-smi oder Backend) -> melde mit leichter Erhebung weiter, bis sie zurückkommt."); }
        // The light build skips request previews and the telemetry sample but still queries the
        // tracker, the database and cached backend models. A hung cycle therefore waits up to 30 +
        // 15 s, and a light task that times out is not tracked and keeps running.
        var light = Task.Run(() => Build(false, true));
        bool lightDone = ReferenceEquals(await Task.WhenAny(light, Task.Delay(LightBuildTimeout)), light);
        return lightDone ? await light : null;
    }

    private StatusReport? Build(bool includeLog, bool light)
    {
        // When set, the override replaces the whole build and receives the same includeLog and
        // light flags.
        if (BuildOverride != null) return BuildOverride(includeLog, light);
        return BuildReport(includeLog, light);
    }

    // lightHost: Host-Felder tragen den letzten vollen Stand mit, ohne neue Telemetrie-Abfrage.
    private StatusReport BuildReport(bool includeRequestLog = false, bool lightHost = false)
    {
        // The list includes idle connections as well as active ones, so every known customer gets
        // a row.
        var conns = _tracker.GetActiveConnections(); // auch ruhende: Kunden-Tabelle + Modellnamen
        var customers = _db.GetAllCustomers();
        // Lookup ignores case. Two customers whose Ids differ only by case make ToDictionary
        // throw, and the build fails.
        var byId = customers.ToDictionary(c => c.Id, StringComparer.OrdinalIgnoreCase);
        int inflight = _metrics.CurrentInFlightRequests;
        var report = new StatusReport
        {
            ClientId = _clientId,
            Ts = DateTime.UtcNow.ToString("o"),
            Version = HostIdentity.Version,
            Running = true,
            Workers = SafeInt(_workersProvider),
            Busy = inflight > 0,      // aktuell laufende Anfragen
            InFlight = inflight,
            IdleSeconds = (int)(_idle.IdleSeconds() ?? 0),
            ModelMapEtag = _modelMapStore?.Etag ?? ""
        };
        // A full build samples fresh telemetry and stores it for later light builds; a light build
        // before any full build has finished gets a record holding only the machine name.
        report.Host = lightHost ? (_lastHost ?? new HostTelemetry { Name = Environment.MachineName }) : (_lastHost = _telemetry.Sample());
        report.Metrics = _metrics.GetSnapshot(conns.Count(c => c.IsActive), customers.Count);
        foreach (var c in conns)
        {
            // If a connection's customer is not in the database, cust stays null and the backend
            // fields are sent empty.
            byId.TryGetValue(c.CustomerId, out var cust);
            report.Customers.Add(new CustomerStatus
            {
                Id = c.CustomerId, Name = c.CustomerName, Active = c.IsActive,
                Pending = c.PendingRequests, Completed = c.CompletedRequests, Failed = c.FailedRequests,
                AvgLatencyMs = (int)Math.Round(c.AvgLatencyMs), TotalTokens = c.TotalTokens,
                LastPath = c.LastPath, LastStatus = c.LastStatusCode,
                // The customer's API key stays on this machine: the report goes to an outside server.
                Backend = cust?.BackendType ?? "", BackendModel = cust?.BackendModel ?? ""
            });
        }
        report.Models = CollectModels(customers);
        // If the pause-reason provider throws, the report simply has no pause reason.
        try { report.PauseReason = _pauseReasonProvider?.Invoke(); } catch { report.PauseReason = null; }
        if (includeRequestLog && _recentRequests != null)
        {
            var recent = _recentRequests.Snapshot(_requestLogCount, _requestLogPreviewChars);
            // An empty snapshot leaves the property null, which JsonOpts omits from the JSON.
            if (recent.Count > 0) report.RecentRequests = recent;
        }
        return report;
    }

    /// <summary>
    /// Enabled non-Azure customers with a backend URL are grouped by URL without its trailing
    /// slash, so "base/" and "base" share one query. Source is the first customer's Id in each
    /// group, and a model Id already seen (ignoring case) from an earlier backend is skipped.
    /// </summary>
    private List<ModelStatus> CollectModels(List<CustomerAccount> customers)
    {
        var list = new List<ModelStatus>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in customers.Where(c => c.Enabled && !c.IsAzure && !string.IsNullOrWhiteSpace(c.BackendUrl))
                                   .Select(c => new { Base = c.BackendUrl.TrimEnd('/'), Id = c.Id })
                                   .GroupBy(x => x.Base))
        {
            foreach (var m in FetchModelsCached(g.Key, g.First().Id))
                if (seen.Add(m.Id)) list.Add(m);
        }
        return list;
    }

    private List<ModelStatus> FetchModelsCached(string backendBase, string source)
    {
        // Within 60 s of the last stored entry, the cached list is returned without any request.
        if (_modelCache.TryGetValue(backendBase, out var hit) && DateTime.UtcNow - hit.At < ModelTtl)
            return hit.Models;
        var fresh = new List<ModelStatus>();
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, backendBase + "/api/v0/models");
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // The call is synchronous and blocks the build's thread-pool thread for up to 5 s.
            using var resp = _http.Send(req, cts.Token);
            if (resp.IsSuccessStatusCode)
            {
                var root = JsonNode.Parse(resp.Content.ReadAsStringAsync(cts.Token).GetAwaiter().GetResult());
                var data = root?["data"]?.AsArray();
                if (data != null)
                    foreach (var item in data)
                    {
                        if (item is not JsonObject o) continue;
                        fresh.Add(new ModelStatus
                        {
                            Id = o["id"]?.GetValue<string>() ?? "", State = o["state"]?.GetValue<string>() ?? "",
                            LoadedContextLength = ReadLong(o, "loaded_context_length"), MaxContextLength = ReadLong(o, "max_context_length"),
                            Capabilities = ReadStringList(o, "capabilities"), Quantization = o["quantization"]?.GetValue<string>() ?? "", Source = source
                        });
                    }
            }
        }
        catch { /* Backend momentan nicht erreichbar — letzte Abfrage bleibt gültig (s. u.) */ }
        // A first failure caches an empty list for 60 s. A later failure, or a successful reply
        // with no models, keeps the previous list without refreshing its timestamp, so the next
        // build tries again.
        if (fresh.Count > 0 || !_modelCache.ContainsKey(backendBase))
            _modelCache[backendBase] = (DateTime.UtcNow, fresh);
        else
            fresh = _modelCache[backendBase].Models; // Backend flaky: letzte Modell-Angabe behalten, statt Cache sofort leeren
        return fresh;
    }

    /// <summary>
    /// Sendet die Meldung als JSON an den Monitoring-Endpunkt und übernimmt Mindestintervall und Modell-Labeltabelle aus der Antwort.
    /// </summary>
    private async Task SendAsync(StatusReport report, CancellationToken ct)
    {
        // Property names are camel-cased and null properties are left out.
        var json = JsonSerializer.Serialize(report, JsonOpts);
        using var req = new HttpRequestMessage(HttpMethod.Post, _ingestUrl);
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        // The auth header is sent only when a secret is configured.
        if (!string.IsNullOrWhiteSpace(_secret)) req.Headers.TryAddWithoutValidation("X-LLMProxy-Auth", _secret);
        // Network errors and timeouts are not caught here; they propagate to Loop, which logs
        // them.
        using var resp = await _http.SendAsync(req, ct);
        // The send state is logged only when it changes (see LogSendState).
        LogSendState(resp.IsSuccessStatusCode, $"HTTP {(int)resp.StatusCode}");
        if (!resp.IsSuccessStatusCode) return;
        try
        {
            var body = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct)); // Nutzlast optional
            // The value is parsed from its text form and clamped to 0–300000 ms, so 900000 becomes
            // 300000. A missing or unparsable value keeps the previous one, and a body that is not
            // JSON skips both updates.
            if (body?["nextMinIntervalMs"] is { } next && int.TryParse(next.ToString(), out var ms)) _serverMinIntervalMs = Math.Clamp(ms, 0, 300000);
            _modelMapStore?.Update(body?["modelMap"]); // eingebettete Modell-Labeltabelle
        }
        catch { }
    }

    /// <summary>Server-Konfiguration abrufen; offline gilt der letzte Stand.</summary>
    private async Task FetchConfig(CancellationToken ct)
    {
        if (_configStore == null || string.IsNullOrWhiteSpace(_ingestUrl)) return;
        try
        {
            // Any query string on the ingest URL is dropped before the action parameters are
            // added, so "base?x=1" becomes "base?action=config&clientId=<id>".
            var url = _ingestUrl.Split('?')[0] + "?action=config&clientId=" + Uri.EscapeDataString(_clientId);
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrWhiteSpace(_secret)) req.Headers.TryAddWithoutValidation("X-LLMProxy-Auth", _secret);
            using var resp = await _http.SendAsync(req, ct);
            if (resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                // A non-success status or any exception leaves the store as it was.
                _configStore.Update(JsonNode.Parse(body));
            }
        }
        catch { /* offline → letzter Stand gilt */ }
    }

    /// <summary>
    /// Follows the same pattern as FetchConfig, but with action=categories and the category store.
    /// </summary>
    private async Task FetchCategories(CancellationToken ct)
    {
        if (_categoryStore == null || string.IsNullOrWhiteSpace(_ingestUrl)) return;
        try
        {
            var url = _ingestUrl.Split('?')[0] + "?action=categories&clientId=" + Uri.EscapeDataString(_clientId);
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrWhiteSpace(_secret)) req.Headers.TryAddWithoutValidation("X-LLMProxy-Auth", _secret);
            using var resp = await _http.SendAsync(req, ct);
            if (resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                _categoryStore.Update(JsonNode.Parse(body));
            }
        }
        catch { /* offline → letzter Stand gilt */ }
    }

    /// <summary>Modell-Labeltabelle einmalig abrufen — nach Programmstart sofort verfügbar; sonst erst im ersten Sitzungszyklus.</summary>
    private async Task FetchModelMapOnce(CancellationToken ct)
    {
        if (_modelMapStore == null || string.IsNullOrWhiteSpace(_ingestUrl)) return;
        try
        {
            var url = _ingestUrl.Split('?')[0] + "?action=modelmap&clientId=" + Uri.EscapeDataString(_clientId);
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrWhiteSpace(_secret)) req.Headers.TryAddWithoutValidation("X-LLMProxy-Auth", _secret);
            using var resp = await _http.SendAsync(req, ct);
            // Only the modelMap property of the reply is passed on, which matches what SendAsync
            // extracts.
            if (resp.IsSuccessStatusCode) _modelMapStore.Update(JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct))?["modelMap"]);
        }
        catch { }
    }

    /// <summary>
    /// _lastSendOk starts null, so the first result is always logged and later only changes are;
    /// the sequence ok, ok, fail, fail, ok writes three lines.
    /// </summary>
    private void LogSendState(bool ok, string detail)
    {
        if (_lastSendOk == ok) return;
        _lastSendOk = ok;
        _logger.Log(ok
            ? $"Status reporter: monitoring API reachable, pushing."
            : $"Status reporter: push failed ({detail}) — will keep retrying.");
    }

    /// <summary>
    /// The node's text is parsed, so 8192 becomes 8192, and a missing, null or non-numeric value
    /// gives 0.
    /// </summary>
    private static long ReadLong(JsonObject o, string key)
    {
        try { var n = o[key]; return n != null && long.TryParse(n.ToString(), out var v) ? v : 0; }
        catch { return 0; }
    }

    private static List<string> ReadStringList(JsonObject o, string key)
    {
        var list = new List<string>();
        // Null entries are skipped, and a value that is not an array throws inside the try and
        // yields an empty list.
        try { if (o[key]?.AsArray() is { } arr) foreach (var t in arr) if (t != null) list.Add(t.ToString()); }
        catch { }
        return list;
    }

    /// <summary>
    /// A throwing worker provider is reported as 0 workers instead of failing the build.
    /// </summary>
    private static int SafeInt(Func<int> f) { try { return f(); } catch { return 0; } }
}
