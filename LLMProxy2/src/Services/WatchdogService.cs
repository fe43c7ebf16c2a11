using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using LLMProxy2.Abstractions;
using LLMProxy2.Models;

namespace LLMProxy2.Services;

/// <summary>
/// Watchdog-Host (§5.1): misst die Messinstrumente periodisch, bildet einen
/// WatchdogSnapshot und feuert nach der Auswertung (WatchdogEvaluator.Evaluate)
/// <see cref="ReportUpdated"/> mit dem WatchdogReport — der Report ist die
/// einzige Quelle für Anzeige (Dashboard) UND die spätere Relay-Option.
/// Ein Aufrufer übernimmt ihn per Wiring. Sämtliche Messungen sind defensiv:
/// fehlendes Instrument ⇒ null (Regel unbewertet), niemals eine Exception.
/// </summary>
public sealed class WatchdogService
{
    private readonly ConfigurationService _cfg;
    private readonly Func<string> _backendUrlProvider;
    private readonly Func<string> _serverTimeUrlProvider;
    private readonly Action<string>? _log;
    private readonly IHardwareInfo _telemetry;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Starts as a pass-through report so Latest is never null and the worker fails open before the
    /// first tick; volatile because TickAsync may publish from another thread.
    /// </summary>
    private volatile WatchdogReport _latest = new()
    {
        GateActive = false,
        Passthrough = true,
        Summary = "noch nicht geprüft",
    };

    /// <summary>
    /// MinValue makes the very first unforced tick always run.
    /// </summary>
    private DateTime _lastTickUtc = DateTime.MinValue;
    private static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(8);

    /// <summary>Letzter Report (nie null).</summary>
    public WatchdogReport Latest => _latest;

    /// <summary>Fails-open: kein Report / Wächter aus ⇒ Passthrough.</summary>
    public bool Passthrough => _latest.Passthrough;

    /// <summary>Klartext-Grund der aktuellen Pause (Delegat auf den Report).</summary>
    public string? PauseReason => _latest.PauseReason;

    /// <summary>Report aktualisiert — Dashboard/Relay abonnieren.</summary>
    public event Action<WatchdogReport>? ReportUpdated;

    public WatchdogService(
        ConfigurationService cfg,
        Func<string> backendUrlProvider,
        Func<string> serverTimeUrlProvider,
        Action<string>? log = null,
        IHardwareInfo? telemetry = null)
    {
        _telemetry = telemetry ?? UnavailableHardwareInfo.Instance;
        _cfg = cfg;
        _backendUrlProvider = backendUrlProvider;
        _serverTimeUrlProvider = serverTimeUrlProvider;
        _log = log;
    }

    /// <summary>
    /// Misst + bewertet und aktualisiert den Report. Entkoppelt vom
    /// Abtast-Timer, damit der Worker nach einer Config-Änderung sofort einen
    /// echten Report hat. Mess-/Netzfehler ⇒ letzten Report behalten.
    /// </summary>
    public async Task<WatchdogReport> TickAsync(bool force = false)
    {
        // Unforced ticks within 8 seconds of the last one return the cached report without
        // measuring.
        if (!force && DateTime.UtcNow - _lastTickUtc < MinInterval)
        {
            return _latest; // debounce: kein Burst gegen LLM-Server/Datei-I/O
        }

        // Stamped before measuring, so a failing tick still debounces the next eight seconds.
        _lastTickUtc = DateTime.UtcNow;
        try
        {
            var settings = _cfg.GetWatchdogSettings();
            var snap = await MeasureAsync(settings);
            var report = WatchdogEvaluator.Evaluate(settings, snap);
            // The report is replaced only after a full evaluation; any exception leaves the
            // previous report in place.
            _latest = report;
            try { ReportUpdated?.Invoke(report); } catch { /* Abonnenten dürfen den Takt nicht killen */ }
            return report;
        }
        catch (Exception ex)
        {
            // Only the message is logged; the caller still gets the last good report.
            _log?.Invoke($"[watchdog] Tick-Fehler: {ex.Message}");
            return _latest;
        }
    }

