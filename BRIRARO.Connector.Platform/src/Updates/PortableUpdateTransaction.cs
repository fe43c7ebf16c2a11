/*
 * Swaps a portable installation directory for a staged replacement once the running connector has
 * exited, then treats the update as successful only if the new executable creates a ready file and
 * is still running. RunAsync validates the plan, waits through the host, checks both trees with
 * PortableUpdatePackageStager, moves install to backup and stage to install, starts the new
 * version and polls for the ready file. On failure it stops the new process, moves the new tree to
 * a "failed" sibling, moves the backup back, and restarts the old version if it had already
 * exited. Validate and Sibling keep every path absolute, free of reparse points and tied to the
 * install's parent and the plan id.
 */
namespace BRIRARO.Connector.Platform.Updates;

using System.Diagnostics;

public static class PortableUpdateTransaction
{
    public static async Task<PortableUpdateResult> RunAsync(
        PortableUpdatePlan plan, string dataDirectory, IPortableUpdateHost host,
        PortableUpdateTiming? timing = null, CancellationToken ct = default)
    {
        timing ??= new PortableUpdateTiming();
        Validate(plan, dataDirectory);
        // A zero poll interval would make the readiness loop spin without pausing, and a zero
        // ready timeout would fail every start at once, so non-positive values are rejected before
        // anything is touched.
        if (timing.ExitTimeout <= TimeSpan.Zero || timing.ReadyTimeout <= TimeSpan.Zero || timing.PollInterval <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(timing));
        string update = Path.Combine(Path.GetFullPath(dataDirectory), "updates");
        Directory.CreateDirectory(update);
        // The ready file carries the plan id, so a file left behind by a different update cannot
        // confirm this one.
        string ready = Path.Combine(update, "ready-" + plan.Id + ".txt"), log = Path.Combine(update, "apply-portable-update.log"), failed = Sibling(plan, "failed");
        // Each flag records a completed step, and the catch block undoes only the steps whose flag
        // is set.
        bool oldExited = false, oldMoved = false, newMoved = false, restarted = false, rollback = false;
        IPortableUpdateProcess? newProcess = null;
        try
        {
            WriteLog(log, "Warte auf das Ende des Connectors. Laufende Aufträge werden nicht abgebrochen.");
            // If waiting throws or times out, oldExited stays false, so the catch block neither
            // moves folders nor restarts anything.
            await host.WaitForOldProcessAsync(plan.ProcessId, plan.ProcessStartUtcTicks, timing.ExitTimeout, ct);
            oldExited = true; ct.ThrowIfCancellationRequested();
            // Validation is repeated after the wait because the backup or failed folder, or a link
            // in a path, may have appeared in the meantime.
            Validate(plan, dataDirectory);
            var installed = await PortableUpdatePackageStager.ValidateInstalledAsync(plan.InstallDirectory, plan.Runtime, ct);
            var replacement = await PortableUpdatePackageStager.ValidateInstalledAsync(plan.StageDirectory, plan.Runtime, ct);
            if (installed.UpdateMode == "package-manager") throw new InvalidOperationException("Paketmanager-Installationen werden nicht durch den portablen Helfer ausgetauscht.");
            // The version must rise strictly, so reinstalling the same version is rejected before
            // any folder is moved.
            if (replacement.Version <= installed.Version) throw new InvalidDataException("Das portable Update ist nicht neuer als die installierte Version.");
            // The stale ready file is removed before the new start so that only a write by the new
            // process counts. The install is moved to the backup before the stage takes its place,
            // and each flag is set right after its move.
            File.Delete(ready); Directory.Move(plan.InstallDirectory, plan.BackupDirectory); oldMoved = true;
            Directory.Move(plan.StageDirectory, plan.InstallDirectory); newMoved = true;
            newProcess = host.Start(Executable(plan.InstallDirectory, plan.Runtime), ready);
            var clock = Stopwatch.StartNew();
            // The loop stops at the first of three events: the ready file appears, the process
            // exits, or ReadyTimeout passes. Cancellation makes Task.Delay throw into the catch
            // block.
            while (!File.Exists(ready) && !newProcess.HasExited && clock.Elapsed < timing.ReadyTimeout)
                await Task.Delay(timing.PollInterval, ct);
            // A process that wrote the ready file and then exited still counts as a failed start.
            if (!File.Exists(ready) || newProcess.HasExited) throw new IOException("Die neue portable Version hat keinen stabilen Start bestätigt.");
            WriteLog(log, "Neue portable Version gestartet und bereit. Die vorherige Version bleibt als Rückfallkopie erhalten.");
            return new PortableUpdateResult(true, false, true, "Portable Version eingesetzt und Start bestätigt.");
        }
        catch (Exception error)
        {
            WriteLog(log, "Portables Update fehlgeschlagen: " + error.Message);
            // The new process is stopped before any folder is moved, and CancellationToken.None
            // keeps a cancelled update from skipping this cleanup.
            if (newProcess is not null && !newProcess.HasExited)
            {
                bool stopped;
                try { stopped = await newProcess.StopAsync(CancellationToken.None); }
                catch (Exception stop) { WriteLog(log, "Neue Version konnte nicht beendet werden: " + stop.Message); stopped = false; }
                // If the new version cannot be stopped, the folders stay as they are and the old
                // version is not restarted, so two connectors never run at once.
                if (!stopped) return new PortableUpdateResult(false, false, false,
                    "Die neue Version lässt sich nicht beenden. Die Rückfallkopie bleibt unter " + plan.BackupDirectory + " erhalten; es wird keine zweite Instanz gestartet.");
            }
            try
            {
                // The new tree is moved to the failed sibling first to free the install path for
                // the backup. If that move throws, the backup is not moved back and rollback stays
                // false.
                if (newMoved) Directory.Move(plan.InstallDirectory, failed);
                if (oldMoved) { Directory.Move(plan.BackupDirectory, plan.InstallDirectory); rollback = true; }
            }
            catch (Exception restore) { WriteLog(log, "Ordnerwiederherstellung fehlgeschlagen: " + restore.Message); }
            if (oldExited)
            {
                // If the backup still exists, the restore did not happen and the old version is
                // started from there. Otherwise the install path holds the old version, either
                // restored or never moved.
                string recovery = Directory.Exists(plan.BackupDirectory) ? plan.BackupDirectory : plan.InstallDirectory;
                try
                {
                    await PortableUpdatePackageStager.ValidateInstalledAsync(recovery, plan.Runtime, CancellationToken.None);
                    // If the old tree was moved, was not rolled back and the backup no longer
                    // exists, the install path cannot be known to hold the old version, so the
                    // restart is refused.
                    if (oldMoved && !rollback && PortableUpdatePackageStager.PathEquals(recovery, plan.InstallDirectory))
                        throw new IOException("Die alte Rückfallkopie ist nicht mehr eindeutig erreichbar.");
                    using IPortableUpdateProcess _ = host.Start(Executable(recovery, plan.Runtime), null);
                    restarted = true; WriteLog(log, "Bisheriger portabler Connector neu gestartet: " + recovery);
                }
                catch (Exception startError) { WriteLog(log, "Neustart der alten Version fehlgeschlagen: " + startError.Message); }
            }
            // The extra note is added only when the old version runs from the backup folder
            // because the folder restore failed.
            return new PortableUpdateResult(false, rollback, restarted, error.Message + (restarted && oldMoved && !rollback ? " Die alte Version läuft aus der erhaltenen Rückfallkopie unter " + plan.BackupDirectory + ". Die Ordnerwiederherstellung ist noch offen." : ""));
        }
        finally { newProcess?.Dispose(); }
    }

