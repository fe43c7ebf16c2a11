/*
 * Unpacks a hash-checked Windows update zip into a new staging folder and keeps it only if every
 * entry lands inside that folder and the result is a complete windows-x64 connector package. The
 * expected hash comes from a ".sha256" file beside the package and is checked before the archive
 * is opened. Once the folder exists, any failure deletes it and rethrows.
 */
namespace BRIRARO.Connector.Platform.Updates;

using BRIRARO.Connector.Application.Updates;
using System.IO.Compression;
using System.Text.Json;

public static class UpdatePackageStager
{
    public static async Task StageAsync(string package, string stageDir, CancellationToken ct)
    {
        // The package hash from the sidecar is checked again before
        // anything is unpacked.
        string expected = (await File.ReadAllTextAsync(package + ".sha256", ct)).Trim();
        await ConnectorUpdateClient.VerifyAsync(package, expected, ct);
        // The folder must not exist beforehand, so the delete in the catch block can only remove
        // content this method created.
        if (Directory.Exists(stageDir)) throw new IOException("Der Update-Zwischenordner existiert bereits.");
        Directory.CreateDirectory(stageDir);
        try
        {
            using var zip = ZipFile.OpenRead(package);
            long total = 0;
            // Declared uncompressed sizes are summed in a checked context. An overflow throws and
            // is handled by the cleanup below.
            foreach (var e in zip.Entries) total = checked(total + e.Length);
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(stageDir))!);
            // The shortfall is rounded up to whole MB: 1,500,000 missing bytes give (1,500,000 +
            // 1,048,575) / 1,048,576 = 2 MB. The check is skipped when the drive reports not
            // ready.
            if (drive.IsReady && drive.AvailableFreeSpace < total)
                throw new IOException($"Für das entpackte Update fehlen auf {drive.Name} mindestens {(total - drive.AvailableFreeSpace + 1048575L) / 1048576} MB. Die aktuelle Installation bleibt erhalten.");
            var entries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string root = Path.GetFullPath(stageDir) + Path.DirectorySeparatorChar;
            foreach (var entry in zip.Entries)
            {
                ct.ThrowIfCancellationRequested();
                string normalized = entry.FullName.Replace('\\', '/');
                // Entries starting with "unins" are refused because the local uninstaller files
                // are copied into the stage later, and CreateNew or File.Copy would collide with
                // them.
                if (normalized.StartsWith("unins", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Das Update darf keine lokalen Deinstallationsdateien ersetzen.");
                // Drive colons and ".." segments are rejected before the path is combined, and the
                // resolved path is checked again against the stage root.
                if (normalized.Contains(':') || normalized.Split('/').Any(p => p == ".."))
                    throw new InvalidDataException("Das Update enthält einen ungültigen Dateipfad.");
                string target = Path.GetFullPath(Path.Combine(stageDir, normalized.Replace('/', Path.DirectorySeparatorChar)));
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Das Update enthält einen Pfad ausserhalb seines Ordners.");
                // Duplicates are found on the resolved path without regard to case, so "lib/A.dll"
                // and "LIB/a.dll" are rejected.
                if (!entries.Add(target)) throw new InvalidDataException("Das Update enthält doppelte Dateipfade.");
                // Entries ending in a slash are directories; all others are files.
                if (normalized.EndsWith('/')) Directory.CreateDirectory(target);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    using var source = entry.Open();
                    // CreateNew throws if the file already exists.
                    using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    await source.CopyToAsync(output, ct);
                    // The written length must match the entry's declared uncompressed length.
                    if (output.Length != entry.Length) throw new InvalidDataException("Eine Datei des Updates ist unvollständig.");
                }
            }
            // The package metadata must name the connector product, the windows-x64 platform and a
            // parsable version, and the executable must be present.
            using var document = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(stageDir, "briraro-package.json"), ct));
            if (document.RootElement.GetProperty("product").GetString() != "briraro-connector" ||
                document.RootElement.GetProperty("platform").GetString() != "windows-x64" ||
                !Version.TryParse(document.RootElement.GetProperty("version").GetString(), out _) ||
                !File.Exists(Path.Combine(stageDir, "BRIRARO.Connector.exe")))
                throw new InvalidDataException("Das Paket ist keine vollständige Windows-Version des BRIRARO Connectors.");
        }
        catch
        {
            // The bare catch also covers cancellation, so an interrupted stage is removed as well.
            Directory.Delete(stageDir, true);
            throw;
        }
    }
}
