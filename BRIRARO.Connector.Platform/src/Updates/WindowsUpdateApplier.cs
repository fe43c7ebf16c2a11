/*
 * Prepares an in-place Windows update and hands it to a PowerShell script that finishes after this
 * process exits. ApplyAndRestartAsync stages the package beside the installation under a fresh id,
 * copies the local uninstaller files into the stage, and writes the embedded script and a JSON
 * manifest into the data folder's "updates" directory. It then starts the script hidden. If
 * anything fails after staging, the stage folder is deleted and the error rethrown.
 */
namespace BRIRARO.Connector.Platform.Updates;

using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json;
using LLMProxy2.Abstractions;

// Lifecycle only. Installation is done by the PowerShell helper;
// replacement becomes possible only after this process exits.
public sealed class WindowsUpdateApplier : IUpdateApplier
{
    /// <summary>
    /// Connector data root; the script, manifest, log and ready file live in its "updates"
    /// subfolder.
    /// </summary>
    private readonly string _dataDir;
    public WindowsUpdateApplier(string dataDir) => _dataDir = dataDir;

    public async Task ApplyAndRestartAsync(string verifiedPackagePath, string installDir, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        string install = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDir));
        // The metadata file marks a published installation, and only such an installation can be
        // updated.
        if (!File.Exists(Path.Combine(install, "briraro-package.json")))
            throw new InvalidOperationException("Automatische Updates sind nur in einer veröffentlichten Installation möglich.");
        string parent = Directory.GetParent(install)?.FullName ?? throw new InvalidOperationException("Installationsordner ungültig.");
        // One id names the stage, backup, script, manifest and ready file, so leftovers from other
        // runs cannot clash.
        string id = Guid.NewGuid().ToString("N");
        string stage = Path.Combine(parent, ".A78Connector-stage-" + id);
        await UpdatePackageStager.StageAsync(verifiedPackagePath, stage, ct);
        string updates = Path.Combine(_dataDir, "updates");
        Directory.CreateDirectory(updates);
        string helper = Path.Combine(updates, "apply-update-" + id + ".ps1");
        string manifest = Path.Combine(updates, "apply-update-" + id + ".json");
        try
        {
            // Packages may not carry "unins" files, so the existing uninstaller is copied into the
            // stage to keep it in the new installation.
            foreach (string uninstaller in new[] { "unins000.exe", "unins000.dat", "unins000.msg" })
            {
                string source = Path.Combine(install, uninstaller);
                if (File.Exists(source)) File.Copy(source, Path.Combine(stage, uninstaller));
            }
            using (var source = typeof(WindowsUpdateApplier).Assembly.GetManifestResourceStream("BRIRARO.Connector.Platform.Updates.apply-update.ps1") ?? throw new FileNotFoundException("Der Update-Helfer fehlt."))
            using (var output = File.Create(helper)) await source.CopyToAsync(output, ct);
            // The manifest gives the script this process id to wait for, plus the directories and
            // the ready and log paths.
            await File.WriteAllTextAsync(manifest,
                JsonSerializer.Serialize(new
                {
                    processId = Environment.ProcessId,
                    installDirectory = install,
                    stageDirectory = stage,
                    backupDirectory = Path.Combine(parent, ".A78Connector-backup-" + id),
                    readyPath = Path.Combine(updates, "ready-" + id + ".txt"),
                    logPath = Path.Combine(updates, "apply-update.log")
                }), ct);
            var start = new ProcessStartInfo("powershell.exe")
            { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = updates };
            // ArgumentList passes each value as a separate argument, so paths with spaces need no
            // manual quoting.
            foreach (string arg in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", helper, "-ManifestPath", manifest })
                start.ArgumentList.Add(arg);
            // The script is not awaited, and disposing the Process object releases only the handle
            // while the script keeps running.
            using var helperProcess = Process.Start(start) ?? throw new IOException("Der Update-Helfer konnte nicht gestartet werden.");
        }
        catch { Directory.Delete(stage, true); throw; }
    }
}
