/*
 * Stages and checks a portable self-update for linux-x64 or osx-arm64. StageAsync checks the
 * package against its ".sha256" sidecar and free disk space, then extracts every ZIP entry into a
 * new staging folder. On macOS it strips the single .app bundle prefix. ValidateInstalledAsync
 * then checks the staged tree's manifest, runtime payload, executable format and, on macOS,
 * Info.plist. Unix modes are applied only after all of that passes, and any failure deletes the
 * staging folder. The same validation and path helpers also serve an existing install folder.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using BRIRARO.Connector.Application.Setup;
using BRIRARO.Connector.Application.Updates;

namespace BRIRARO.Connector.Platform.Updates;

/// <summary>Validiert ein eigenes portables ZIP vollständig, bevor sein Payload überhaupt ausgeführt wird.</summary>
public static class PortableUpdatePackageStager
{
    /// <summary>Verifiziert, entpackt und validiert ein portables Paket in einen server-eigenen Zwischenordner.</summary>
    public static async Task<PortablePackageInfo> StageAsync(string package, string stageDirectory, string runtime, CancellationToken ct)
    {
        ValidateRuntime(runtime);
        // The sidecar is the package path plus ".sha256"; surrounding whitespace and newlines are
        // trimmed before the digest is compared.
        var expected = (await File.ReadAllTextAsync(package + ".sha256", ct)).Trim();
        await ConnectorUpdateClient.VerifyAsync(package, expected, ct);
        var stage = Path.GetFullPath(stageDirectory);
        // Refusing an existing folder or file means the catch below only ever deletes a folder
        // this call created itself.
        if (Directory.Exists(stage) || File.Exists(stage)) throw new IOException("Der portable Update-Zwischenordner existiert bereits.");
        Directory.CreateDirectory(stage);
        try
        {
            using var archive = ZipFile.OpenRead(package);
            var unpacked = 0L;
            // Das Zwischenverzeichnis gehört diesem Prozess allein und ist vor dem Entpacken leer.
            foreach (var sizeEntry in archive.Entries) unpacked = checked(unpacked + sizeEntry.Length);
            var free = SetupRequirements.FreeDiskBytes(stage);
            // A null result (free space not measurable) is rejected the same way as too little
            // space.
            if (free is not long available || available < unpacked)
                throw new IOException("Für das entpackte portable Update fehlt freier Speicherplatz oder die freie Grösse ist nicht messbar. Die Installation bleibt erhalten.");
            // For Linux the prefix is empty, so entries map directly under the stage root.
            var prefix = runtime == "osx-arm64" ? FindAppPrefix(archive) : "";
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var modes = new List<(string Path, UnixFileMode Mode, bool Directory)>();
            foreach (var entry in archive.Entries)
            {
                ct.ThrowIfCancellationRequested();
                var name = NormalizeEntry(entry.FullName);
                // The upper 16 bits of ZIP external attributes carry the Unix st_mode. Masking
                // with 0xF000 leaves the file type: 0x4000 is a directory, 0x8000 a regular file,
                // and 0 means no Unix type was recorded.
                var file = (entry.ExternalAttributes >> 16) & 0xF000;
                if (file is not (0 or 0x4000 or 0x8000)) throw new InvalidDataException("Portable Updates dürfen keine Links oder Spezialdateien enthalten.");
                if (prefix.Length > 0)
                {
                    // The top-level START.md and the bundle's own directory entry are skipped.
                    // Every other entry must sit inside the bundle and is re-rooted, so
                    // "X.app/Contents/Info.plist" becomes "Contents/Info.plist".
                    if (name == "START.md" || name.TrimEnd('/') == prefix.TrimEnd('/')) continue;
                    if (!name.StartsWith(prefix, StringComparison.Ordinal)) throw new InvalidDataException("Das Mac-Update enthält Dateien ausserhalb des einen App-Bundles.");
                    name = name[prefix.Length..];
                }
                var target = Within(stage, name);
                // The set compares full target paths case-insensitively, so "a/B" and "A/b"
                // collide even on case-sensitive file systems.
                if (!seen.Add(target)) throw new InvalidDataException("Das portable Update enthält doppelte oder mehrdeutige Dateipfade.");
                var directory = name.EndsWith('/');
                var mode = SafeMode(entry.ExternalAttributes, directory);
                if (directory) { Directory.CreateDirectory(target); modes.Add((target, mode, true)); continue; }
                // Parent folders are created even when the archive has no directory entry for
                // them.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await using (var source = entry.Open())
                await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true))
                {
                    await source.CopyToAsync(output, ct);
                    // The written length must equal the entry's declared length, which also
                    // matches the earlier space estimate.
                    if (output.Length != entry.Length) throw new InvalidDataException("Eine portable Update-Datei ist unvollständig.");
                }
                modes.Add((target, mode, false));
            }
            // The staged tree is validated the same way as an installed folder.
            var info = await ValidateInstalledAsync(stage, runtime, ct);
            if (info.UpdateMode == "package-manager") throw new InvalidDataException("Ein Paketmanager-Paket ist kein portables Selbst-Update.");
            var executable = Within(stage, info.ExecutableRelativePath);
            // If the executable had no entry, SingleOrDefault yields a default tuple with mode 0,
            // which fails this check too.
            if ((modes.SingleOrDefault(m => PathEquals(m.Path, executable)).Mode & UnixFileMode.UserExecute) == 0) throw new InvalidDataException("Der portablen Startdatei fehlt das Unix-Ausführungsrecht.");
            if (!OperatingSystem.IsWindows())
            {
                // Modes are set only after validation, files first and then directories from the
                // longest path down, so each folder's mode is applied after everything beneath it.
                foreach (var mode in modes.Where(m => !m.Directory)) File.SetUnixFileMode(mode.Path, mode.Mode);
                foreach (var mode in modes.Where(m => m.Directory).OrderByDescending(m => m.Path.Length)) File.SetUnixFileMode(mode.Path, mode.Mode);
            }
            return info;
        }
        catch
        {
            // Runs for every failure, including cancellation and validation errors, before the
            // original exception is rethrown.
            Directory.Delete(stage, recursive: true);
            throw;
        }
    }

    /// <summary>Normalisiert den Installationsordner und lehnt App-Unterordner ab.</summary>
    public static string NormalizeInstallDirectory(string directory, string runtime)
    {
        ValidateRuntime(runtime);
        // Trailing separators are removed so the name checks below see the last real path
        // component.
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        // Apples {App}/Contents/MacOS verweist auf das komplette Bundle; ein einzelner Payload darf nicht
        // darunter entstehen.
        if (runtime == "osx-arm64" && string.Equals(Path.GetFileName(path), "MacOS", StringComparison.Ordinal)
            && string.Equals(Path.GetFileName(Path.GetDirectoryName(path)), "Contents", StringComparison.Ordinal))
            path = Directory.GetParent(path)!.Parent!.FullName;
        if (runtime == "osx-arm64" && !path.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Das Mac-Update benötigt die Wurzel eines .app-Bundles.");
        // Paths such as "/" or "C:\" have no parent or equal their own root and are rejected.
        if (Directory.GetParent(path) is null || string.Equals(path, Path.GetPathRoot(path), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Ein Laufwerks- oder Dateisystemwurzelordner ist keine portable Installation.");
        return path;
    }

    /// <summary>Prüft Manifest, Startdatei, Dependency-/Runtimeconfig-Datei und native Architektur.</summary>
    public static async Task<PortablePackageInfo> ValidateInstalledAsync(string directory, string runtime, CancellationToken ct)
    {
        ValidateRuntime(runtime);
        var payload = PayloadDirectory(directory, runtime);
        // The manifest lives in the payload folder, which is Contents/MacOS inside a Mac bundle.
        using var manifest = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(payload, "briraro-package.json"), ct));
        var root = manifest.RootElement;
        // Product, platform and version must all be present. The parsed version is later compared
        // with the bundle's CFBundleVersion.
        if (!root.TryGetProperty("product", out var product) || product.GetString() != "briraro-connector"
            || !root.TryGetProperty("platform", out var platform) || platform.GetString() != runtime
            || !root.TryGetProperty("version", out var version) || !Version.TryParse(version.GetString(), out var parsed))
            throw new InvalidDataException("Das portable Paket gehört nicht zu diesem Produkt und dieser Plattform.");
        // This path is relative to the install root, not to the payload folder.
        var executable = runtime == "linux-x64" ? "BRIRARO.Connector" : "Contents/MacOS/BRIRARO.Connector";
        foreach (var required in new[] { "BRIRARO.Connector", "BRIRARO.Connector.dll", "BRIRARO.Connector.deps.json",
            "BRIRARO.Connector.runtimeconfig.json", "System.Private.CoreLib.dll",
            runtime == "linux-x64" ? "libhostfxr.so" : "libhostfxr.dylib",
            runtime == "linux-x64" ? "libhostpolicy.so" : "libhostpolicy.dylib",
            runtime == "linux-x64" ? "libcoreclr.so" : "libcoreclr.dylib" })
        {
            // Each required host and runtime file must exist and be non-empty.
            if (!File.Exists(Path.Combine(payload, required)) || new FileInfo(Path.Combine(payload, required)).Length == 0)
                throw new InvalidDataException($"Das portable Paket enthält nicht den vollständigen selbstständigen Laufzeit-Payload: {required}");
        }
        await VerifyBinaryAsync(Path.Combine(payload, "BRIRARO.Connector"), runtime, ct);
        if (runtime == "osx-arm64" && !File.Exists(Path.Combine(directory, "Contents", "Info.plist"))) throw new InvalidDataException("Dem Mac-App-Bundle fehlt die Info.plist.");
        if (runtime == "osx-arm64") ValidateMacBundle(Path.Combine(directory, "Contents", "Info.plist"), parsed);
        // updateMode is optional and null when absent; StageAsync rejects the value
        // "package-manager".
        return new PortablePackageInfo(runtime, parsed, executable, root.TryGetProperty("updateMode", out var mode) ? mode.GetString() : null);
    }

    /// <summary>Payload-Ordner. Beim Mac-Bundle ist dies <c>Contents/MacOS</c>, sonst der Installationsordner selbst.</summary>
    public static string PayloadDirectory(string root, string runtime) => runtime == "osx-arm64" ? Path.Combine(root, "Contents", "MacOS") : root;

    /// <summary>Konservative Rechte: Besitzer darf lesen und schreiben, Ordner sind betretbar, keine SetUID/SetGID/Sticky.</summary>
    public static UnixFileMode SafeMode(int attributes, bool directory)
    {
        // Only the nine permission bits (0x1FF) are kept, dropping setuid, setgid and sticky. For
        // example, attributes 0x81ED0000 give 0x1ED, that is 0755.
        var mode = (UnixFileMode)((attributes >> 16) & 0x1FF);
        // Directories always get owner rwx so they stay enterable; files always get owner read and
        // write.
        if (directory) mode |= UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead;
        else mode |= UnixFileMode.UserWrite | UnixFileMode.UserRead;
        return mode;
    }

    /// <summary>
    /// Maps a validated relative path under root and rejects any result outside it. Comparing
    /// against root plus a separator also rejects the root itself and siblings such as "/stage2"
    /// for root "/stage". For example, root "/s" and "a/b" give "/s/a/b".
    /// </summary>
    internal static string Within(string root, string relative)
    {
        var normalized = NormalizeEntry(relative);
        var full = Path.GetFullPath(Path.Combine(root, normalized.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) throw new InvalidDataException("Ein Update-Pfad verlässt seinen vorgesehenen Ordner.");
        return full;
    }

    /// <summary>
    /// Compares full paths after removing trailing separators, case-insensitively only on Windows.
    /// </summary>
    internal static bool PathEquals(string left, string right) => string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    internal static void ValidateRuntime(string runtime)
    {
        // Only these two runtime identifiers have payload, executable and header rules below.
        if (runtime != "linux-x64" && runtime != "osx-arm64") throw new PlatformNotSupportedException("Diese portable Update-Plattform wird nicht unterstützt.");
    }

    /// <summary>
    /// Converts backslashes to "/" and rejects empty, absolute or drive-style paths, NUL, "." and
    /// ".." segments, and segments ending in a space or dot. For example, "dir\file" becomes
    /// "dir/file".
    /// </summary>
    private static string NormalizeEntry(string relative)
    {
        var normalized = relative.Replace('\\', '/');
        if (string.IsNullOrWhiteSpace(normalized) || normalized.StartsWith('/') || normalized.Contains(':') || normalized.Contains('\0')
            || normalized.Split('/').Any(p => p is ".." or "." || p.EndsWith(' ') || p.EndsWith('.')))
            throw new InvalidDataException("Das portable Update enthält einen ungültigen relativen Dateipfad.");
        return normalized;
    }

    private static string FindAppPrefix(ZipArchive archive)
    {
        // Only first path components ending in ".app" are counted; other top-level names are
        // rejected later in the extraction loop.
        var apps = archive.Entries.Select(e => NormalizeEntry(e.FullName).Split('/')[0]).Where(name => name.EndsWith(".app", StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.Ordinal).ToArray();
        if (apps.Length != 1) throw new InvalidDataException("Das Mac-Update muss genau ein .app-Bundle enthalten.");
        return apps[0] + "/";
    }

    private static void ValidateMacBundle(string path, Version version)
    {
        try
        {
            // DTDs are ignored, no resolver fetches external content, and input is capped at one
            // million characters.
            using var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, MaxCharactersInDocument = 1024 * 1024 });
            var declaration = XDocument.Load(reader);
            var dict = declaration.Root?.Element("dict")?.Elements().ToArray() ?? [];
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            // The plist dict alternates key and value elements. Pairs whose value is not a string
            // element are skipped.
            for (var i = 0; i + 1 < dict.Length; i += 2) if (dict[i].Name == "key" && dict[i + 1].Name == "string") values.Add(dict[i].Value, dict[i + 1].Value);
            if (!values.TryGetValue("CFBundleExecutable", out var executable) || executable != "BRIRARO.Connector"
                || !values.TryGetValue("CFBundleIdentifier", out var bundleId) || bundleId != "com.example.briraro-connector"
                || !values.TryGetValue("CFBundleVersion", out var bundleVersion) || !Version.TryParse(bundleVersion, out var parsed) || parsed != version)
                throw new InvalidDataException("Die Mac-Bundle-Metadaten passen nicht zur Startdatei und Paketversion.");
        }
        catch (XmlException ex) { throw new InvalidDataException("Die Mac-Bundle-Metadaten sind ungültig.", ex); }
    }

    private static async Task VerifyBinaryAsync(string path, string runtime, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var header = new byte[32];
        // At least 20 bytes are requested unless the file is shorter, which is enough to reach the
        // ELF machine field.
        var read = await stream.ReadAtLeastAsync(header, 20, throwOnEndOfStream: false, ct);
        // ELF magic with class 2 (64-bit) and data 1 (little-endian), and e_machine 0x3E at offset
        // 18, which is x86-64.
        bool linux = read >= 20 && header.AsSpan(0, 6).SequenceEqual(new byte[] { 0x7F, (byte)'E', (byte)'L', (byte)'F', 2, 1 }) && header[18] == 0x3E && header[19] == 0;
        // 64-bit little-endian Mach-O magic followed by CPU type 12 with the 64-bit flag
        // 0x01000000, which is ARM64.
        bool mac = read >= 8 && header.AsSpan(0, 8).SequenceEqual(new byte[] { 0xCF, 0xFA, 0xED, 0xFE, 12, 0, 0, 0x01 });
        if ((runtime == "linux-x64" && !linux) || (runtime == "osx-arm64" && !mac)) throw new InvalidDataException("Die Startdatei des portablen Updates hat das falsche Binärformat oder die falsche Architektur.");
    }
}

/// <summary>Validierte Ersetzung einer portablen Installation mit Zwischen-, Backup- und Helferordner.</summary>
public sealed record PortableUpdatePlan(string Id, string Runtime, int ProcessId, long ProcessStartUtcTicks, string InstallDirectory, string StageDirectory, string BackupDirectory, string HelperDirectory);

/// <summary>Ergebnis des persistenten Helferprozesses; verhindert, dass eine kaputte App als erfolgreich gilt.</summary>
public sealed record PortableUpdateResult(bool Applied, bool RolledBack, bool Restarted, string Detail);

/// <summary>Zeitvorgaben für das portable Update.</summary>
public sealed class PortableUpdateTiming
{
    /// <summary>Zeit, in der die alte Anwendung sauber beendet sein muss.</summary>
    public TimeSpan ExitTimeout { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>Zeit, nach der die ausgepackte App ihren Selbstnachweis geliefert haben muss.</summary>
    public TimeSpan ReadyTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Abfragerhythmus.</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(200);
}
