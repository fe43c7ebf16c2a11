using LLMProxy2.Models;

namespace LLMProxy2.Abstractions;

/// <summary>Reads the host's CPU, RAM and GPU state; implementations may cache.</summary>
public interface IHardwareInfo
{
    HostTelemetry Sample();
}

/// <summary>Seconds since the last user input; null when the platform cannot tell.</summary>
public interface IIdleProbe
{
    double? IdleSeconds();
}

/// <summary>Start with the user session, per platform.</summary>
public interface IAutostart
{
    bool IsEnabled();
    void Enable(string executablePath, string args);
    void Disable();
}

/// <summary>Swaps a verified update package into the install folder and restarts the program.</summary>
public interface IUpdateApplier
{
    Task ApplyAndRestartAsync(string verifiedPackagePath, string installDir, CancellationToken ct);
}
