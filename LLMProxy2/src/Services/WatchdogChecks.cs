using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LLMProxy2.Models;

namespace LLMProxy2.Services;

/// <summary>
/// Pure condition functions. Each takes an already-sampled reading and returns
/// a <see cref="WatchdogConditionResult"/>, so the statistics table and the
/// watchdog gate share one implementation and none of this needs a live machine
/// to verify. Callers pass <c>null</c> for a reading that could not be taken;
/// that always reports <see cref="WatchdogStatus.Unknown"/>, never a bare pass.
/// </summary>
public static class WatchdogChecks
{
    // Formatting culture: results travel to the UI as plain strings.
    private static readonly CultureInfo Ui = CultureInfo.CurrentCulture;

    /// <summary>
    /// Free space on the volume the app writes to.
    /// </summary>
    /// <param name="freeGb">Free space in GB, null when the volume cannot be read.</param>
    /// <param name="thresholdGb">Fail below this.</param>
    /// <param name="required">Whether the gate depends on this condition.</param>
    public static WatchdogConditionResult Disk(double? freeGb, double thresholdGb, bool required)
    {
        if (freeGb is not { } free)
            return Make("disk", "Speicherplatz", required, WatchdogStatus.Unknown, "nicht messbar");

        // Exactly at the threshold passes; only strictly below fails.
        var fail = free < thresholdGb;
        var detail = fail
            ? string.Format(Ui, "{0:0.0} GB frei (unter {1:0.#} GB)", free, thresholdGb)
            : string.Format(Ui, "{0:0.0} GB frei", free);
        return Make("disk", "Speicherplatz", required, fail ? WatchdogStatus.Fail : WatchdogStatus.Ok, detail);
    }

    /// <summary>
    /// Deviation of the local clock against the relay's clock.
    /// </summary>
    /// <param name="localUtc">Local UTC now.</param>
    /// <param name="serverUtc">
    /// Relay UTC now, null when the relay is unreachable. Without a reference
    /// the condition is <see cref="WatchdogStatus.Unknown"/>, never a pass.
    /// </param>
    /// <param name="toleranceMinutes">Fail beyond this deviation either way.</param>
    /// <param name="required">Whether the gate depends on this condition.</param>
    public static WatchdogConditionResult Clock(
        System.DateTime localUtc,
        System.DateTime? serverUtc,
        double toleranceMinutes,
        bool required)
    {
        if (serverUtc is not { } server)
            return Make("clock", "Systemuhr", required, WatchdogStatus.Unknown, "keine Server-Zeit (Relay nicht erreichbar)");

        // Positive means the local clock is ahead of the relay. The tolerance is checked on the
        // absolute value, so for example 3 minutes ahead or behind both pass a tolerance of 5.
        var deltaMinutes = (localUtc - server).TotalMinutes;
        var deviation = System.Math.Abs(deltaMinutes);
        // A deviation exactly equal to the tolerance passes.
        var fail = deviation > toleranceMinutes;
        var side = deltaMinutes >= 0 ? "vor" : "hinter";
        var detail = fail
            ? string.Format(Ui, "{0:0.0} min {1} dem Server (Toleranz {2:0.#} min)", deviation, side, toleranceMinutes)
            : string.Format(Ui, "{0:0.0} min Abweichung", deviation);
        return Make("clock", "Systemuhr", required, fail ? WatchdogStatus.Fail : WatchdogStatus.Ok, detail);
    }

    /// <summary>
    /// A mandatory process is running. Matching is case-insensitive on the
    /// process name, with or without ".exe".
    /// </summary>
    /// <param name="runningProcessNames">Executable names currently running.</param>
    /// <param name="requiredProcessName">The process that must run; empty means no requirement.</param>
    /// <param name="required">Whether the gate depends on this condition.</param>
    public static WatchdogConditionResult Process(
        IEnumerable<string> runningProcessNames,
        string requiredProcessName,
        bool required)
    {
        var want = (requiredProcessName ?? string.Empty).Trim();
        // No named process means nothing to check, so this reports Ok rather than Unknown.
        if (want.Length == 0)
            return Make("process", "Pflicht-Prozess", required, WatchdogStatus.Ok, "keiner verlangt");

        var wantN = NormalizeProcess(want);
        var running = (runningProcessNames ?? Enumerable.Empty<string>()).Any(p => NormalizeProcess(p) == wantN);
        var detail = running ? want + " läuft" : want + " läuft nicht";
        return Make("process", "Pflicht-Prozess", required, running ? WatchdogStatus.Ok : WatchdogStatus.Fail, detail);
    }

