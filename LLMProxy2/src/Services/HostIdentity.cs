using System.Reflection;

namespace LLMProxy2.Services;

/// <summary>
/// Host metadata taken from the entry assembly rather than being hard-coded,
/// so the displayed version matches what is deployed.
/// </summary>
public static class HostIdentity
{
    /// <summary>
    /// The deployed version, e.g. "0.1.0" (Major.Minor.Build). Revision is
    /// omitted so the visible version has three parts.
    /// </summary>
    public static string Version =>
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
}