    /// <summary>Defensive Sammlung aller Messungen. Jede wird einzeln
    /// geschützt; Fehler/fehlende Instrumente ⇒ null (Regel unbewertet).</summary>
    private async Task<WatchdogSnapshot> MeasureAsync(WatchdogSettings s)
    {
        // Each measurement runs only when its rule is enabled, otherwise it stays null and the
        // rule is unevaluated.
        var disk = s.Disk.Enabled ? MeasureDiskFreeGb() : null;

        double? ramFree = null;
        double? gpuTemp = null;
        double? vramFree = null;
        // One telemetry sample serves RAM, GPU temperature and VRAM, so the sensors are read at
        // most once per tick.
        if (s.Ram.Enabled || s.GpuTemp.Enabled || s.Vram.Enabled)
        {
            HostTelemetry? t = null;
            try { t = _telemetry.Sample(); } catch { /* null */ }
            if (t is not null)
            {
                // A zero total means RAM is unknown; it stays null instead of reporting 0 GB free.
                if (s.Ram.Enabled && t.RamTotalMb > 0)
                {
                    // MB to GB, e.g. 16384 total minus 12288 used gives 4.0.
                    ramFree = (t.RamTotalMb - t.RamUsedMb) / 1024.0;
                }

                if (s.GpuTemp.Enabled || s.Vram.Enabled)
                {
                    // With no GPUs reported, both GPU values stay null instead of 0.
                    if (t.Gpus is { Count: > 0 })
                    {
                        if (s.GpuTemp.Enabled)
                        {
                            // SCHWÄCHSTES Glied: höchste GPU-Temperatur zählt.
                            gpuTemp = t.Gpus.Max(g => g.TempC);
                        }

                        if (s.Vram.Enabled)
                        {
                            // Summe über ALLE GPUs.
                            vramFree = t.Gpus.Sum(g =>
                                Math.Max(0, g.VramTotalMb - g.VramUsedMb)) / 1024.0;
                        }
                    }
                }
            }
        }

        int? loaded = s.BackendLoaded.Enabled
            ? await MeasureLoadedCountAsync()
            : null;

        // Processes are enumerated only when the rule has a name to look for; otherwise an empty
        // list, never null.
        IReadOnlyList<string> procs = (s.Process.Enabled && !string.IsNullOrWhiteSpace(s.Process.Text))
            ? ListProcessNames()
            : Array.Empty<string>();

        var server = s.Clock.Enabled ? await MeasureServerUtcAsync() : null;

        return new WatchdogSnapshot
        {
            DiskFreeGb = disk,
            RamFreeGb = ramFree,
            GpuMaxTempC = gpuTemp,
            VramFreeGb = vramFree,
            LoadedModelCount = loaded,
            RunningProcesses = procs,
            LocalUtc = DateTime.UtcNow,
            ServerUtc = server,
        };
    }

    /// <summary>
    /// Freier Platz (GB) auf dem Laufwerk von %INST%/models, Fallback App-Root.
    /// Null bei fehlendem Laufwerk / Fehler.
    /// </summary>
    private double? MeasureDiskFreeGb()
    {
        try
        {
            string dir = _cfg.GetProvisioningModelsDir();
            if (string.IsNullOrWhiteSpace(dir))
            {
                dir = AppDomain.CurrentDomain.BaseDirectory;
            }

            // The drive with the longest mount point holding the folder: on Linux the path root is
            // always "/", which would report the free space of "/" for a models folder on another mount.
            var drive = ModelPlacement.DriveOf(dir);
            if (drive == null)
            {
                return null;
            }

            // Bytes to GB, e.g. 53687091200 bytes gives 50.0.
            return drive.AvailableFreeSpace / (1024.0 * 1024.0 * 1024.0);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Anzahl "loaded"-Modelle von `GET {Backend.UrlTrimmed}/api/v0/models`
    /// (LM Studio gemeinsam mit Worker). null wenn Backend nicht konfiguriert
    /// oder der Call scheitert.
    /// </summary>
    private async Task<int?> MeasureLoadedCountAsync()
    {
        // A throwing URL provider counts as not configured.
        string? backend = Safe(_backendUrlProvider);
        if (string.IsNullOrWhiteSpace(backend))
        {
            return null;
        }

        try
        {
            string url = backend.TrimEnd('/') + "/api/v0/models";
            string json = await _http.GetStringAsync(url);
            using JsonDocument doc = JsonDocument.Parse(json);
            // A response without a "data" array gives null, not zero.
            if (!doc.RootElement.TryGetProperty("data", out JsonElement data) ||
                data.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            int count = 0;
            bool sawState = false;
            foreach (JsonElement m in data.EnumerateArray())
            {
                if (m.TryGetProperty("state", out JsonElement stateEl))
                {
                    sawState = true;
                    if (string.Equals(stateEl.GetString(), "loaded", StringComparison.OrdinalIgnoreCase))
                    {
                        count++;
                    }
                }
            }

            // Zero is reported only when at least one entry had a "state"; if none did, the count
            // is unknown.
            return sawState ? count : null; // /api/v0 ohne "state" ⇒ n.m.
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Autoritative Server-Zeit (UTC) via HTTP-Header Date (HEAD, Fallback GET).
    /// Null bei Fehler.
    /// </summary>
    private async Task<DateTime?> MeasureServerUtcAsync()
    {
        string? url = Safe(_serverTimeUrlProvider);
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        try
        {
            using var head = new HttpRequestMessage(HttpMethod.Head, url);
            using HttpResponseMessage resp = await _http.SendAsync(head, HttpCompletionOption.ResponseHeadersRead);
            // A response without a Date header falls through to the GET attempt.
            if (resp.Headers.Date is { } d)
            {
                return d.UtcDateTime;
            }
        }
        catch
        {
            /* HEAD evtl. nicht unterstützt ⇒ GET-Fallback */
        }

        try
        {
            using HttpResponseMessage resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            // Header times are converted to UTC so the drift compares against LocalUtc.
            return resp.Headers.Date?.UtcDateTime;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Namen aller laufenden Prozesse (für Prozess-Anwesenheitsregel).</summary>
    private static List<string> ListProcessNames()
    {
        var list = new List<string>();
        try
        {
            // Each process is disposed after its name is read; a process that exits meanwhile is
            // skipped, not fatal.
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    list.Add(p.ProcessName);
                }
                catch
                {
                    /* ignorieren */
                }
                finally
                {
                    try { p.Dispose(); } catch { }
                }
            }
        }
        catch
        {
            /* ignorieren */
        }

        return list;
    }

    /// <summary>
    /// Turns a null or throwing provider into null.
    /// </summary>
    private static string? Safe(Func<string>? f)
    {
        try
        {
            return f?.Invoke();
        }
        catch
        {
            return null;
        }
    }
}