    /// <summary>
    /// When helperExecutionDirectory is given, the helper must be running from exactly the plan's
    /// HelperDirectory.
    /// </summary>
    public static void Validate(PortableUpdatePlan plan, string dataDirectory, string? helperExecutionDirectory = null)
    {
        PortableUpdatePackageStager.ValidateRuntime(plan.Runtime);
        if (new[] { plan.InstallDirectory, plan.StageDirectory, plan.BackupDirectory, plan.HelperDirectory, dataDirectory }.Any(p => !Path.IsPathFullyQualified(p)))
            throw new InvalidDataException("Portable Update-Pfade müssen vollständige absolute Verzeichnispfade sein.");
        // The id must be 32 lowercase hexadecimal digits without hyphens, and both the process id
        // and the start ticks must be positive.
        if (!Guid.TryParseExact(plan.Id, "N", out _) || plan.Id != plan.Id.ToLowerInvariant() || plan.ProcessId <= 0 || plan.ProcessStartUtcTicks <= 0)
            throw new InvalidDataException("Ungültige Identität des portablen Update-Vorgangs.");
        // The install directory must already equal its normalized form, so that Sibling and the
        // moves work on the same path.
        string normalized = PortableUpdatePackageStager.NormalizeInstallDirectory(plan.InstallDirectory, plan.Runtime);
        if (!PortableUpdatePackageStager.PathEquals(normalized, plan.InstallDirectory))
            throw new InvalidDataException("Die portable Installation ist nicht normalisiert.");
        // Stage, backup and helper must each equal the sibling computed from the install's parent
        // and the id, and none may pass through a reparse point.
        foreach (var (path, kind) in new[] { (plan.StageDirectory, "stage"), (plan.BackupDirectory, "backup"), (plan.HelperDirectory, "helper") })
        {
            if (!PortableUpdatePackageStager.PathEquals(path, Sibling(plan, kind))) throw new InvalidDataException("Ein portabler Update-Pfad ist kein zulässiger Geschwisterordner.");
            RejectLinks(path);
        }
        RejectLinks(normalized);
        // Directory.Move fails if the target exists, so the backup and failed paths must be free
        // before the update starts.
        if (Directory.Exists(plan.BackupDirectory) || File.Exists(plan.BackupDirectory) || Directory.Exists(Sibling(plan, "failed")) || File.Exists(Sibling(plan, "failed")))
            throw new IOException("Der Rückfall- oder Fehlerordner dieses Updates existiert bereits.");
        string data = Path.GetFullPath(dataDirectory);
        // The trailing separator keeps the prefix test from matching a neighbour: for install
        // C:\App, the data folder C:\App2 does not start with "C:\App\" and is accepted, while
        // C:\App\data is rejected.
        string installRoot = normalized + Path.DirectorySeparatorChar;
        if (PortableUpdatePackageStager.PathEquals(data, normalized) || data.StartsWith(installRoot, PathComparison))
            throw new InvalidDataException("Der Connector-Datenordner darf beim portablen Update nicht innerhalb der Installation liegen.");
        RejectLinks(data); RejectLinks(Path.Combine(data, "updates"));
        if (helperExecutionDirectory is not null && !PortableUpdatePackageStager.PathEquals(plan.HelperDirectory, helperExecutionDirectory))
            throw new InvalidDataException("Der Update-Helfer läuft nicht aus seiner getrennten Payload-Kopie.");
    }

