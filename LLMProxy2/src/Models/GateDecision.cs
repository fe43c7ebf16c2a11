namespace LLMProxy2.Models;

/// <summary>
/// When the node offers its GPU. Auto serves only while the user is idle. The numbers are stored
/// in worker-preferences.json and must stay.
/// </summary>
public enum ProvideMode
{
    Auto = 0,
    On = 1,
    Off = 2,
}

public enum GateState
{
    Off,
    Problem,
    PausedUserActive,
    AcceptingJob,
    ReadyIdle,
    /// <summary>The relay is unreachable and the worker waits before it polls again.</summary>
    Backoff,
}

public enum PauseReason
{
    None,
    Disabled,
    ModelUnavailable,
    ExternalLoad,
    IdleUnavailable,
    UserActive,
}

public sealed record GateDecision(bool AcceptNewJobs, GateState State, bool FinishAcceptedWork, PauseReason Reason);