    /// <summary>GPU temperature against a limit. Null means no NVIDIA device.</summary>
    public static WatchdogConditionResult GpuTemp(double? maxTempC, double thresholdC, bool required)
    {
        if (maxTempC is not { } temp)
            return Make("gpu_temp", "GPU-Temperatur", required, WatchdogStatus.Unknown, "nicht messbar (kein nvidia-smi)");

        // Unlike the free-space checks, reaching the limit already fails: 85 C against a threshold
        // of 85 C is a fail.
        var fail = temp >= thresholdC;
        var detail = fail
            ? string.Format(Ui, "{0:0} C (ab {1:0} C)", temp, thresholdC)
            : string.Format(Ui, "{0:0} C", temp);
        return Make("gpu_temp", "GPU-Temperatur", required, fail ? WatchdogStatus.Fail : WatchdogStatus.Ok, detail);
    }

    /// <summary>Free VRAM against a model's stated minimum.</summary>
    public static WatchdogConditionResult VramFree(double? freeVramGb, double neededGb, bool required)
    {
        if (freeVramGb is not { } free)
            return Make("vram", "VRAM frei", required, WatchdogStatus.Unknown, "nicht messbar");

        var fail = free < neededGb;
        var detail = fail
            ? string.Format(Ui, "{0:0.0} GB frei (Bedarf {1:0.#} GB)", free, neededGb)
            : string.Format(Ui, "{0:0.0} GB frei", free);
        return Make("vram", "VRAM frei", required, fail ? WatchdogStatus.Fail : WatchdogStatus.Ok, detail);
    }

    /// <summary>Free physical memory against a floor.</summary>
    public static WatchdogConditionResult RamFree(double? freeGb, double thresholdGb, bool required)
    {
        if (freeGb is not { } free)
            return Make("ram", "RAM frei", required, WatchdogStatus.Unknown, "nicht messbar");

        var fail = free < thresholdGb;
        var detail = fail
            ? string.Format(Ui, "{0:0.0} GB frei (unter {1:0.#} GB)", free, thresholdGb)
            : string.Format(Ui, "{0:0.0} GB frei", free);
        return Make("ram", "RAM frei", required, fail ? WatchdogStatus.Fail : WatchdogStatus.Ok, detail);
    }

    /// <summary>
    /// The local backend answers and has at least one model loaded. Null means
    /// the backend could not be queried at all, which is Unknown, not a fail.
    /// </summary>
    public static WatchdogConditionResult BackendLoaded(int? loadedModelCount, bool required)
    {
        if (loadedModelCount is not { } count)
            return Make("backend_loaded", "Backend geladen", required, WatchdogStatus.Unknown, "nicht abfragbar");

        // A reachable backend with zero models fails; only a null count, meaning the backend could
        // not be asked, gives Unknown.
        var loaded = count > 0;
        var detail = loaded ? $"{count} Modell(e) geladen" : "kein Modell geladen";
        return Make("backend_loaded", "Backend geladen", required, loaded ? WatchdogStatus.Ok : WatchdogStatus.Fail, detail);
    }

    private static string NormalizeProcess(string s)
        => (s ?? string.Empty).Trim().Replace(".exe", string.Empty, System.StringComparison.OrdinalIgnoreCase).ToLowerInvariant();

    private static WatchdogConditionResult Make(string key, string label, bool required, WatchdogStatus status, string detail)
        => new()
        {
            Key = key,
            Label = label,
            Required = required,
            Status = status,
            Detail = detail
        };
}