    public static string Sibling(PortableUpdatePlan plan, string kind)
    {
        if (kind is not ("stage" or "backup" or "helper" or "failed")) throw new ArgumentOutOfRangeException(nameof(kind));
        // Trimming the trailing separator makes "C:\Apps\Connector\" yield the parent C:\Apps
        // instead of the install itself. An install at a volume root has no parent and is
        // rejected.
        string? parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(plan.InstallDirectory)));
        if (parent is null) throw new InvalidDataException("Die Installation hat keinen übergeordneten Ordner.");
        // On osx-arm64, the stage, backup and failed folders get an ".app" suffix and the helper
        // folder does not. Example: install /opt/x/Connector with kind "backup" gives
        // /opt/x/.A78Connector-backup-<id>.app.
        string suffix = plan.Runtime == "osx-arm64" && kind != "helper" ? ".app" : "";
        return Path.Combine(parent, ".A78Connector-" + kind + "-" + plan.Id + suffix);
    }
    public static string Executable(string directory, string runtime)
        => Path.Combine(PortableUpdatePackageStager.PayloadDirectory(directory, runtime), "BRIRARO.Connector");
    /// <summary>
    /// Walks from the full path up to the root and rejects any existing component marked as a
    /// reparse point. Components that do not exist are skipped, so paths not created yet can be
    /// checked.
    /// </summary>
    internal static void RejectLinks(string path)
    {
        string cursor = Path.GetFullPath(path);
        while (true)
        {
            if ((File.Exists(cursor) || Directory.Exists(cursor)) && (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Portable Update-Verzeichnisse dürfen keine symbolischen Verknüpfungen enthalten.");
            string? parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(cursor));
            // The walk ends when there is no parent or the parent equals the current path.
            if (string.IsNullOrEmpty(parent) || parent == cursor) break;
            cursor = parent;
        }
    }
    /// <summary>
    /// Windows paths are compared case-insensitively, other systems case-sensitively.
    /// </summary>
    private static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    private static void WriteLog(string path, string message)
    {
        // I/O and access errors while logging are swallowed, so a log that cannot be written never
        // replaces the real update outcome.
        try { File.AppendAllText(path, DateTimeOffset.UtcNow.ToString("o") + " " + message + Environment.NewLine); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
