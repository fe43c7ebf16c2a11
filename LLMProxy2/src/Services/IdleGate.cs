/*
 * Decides whether a local GPU job may be admitted, checking in a fixed order: the Off mode, model
 * readiness, external load, then idle time in Auto mode only. Each result carries the admit flag,
 * a state, a third flag for running work and a pause reason.
 */
using LLMProxy2.Models;

namespace LLMProxy2.Services;

/// <summary>
/// Deterministic local GPU-share admission policy. Platform services supply
/// nullable observations; unknown idle time is never treated as sufficiently idle.
/// </summary>
public sealed class IdleGate
{
    public GateDecision Evaluate(ProvideMode mode, double? idleSeconds, int idleThresholdSeconds,
        int activeJobs, bool modelReady, bool externallyBusy, TimeSpan? disabledFor = null)
    {
        // Negative arguments throw before any other check.
        ArgumentOutOfRangeException.ThrowIfNegative(idleThresholdSeconds);
        ArgumentOutOfRangeException.ThrowIfNegative(activeJobs);

        if (mode == ProvideMode.Off)
        {
            // For example, with no jobs, 10 minutes disabled gives true, 20 minutes gives false,
            // and null gives false.
            bool finishAcceptedWork = activeJobs > 0 || disabledFor.HasValue && disabledFor.Value < TimeSpan.FromMinutes(15);
            return new GateDecision(false, GateState.Off, finishAcceptedWork, PauseReason.Disabled);
        }
        // Here the third flag is true only while jobs are running.
        if (!modelReady)
            return new GateDecision(false, GateState.Problem, activeJobs > 0, PauseReason.ModelUnavailable);
        if (externallyBusy)
            return new GateDecision(false, GateState.PausedUserActive, true, PauseReason.ExternalLoad);
        if (mode == ProvideMode.Auto)
        {
            // Null, NaN, infinite or negative idle time counts as unknown and pauses.
            if (idleSeconds is not double idle || !double.IsFinite(idle) || idle < 0)
                return new GateDecision(false, GateState.PausedUserActive, true, PauseReason.IdleUnavailable);
            // With a threshold of 300, an idle time of 120 pauses and exactly 300 admits.
            if (idle < idleThresholdSeconds)
                return new GateDecision(false, GateState.PausedUserActive, true, PauseReason.UserActive);
        }
        // Modes other than Auto skip the idle check entirely.
        return new GateDecision(true, activeJobs > 0 ? GateState.AcceptingJob : GateState.ReadyIdle, true, PauseReason.None);
    }
}
