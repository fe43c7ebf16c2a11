using LLMProxy2.Models;

namespace LLMProxy2.Services;

/// <summary>
/// Outcome of one watchdog condition after evaluation.
/// </summary>
public enum WatchdogStatus
{
    /// <summary>The condition holds.</summary>
    Ok,

    /// <summary>The condition does not hold. Combined with <c>Required</c> this closes the gate.</summary>
    Fail,

    /// <summary>The condition could not be measured. Never treated as a silent pass.</summary>
    Unknown
}

/// <summary>
/// One evaluated watchdog condition, ready for the status overlay to render.
/// </summary>
public sealed class WatchdogConditionResult
{
    /// <summary>Stable condition id, one of disk, clock, process, gpu_temp, vram, ram and backend_loaded (see <see cref="WatchdogChecks"/>).</summary>
    public string Key { get; init; } = string.Empty;

    /// <summary>German display label (UI-facing).</summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>Whether this condition participates in the watchdog gate.</summary>
    public bool Required { get; init; }

    /// <summary>Current outcome.</summary>
    public WatchdogStatus Status { get; init; } = WatchdogStatus.Unknown;

    /// <summary>Short German detail, e.g. the measured value plus the configured threshold.</summary>
    public string Detail { get; init; } = string.Empty;
}
