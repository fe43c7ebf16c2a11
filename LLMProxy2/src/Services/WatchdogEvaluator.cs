using System;
using System.Collections.Generic;
using LLMProxy2.Models;

namespace LLMProxy2.Services;

/// <summary>
/// Maps a statistics snapshot onto the configured conditions and asks the
/// <see cref="WatchdogGate"/> for its verdict. Disabled conditions are left
/// out of the table, so the gate ignores what the operator turned off.
/// </summary>
public static class WatchdogEvaluator
{
    /// <summary>Evaluate the table. Only enabled conditions are reported.</summary>
    public static WatchdogReport Evaluate(WatchdogSettings s, WatchdogSnapshot snap)
    {
        // Null inputs fall back to defaults, so a caller with no config or no sample still gets a
        // report instead of an exception.
        s ??= new WatchdogSettings();
        snap ??= new WatchdogSnapshot();

        var results = new List<WatchdogConditionResult>();
        // Order of these calls fixes the order of Conditions shown in the UI.
        if (s.Disk.Enabled) results.Add(WatchdogChecks.Disk(snap.DiskFreeGb, s.Disk.Threshold, s.Disk.Required));
        if (s.Clock.Enabled) results.Add(WatchdogChecks.Clock(snap.LocalUtc, snap.ServerUtc, s.Clock.Threshold, s.Clock.Required));
        if (s.Process.Enabled) results.Add(WatchdogChecks.Process(snap.RunningProcesses, s.Process.Text, s.Process.Required));
        if (s.GpuTemp.Enabled) results.Add(WatchdogChecks.GpuTemp(snap.GpuMaxTempC, s.GpuTemp.Threshold, s.GpuTemp.Required));
        if (s.Vram.Enabled) results.Add(WatchdogChecks.VramFree(snap.VramFreeGb, s.Vram.Threshold, s.Vram.Required));
        if (s.Ram.Enabled) results.Add(WatchdogChecks.RamFree(snap.RamFreeGb, s.Ram.Threshold, s.Ram.Required));
        if (s.BackendLoaded.Enabled) results.Add(WatchdogChecks.BackendLoaded(snap.LoadedModelCount, s.BackendLoaded.Required));

        var decision = WatchdogGate.Evaluate(results);
        // With the master switch off the worker always passes, but the conditions are still
        // evaluated and shown.
        var passthrough = !s.Enabled || decision.Passthrough;

        return new WatchdogReport
        {
            GateActive = s.Enabled,
            Passthrough = passthrough,
            HasWarnings = decision.HasWarnings,
            Summary = decision.Summary,
            PauseReason = (s.Enabled && !decision.Passthrough) ? decision.Summary : null,
            Conditions = results
        };
    }
}

/// <summary>
/// Snapshot of the host state, all values precomputed by the caller so
/// evaluation stays a pure function (no interop, easy to test).
/// </summary>
public sealed class WatchdogSnapshot
{
    /// <summary>Free space on the gated volume, GB.</summary>
    public double? DiskFreeGb { get; init; }

    /// <summary>Free physical memory, GB.</summary>
    public double? RamFreeGb { get; init; }

    /// <summary>Hottest GPU, C; null without an NVIDIA device.</summary>
    public double? GpuMaxTempC { get; init; }

    /// <summary>Free VRAM, GB.</summary>
    public double? VramFreeGb { get; init; }

    /// <summary>Models loaded in the local backend; null when unknown.</summary>
    public int? LoadedModelCount { get; init; }

    /// <summary>Current local UTC time.</summary>
    public DateTime LocalUtc { get; init; }

    /// <summary>Relay time, null when the relay is unreachable.</summary>
    public DateTime? ServerUtc { get; init; }

    /// <summary>Executable names of running processes.</summary>
    public IReadOnlyList<string> RunningProcesses { get; init; } = Array.Empty<string>();
}

/// <summary>The watchdog table as the UI consumes it.</summary>
public sealed class WatchdogReport
{
    /// <summary>Whether the master switch is on at all.</summary>
    public bool GateActive { get; init; }

    /// <summary>True when work should flow (disabled, or no required condition fails).</summary>
    public bool Passthrough { get; init; }

    /// <summary>True when a condition is unknown or an optional one failed (informational).</summary>
    public bool HasWarnings { get; init; }

    /// <summary>One-line summary, German (UI-facing).</summary>
    public string Summary { get; init; } = string.Empty;

    /// <summary>Condition blocking the gate, for the dashboard pause banner; null when passing.</summary>
    public string? PauseReason { get; init; }

    /// <summary>Enabled conditions only, in a stable order.</summary>
    public IReadOnlyList<WatchdogConditionResult> Conditions { get; init; } = Array.Empty<WatchdogConditionResult>();
}
