/*
 * Replaces a portable installation using a separate helper that runs from a copy of the current
 * installation's payload. PrepareAsync checks the installation, stages the verified package and
 * copies the payload into a new helper directory. It then writes the plan to a JSON manifest
 * beside that copy. ApplyAndRestartAsync starts the copied executable with the manifest path and
 * waits for an acknowledgement file under the data directory's updates folder, keyed by plan id.
 * If anything fails, it stops the helper and removes the prepared directories. RunHelperAsync runs
 * inside the helper, checks the plan again, writes that acknowledgement and passes the swap to
 * PortableUpdateTransaction.RunAsync.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRIRARO.Connector;
using LLMProxy2.Abstractions;

namespace BRIRARO.Connector.Platform.Updates;

/// <summary>Starts the detached portable-update helper.</summary>
public sealed class PortableUpdateApplier : IUpdateApplier
{
    /// <summary>
    /// Root for the updates folder and acknowledgement files; the plan is also validated against
    /// it.
    /// </summary>
    private readonly string dataDirectory;

    public PortableUpdateApplier(string dataDirectory)
        => this.dataDirectory = dataDirectory;

    /// <summary>
    /// Returns once the helper has confirmed it is running; the helper then carries on by itself.
    /// If PrepareAsync throws, nothing has started, and PrepareAsync has already removed what it
    /// created.
    /// </summary>
    public async Task ApplyAndRestartAsync(
        string verifiedPackagePath,
        string installDir,
        CancellationToken ct)
    {
        var prepared = await PrepareAsync(verifiedPackagePath, installDir, CurrentRuntime(), ct);
        var acknowledgement = HelperAcknowledgement(dataDirectory, prepared.Plan.Id);
        Process? helper = null;
        try
        {
            // Removes any leftover file so that, during the poll below, only this helper's write
            // can make the acknowledgement appear.
            File.Delete(acknowledgement);
            var start = new ProcessStartInfo(prepared.HelperExecutable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = prepared.Plan.HelperDirectory
            };
            // ArgumentList passes the manifest path as a single argument, so spaces in the path
            // cannot split it.
            start.ArgumentList.Add(
                $"--apply-portable-update={prepared.ManifestPath}");
            // A null result means no process was started; the catch then sees helper as null,
            // treats it as stopped and removes the prepared directories.
            helper = Process.Start(start)
                ?? throw new IOException("Der portable Update-Helfer konnte nicht gestartet werden.");

            // Cancelling ct passes through unchanged, while the ten-second limit alone is turned
            // into the IOException by the filter below.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            try
            {
                // Polls every 100 ms. For example, an acknowledgement written after 2.3 s ends the
                // loop after about 24 checks.
                while (!File.Exists(acknowledgement) && !helper.HasExited)
                    await Task.Delay(100, timeout.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new IOException("Der portable Update-Helfer hat innerhalb von zehn Sekunden keinen erfolgreichen Start bestätigt.");
            }
            // Success needs both conditions: the file exists and the helper is still running. A
            // helper that exited, even after acknowledging, has ended its run, so this is treated
            // as failure.
            if (!File.Exists(acknowledgement) || helper.HasExited)
                throw new IOException(
                    "Der portable Update-Helfer hat seine getrennte Ausführung nicht bestätigt. Der laufende Connector bleibt erhalten.");
        }
        catch
        {
            // Cleanup is allowed only if the helper is known to be gone, so a running helper does
            // not lose its stage or helper directory.
            var stopped = helper is null || helper.HasExited;
            if (!stopped && helper is not null)
            {
                try
                {
                    // Kills the whole process tree and waits up to 5 s. If the kill or the wait
                    // throws, stopped stays false and the directories are left in place.
                    helper.Kill(entireProcessTree: true);
                    await helper.WaitForExitAsync(CancellationToken.None)
                        .WaitAsync(TimeSpan.FromSeconds(5));
                    stopped = true;
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or TimeoutException)
                {
                }
            }
            if (stopped)
                CleanupPrepared(prepared);
            // A bare rethrow keeps the original exception and its stack trace.
            throw;
        }
        finally
        {
            // Dispose releases only the handle. On success the helper keeps running on its own.
            helper?.Dispose();
        }
    }

    /// <summary>Verifies the complete replacement archive version against its current
    /// manifest, stages it, and prepares the detached helper. The running body remains until
    /// the helper completes the atomic replacement.</summary>
    public async Task<PreparedPortableUpdate> PrepareAsync(
        string verifiedPackagePath,
        string installDirectory,
        string runtime,
        CancellationToken ct)
    {
        PortableUpdatePackageStager.ValidateRuntime(runtime);
        var install = PortableUpdatePackageStager.NormalizeInstallDirectory(installDirectory, runtime);
        // Checks the current installation and rejects package-manager installs before anything is
        // written to disk.
        var installedBefore = await PortableUpdatePackageStager.ValidateInstalledAsync(install, runtime, ct);
        if (installedBefore.UpdateMode == "package-manager")
            throw new InvalidOperationException(
                "Diese Installation wird über den Linux-Paketmanager aktualisiert. Bitte dort das neue .deb-Paket einspielen.");
        // The process id and start time let the helper recognise this exact process later, even if
        // the id is reused; WaitForOldProcessAsync compares the start times within one second.
        using var current = Process.GetCurrentProcess();
        var initial = new PortableUpdatePlan(
            Guid.NewGuid().ToString("N"),
            runtime,
            current.Id,
            current.StartTime.ToUniversalTime().Ticks,
            install,
            "",
            "",
            "");
        // The stage, backup and helper paths are derived from the initial plan, which already
        // carries the id and install directory.
        var plan = initial with
        {
            StageDirectory = PortableUpdateTransaction.Sibling(initial, "stage"),
            BackupDirectory = PortableUpdateTransaction.Sibling(initial, "backup"),
            HelperDirectory = PortableUpdateTransaction.Sibling(initial, "helper")
        };
        PortableUpdateTransaction.Validate(plan, dataDirectory, helperExecutionDirectory: null);
        Directory.CreateDirectory(Path.Combine(dataDirectory, "updates"));
        // These flags record which directories this call created, so the catch deletes only those.
        var staged = false;
        var copied = false;
        try
        {
            var candidate = await PortableUpdatePackageStager.StageAsync(
                verifiedPackagePath, plan.StageDirectory, runtime, ct);
            staged = true;
            // Reads the installation again after the slow staging step, and the candidate must be
            // strictly newer. For example, a candidate of 2.1.0 against an installed 2.1.0 is
            // rejected.
            var installedAfter = await PortableUpdatePackageStager.ValidateInstalledAsync(install, runtime, ct);
            if (candidate.Version <= installedAfter.Version)
                throw new InvalidDataException("Das portable Update muss neuer als die installierte Version sein.");
            // Refuses an existing file or directory at this path. Because copied is set only after
            // creation, the catch never deletes something this call did not create.
            if (Directory.Exists(plan.HelperDirectory) || File.Exists(plan.HelperDirectory))
                throw new IOException("Der portable Helferordner existiert bereits.");
            Directory.CreateDirectory(plan.HelperDirectory);
            copied = true;
            // The helper runs from this copy, so it does not depend on the installation it is
            // about to replace.
            await CopyPayloadAsync(
                PortableUpdatePackageStager.PayloadDirectory(install, runtime),
                plan.HelperDirectory,
                ct);
            var manifest = Path.Combine(plan.HelperDirectory, "apply-portable-update.json");
            // Writing to a .tmp file and then moving it means the manifest never appears
            // half-written at its final name.
            await File.WriteAllTextAsync(
                manifest + ".tmp",
                JsonSerializer.Serialize(plan), ct);
            File.Move(manifest + ".tmp", manifest);
            return new PreparedPortableUpdate(
                manifest,
                Path.Combine(plan.HelperDirectory, "BRIRARO.Connector"),
                plan);
        }
        catch
        {
            if (copied)
                Directory.Delete(plan.HelperDirectory, recursive: true);
            if (staged)
                Directory.Delete(plan.StageDirectory, recursive: true);
            throw;
        }
    }

    /// <summary>Entry point of the detached helper. Returns a nonzero integer on handled
    /// failure so its caller can exit the otherwise long-running connector immediately.</summary>
    public static async Task<int> RunHelperAsync(
        string manifestPath,
        CancellationToken ct = default)
    {
        try
        {
            // The manifest must sit in the directory the helper runs from, which ties the plan to
            // that particular helper copy.
            var helperManifest = Path.Combine(AppContext.BaseDirectory, "apply-portable-update.json");
            if (!PortableUpdatePackageStager.PathEquals(manifestPath, helperManifest))
                throw new InvalidDataException("Der portable Update-Auftrag liegt nicht neben dem getrennten Helfer-Payload.");
            var manifestFile = new FileInfo(manifestPath);
            // Bounds the size to 1 to 65,536 bytes before parsing; an empty file or one of 70,000
            // bytes is rejected.
            if (manifestFile.Length is <= 0 or > 64 * 1024)
                throw new InvalidDataException("Ungültige Grösse des portablen Update-Auftrags.");
            // JSON "null" deserializes to null, which is reported as an empty plan.
            var plan = JsonSerializer.Deserialize<PortableUpdatePlan>(
                await File.ReadAllTextAsync(manifestPath, ct))
                ?? throw new InvalidDataException("Der portable Update-Auftrag ist leer.");
            if (plan.Runtime != CurrentRuntime())
                throw new InvalidDataException("Der portable Helfer läuft auf einer anderen Plattform als sein Auftrag.");
            // The data directory comes from ConnectorPaths rather than the manifest. Validate also
            // gets the helper's own base directory.
            var dataDirectory = new ConnectorPaths().DataDir;
            PortableUpdateTransaction.Validate(plan, dataDirectory, AppContext.BaseDirectory);
            var installed = await PortableUpdatePackageStager.ValidateInstalledAsync(
                plan.InstallDirectory, plan.Runtime, ct);
            // The staged tree has to pass the same validation as a complete installation.
            var staged = await PortableUpdatePackageStager.ValidateInstalledAsync(
                plan.StageDirectory, plan.Runtime, ct);
            if (installed.UpdateMode == "package-manager")
                throw new InvalidOperationException("Die installierte Version wird vom Paketmanager verwaltet.");
            if (staged.Version <= installed.Version)
                throw new InvalidDataException("Der portable Helfer hat kein neueres vollständiges Update vorgefunden.");
            Directory.CreateDirectory(Path.Combine(dataDirectory, "updates"));
            // Written only after every check has passed; ApplyAndRestartAsync polls for exactly
            // this path.
            await File.WriteAllTextAsync(HelperAcknowledgement(dataDirectory, plan.Id), "helper-ready", ct);
            var completed = await PortableUpdateTransaction.RunAsync(
                plan,
                dataDirectory,
                new SystemPortableUpdateHost(),
                null,
                ct);
            // Returns 0 when the update was applied and 1 otherwise. Any exception is logged
            // through StartupDiagnostics and also gives 1.
            return completed.Applied ? 0 : 1;
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write(ex);
            return 1;
        }
    }

    /// <summary>
    /// Only Linux on x64 and macOS on Arm64 are accepted. Any other combination, such as Linux on
    /// Arm64, throws.
    /// </summary>
    public static string CurrentRuntime()
    {
        if (OperatingSystem.IsLinux() && RuntimeInformation.OSArchitecture == Architecture.X64)
            return "linux-x64";
        if (OperatingSystem.IsMacOS() && RuntimeInformation.OSArchitecture == Architecture.Arm64)
            return "osx-arm64";
        throw new PlatformNotSupportedException(
            "Portable Updates sind für Linux x64 und macOS Apple Silicon vorgesehen.");
    }

    private static string HelperAcknowledgement(string dataDirectory, string id)
        => Path.Combine(dataDirectory, "updates", $"helper-started-{id}.txt");

    /// <summary>
    /// Deletes on a best-effort basis and ignores IO and access errors, so the exception that
    /// ApplyAndRestartAsync rethrows is not replaced.
    /// </summary>
    private static void CleanupPrepared(PreparedPortableUpdate prepared)
    {
        foreach (var path in new[] { prepared.Plan.StageDirectory, prepared.Plan.HelperDirectory })
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Copies recursively and rejects links. Creating files with CreateNew throws if a target
    /// already exists, and on Unix each file keeps its mode, so executable bits carry over.
    /// </summary>
    private static async Task CopyPayloadAsync(string source, string destination, CancellationToken ct)
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(source))
        {
            ct.ThrowIfCancellationRequested();
            var attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Die laufende portable Installation enthält einen Link und wird nicht automatisch kopiert.");
            var target = Path.Combine(destination, Path.GetFileName(entry));
            if (Directory.Exists(entry))
            {
                Directory.CreateDirectory(target);
                await CopyPayloadAsync(entry, target, ct);
                // The directory keeps its source mode plus user write and execute, so its owner
                // can always enter it and change its contents later.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(target,
                        File.GetUnixFileMode(entry) | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            else
            {
                await using (var input = new FileStream(
                    entry, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.Asynchronous))
                await using (var output = new FileStream(
                    target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous))
                {
                    await input.CopyToAsync(output, ct);
                }
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(target, File.GetUnixFileMode(entry));
            }
        }
    }

    private sealed class SystemPortableUpdateHost : IPortableUpdateHost
    {
        /// <summary>
        /// Returns at once if the process is gone, has exited, or started more than one second away
        /// from the recorded time, which means the id was reused. Otherwise it waits for the
        /// process to exit, and reaching the timeout surfaces as cancellation.
        /// </summary>
        public async Task WaitForOldProcessAsync(
            int processId,
            long processStartUtcTicks,
            TimeSpan timeout,
            CancellationToken ct)
        {
            Process process;
            try
            {
                // GetProcessById throws ArgumentException when no process has this id, which here
                // means the old process has already ended.
                process = Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                return;
            }
            using (process)
            {
                // Start times read from two processes differ by about a millisecond on Linux, so
                // the same process is recognised within one second.
                if (process.HasExited ||
                    Math.Abs(process.StartTime.ToUniversalTime().Ticks - processStartUtcTicks) > TimeSpan.TicksPerSecond)
                    return;
                // Guards against the helper waiting on itself, which could only end in the
                // timeout.
                if (processId == Environment.ProcessId)
                    throw new InvalidDataException("Der portable Helfer darf nicht auf sich selbst warten.");
                using var exit = CancellationTokenSource.CreateLinkedTokenSource(ct);
                exit.CancelAfter(timeout);
                await process.WaitForExitAsync(exit.Token);
            }
        }

        /// <summary>
        /// The working directory is the executable's own folder. The ready path is passed only when
        /// one is given.
        /// </summary>
        public IPortableUpdateProcess Start(string executable, string? readyPath)
        {
            var start = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(executable)!,
                CreateNoWindow = true
            };
            if (readyPath is not null)
                start.ArgumentList.Add($"--update-ready={readyPath}");
            return new SystemPortableUpdateProcess(
                Process.Start(start)
                ?? throw new IOException("Der portable Connector konnte nicht gestartet werden."));
        }
    }

    /// <summary>Wraps the one process returned by Start.</summary>
    private sealed class SystemPortableUpdateProcess :
        IPortableUpdateProcess, IDisposable
    {
        private readonly Process process;

        public SystemPortableUpdateProcess(Process process)
        {
            this.process = process;
        }

        public bool HasExited => process.HasExited;

        /// <summary>
        /// Returns true if the process has already exited. Otherwise it kills the tree and waits up
        /// to 5 s. A cancelled ct is not caught and propagates.
        /// </summary>
        public async Task<bool> StopAsync(CancellationToken ct)
        {
            if (process.HasExited)
                return true;
            try
            {
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync(ct).WaitAsync(TimeSpan.FromSeconds(5), ct);
                return true;
            }
            catch (Exception ex) when (
                ex is InvalidOperationException or Win32Exception or TimeoutException)
            {
                // After a failed kill or wait, reports whether the process happens to have ended
                // anyway.
                return process.HasExited;
            }
        }

        public void Dispose() => process.Dispose();
    }
}

/// <summary>A staged update with the helper copy that will swap it in.</summary>
public sealed record PreparedPortableUpdate(string ManifestPath, string HelperExecutable, PortableUpdatePlan Plan);
