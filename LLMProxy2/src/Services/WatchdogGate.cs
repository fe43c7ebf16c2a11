using System;
using System.Collections.Generic;
using System.Linq;
using LLMProxy2.Models;

namespace LLMProxy2.Services;

/// <summary>
/// Aggregate of one gate evaluation.
/// </summary>
public sealed class WatchdogDecision
{
    /// <summary>True when the worker may serve.</summary>
    public bool Passthrough { get; init; }

    /// <summary>True when a condition is unknown or an optional condition fails.</summary>
    public bool HasWarnings { get; init; }

    /// <summary>Human-readable one-liner for the dashboard.</summary>
    public string Summary { get; init; } = string.Empty;

    /// <summary>Conditions that hold the gate, empty when passing.</summary>
    public IReadOnlyList<WatchdogConditionResult> Blocking { get; init; } = Array.Empty<WatchdogConditionResult>();
}

/// <summary>
/// Turns the evaluated condition table into one verdict: whether the worker
/// serves, must wait, or only warns.
///
/// The rule is deliberately simple: a failing *required* condition closes the
/// gate; an unmeasurable condition or a failing optional one keeps the worker
/// passing through with a visible warning. The gate opens again on its own as
/// soon as no required check fails.
/// </summary>
public static class WatchdogGate
{
    /// <summary>Combine condition results into the gate verdict.</summary>
    public static WatchdogDecision Evaluate(IEnumerable<WatchdogConditionResult> results)
    {
        // Null entries are dropped, so a missing result neither blocks nor warns.
        var all = (results ?? Enumerable.Empty<WatchdogConditionResult>()).Where(r => r is not null).ToList();

        // Only failing required conditions hold the gate; unknown readings only warn.
        var blocking = all.Where(r => r.Required && r.Status == WatchdogStatus.Fail).ToList();
        // Unknown counts as a warning even for a required condition, so a reading that cannot be
        // taken never closes the gate.
        var warnings = all.Where(r => r.Status == WatchdogStatus.Unknown || (!r.Required && r.Status == WatchdogStatus.Fail)).ToList();

        var passthrough = blocking.Count == 0;
        var summary = BuildSummary(passthrough, blocking, warnings);

        return new WatchdogDecision
        {
            Passthrough = passthrough,
            HasWarnings = warnings.Count > 0,
            Summary = summary,
            Blocking = blocking
        };
    }

    private static string BuildSummary(
        bool passthrough,
        IReadOnlyList<WatchdogConditionResult> blocking,
        IReadOnlyList<WatchdogConditionResult> warnings)
    {
        static string Describe(WatchdogConditionResult r)
            => string.IsNullOrWhiteSpace(r.Detail) ? r.Label : $"{r.Label}: {r.Detail}";

        // Blocking conditions take precedence; warnings are left out of the summary while the gate
        // is closed.
        if (!passthrough)
            return "hält an: " + string.Join("; ", blocking.Select(Describe));

        if (warnings.Count > 0)
            return "läuft mit Warnung: " + string.Join("; ", warnings.Select(Describe));

        return "alle Vorbedingungen erfüllt";
    }
}
