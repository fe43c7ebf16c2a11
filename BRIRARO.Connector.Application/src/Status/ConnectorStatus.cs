/*
 * Turns a sign-in flag, a gate decision and runtime details into an operator-facing status with an
 * icon key, German title, detail text and suggested next action. Present tests the cases in a
 * fixed priority order, and the first match sets all four texts. Notes about running jobs are then
 * appended to the detail. TrayText joins the title and detail into one tray line.
 */
using LLMProxy2.Models;

namespace BRIRARO.Connector.Application.Status;

public sealed record ConnectorStatusInput(
    bool SignedIn,
    GateDecision Gate,
    int ActiveJobs = 0,
    string? Error = null,
    string? SetupStep = null,
    double? Progress = null,
    DateTimeOffset? ResumeAt = null);

/// <summary>
/// Progress here is either null or a finite value within 0 to 1, because Present filters and clamps
/// it before construction.
/// </summary>
public sealed record ConnectorStatus(
    string IconState,
    string Title,
    string Detail,
    string NextAction = "",
    int ActiveJobs = 0,
    double? Progress = null,
    DateTimeOffset? ResumeAt = null)
{
    public string TrayText => $"BRIRARO Connector · {Title} · {Detail}";
}

/// <summary>Übersetzt Domänen- und Laufzeitzustand in verständliche Bedienersprache.</summary>
public static class ConnectorStatusPresenter
{
    /// <summary>
    /// Example: with SignedIn true, Error null, gate state Problem and ActiveJobs 2, the error
    /// branch wins over the jobs branch. The detail becomes the default model sentence followed by
    /// the note that 2 jobs remain active.
    /// </summary>
    public static ConnectorStatus Present(ConnectorStatusInput input)
    {
        var gate = input.Gate;
        // Negative job counts are treated as zero so counts in the texts never turn negative.
        var jobs = Math.Max(0, input.ActiveJobs);
        string icon, title, detail, action;
        // Being signed out takes precedence over everything, so an Error or SetupStep is not shown
        // until the user signs in.
        if (!input.SignedIn)
        {
            icon = "signedout";
            title = "Nicht angemeldet";
            detail = "Melde dich an, um deinen Rechner und deine KI-Adresse zu verbinden.";
            action = "Mit TB-Konto anmelden";
        }
        else if (!string.IsNullOrWhiteSpace(input.Error) || gate.State == GateState.Problem)
        {
            icon = "error";
            title = "Problem";
            // An Error that is only whitespace does not count as an error text, so a Problem gate
            // shows the generic model sentence instead.
            detail = string.IsNullOrWhiteSpace(input.Error) ? "Das Modell ist noch nicht betriebsbereit." : input.Error;
            action = "Details prüfen";
        }
        else if (!string.IsNullOrWhiteSpace(input.SetupStep))
        {
            icon = "setup";
            title = "Einrichten";
            detail = input.SetupStep;
            action = "Fortschritt ansehen";
        }
        else if (jobs > 0)
        {
            icon = "working";
            title = "Arbeitet gerade";
            // While the gate refuses new jobs, the gate's pause reason is appended so the user
            // sees why no further work arrives.
            detail = gate.AcceptNewJobs ? $"{jobs} Auftrag/Aufträge werden verarbeitet." : $"{jobs} Auftrag/Aufträge laufen fertig. Neue Aufträge sind gesperrt: {Reason(gate.Reason)}";
            action = "Aufträge ansehen";
        }
        else if (gate.State == GateState.PausedUserActive)
        {
            icon = "paused";
            title = "Pausiert";
            detail = Reason(gate.Reason);
            action = "Bereitstellen einstellen";
        }
        else if (gate.State is GateState.ReadyIdle or GateState.AcceptingJob)
        {
            icon = "ready";
            title = "Bereit";
            detail = "Dein Rechner wartet auf einen passenden Auftrag.";
            action = "Hardware ansehen";
        }
        else
        {
            // Any gate state not matched above lands here.
            icon = "off";
            title = "Bereitstellen aus";
            detail = "Deine KI-Adresse und der Hardware-Monitor bleiben verfügbar.";
            action = "Bereitstellen einschalten";
        }
        // The signed-out branch ignores jobs, so the count is appended here to show that running
        // jobs still finish.
        if (!input.SignedIn && jobs > 0) detail += $" {jobs} Auftrag/Aufträge werden vor dem Abmelden noch abgeschlossen.";
        // In the error branch running jobs are otherwise invisible; this sentence states they are
        // not aborted.
        if (input.SignedIn && icon == "error" && jobs > 0) detail += $" {jobs} Auftrag/Aufträge sind noch aktiv. Der Connector bricht sie durch diese Pause nicht ab.";
        // NaN and infinities become null, and finite values are clamped, so 1.7 becomes 1 and -0.2
        // becomes 0.
        return new ConnectorStatus(icon, title, detail, action, jobs,
            input.Progress is { } progress && double.IsFinite(progress) ? Math.Clamp(progress, 0, 1) : null,
            input.ResumeAt);
    }

    /// <summary>
    /// Unlisted reasons fall through to the generic sentence that no new jobs are being accepted.
    /// </summary>
    private static string Reason(PauseReason reason) => reason switch
    {
        PauseReason.UserActive => "Du benutzt deinen Rechner. Auto gibt ihn nach der Ruhezeit wieder frei.",
        PauseReason.IdleUnavailable => "Die Untätigkeit lässt sich auf diesem System nicht messen.",
        PauseReason.ExternalLoad => "Eine andere Anwendung beansprucht die Hardware.",
        PauseReason.ModelUnavailable => "Das Modell ist nicht bereit.",
        PauseReason.Disabled => "Bereitstellen ist ausgeschaltet.",
        _ => "Es werden gerade keine neuen Aufträge angenommen.",
    };
}
