using System;
using LLMProxy2.Abstractions;
using LLMProxy2.Models;

namespace LLMProxy2.Services;

/// <summary>Fallback collector for hosts where no real sampler is wired (tests, ...).</summary>
public sealed class UnavailableHardwareInfo : IHardwareInfo, IIdleProbe
{
    /// <summary>Shared instance for services that do not own a collector.</summary>
    public static UnavailableHardwareInfo Instance { get; } = new();

    /// <summary>
    /// Only the machine name is filled in; every reading stays null, which the watchdog checks
    /// report as Unknown.
    /// </summary>
    public HostTelemetry Sample() => new() { Name = Environment.MachineName };
    /// <summary>
    /// Null means idle time is unknown, not zero.
    /// </summary>
    public double? IdleSeconds() => null;
}
