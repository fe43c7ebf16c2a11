using LLMProxy2.Models;
using System.IO.Compression;

namespace LLMProxy2.Services;

/// <summary>Downloads, verifies, and installs one manifest model.</summary>
public sealed class ModelProvisioningService
{
    private readonly HttpClient _http;
    private readonly Action<string>? _log;
    private readonly ProvisioningOptions _options;
    private readonly IProgress<ProvisionProgress>? _status;

    public ModelProvisioningService(
        HttpClient http,
        Action<string>? log = null,
        ProvisioningOptions? options = null,
        IProgress<ProvisionProgress>? status = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _log = log;
        _options = options ?? new();
        _status = status;
        // Options are checked once here so later retry and timeout logic can rely on at least one
        // attempt, positive header and idle timeouts, and a non-negative delay between retries.
        if (_options.MaxAttempts < 1 || _options.HeaderTimeout <= TimeSpan.Zero
            || _options.IdleTimeout <= TimeSpan.Zero || _options.RetryDelay < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(options));
    }

    /// <summary>Resolves the models directory: the explicit setting if given,
    /// else the hint (or <c>.lmstudio/models</c>) below the user profile.
    /// Pure for testability.</summary>
    public static string ResolveModelsDir(string? explicitDir, string? hint,
        string? userProfile)
    {
        // An explicit directory wins as given and is neither combined with the profile nor
        // separator-normalized.
        if (!string.IsNullOrWhiteSpace(explicitDir)) return explicitDir!;
        // With no profile the result is relative, e.g. ".lmstudio/models" under the current
        // directory.
        string profile = string.IsNullOrWhiteSpace(userProfile) ? "" : userProfile!;
        string sub = string.IsNullOrWhiteSpace(hint) ? Path.Combine(".lmstudio", "models") : hint!;
        return Path.Combine(profile, sub.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>True when no install is in flight and every expected file exists
    /// and is non-empty.</summary>
    public static bool IsPresent(ManifestModel m, string modelsDir)
    {
        // The installing marker counts as absent even when every file is already there, so a
        // half-finished install is never reported as present.
        if (File.Exists(Path.Combine(modelsDir, ".briraro-" + m.Id + ".installing.json")))
            return false;
        foreach (string p in CheckPaths(m))
        {
            string path = ModelPlacement.Within(modelsDir, p);
            if (!File.Exists(path) || new FileInfo(path).Length == 0) return false;
        }
        // An entry with neither expected files nor a target is never present, even though the loop
        // above had nothing to reject.
        return CheckPaths(m).Count > 0;
    }

    /// <summary>
    /// ExpectFiles takes precedence; Target is the fallback only when the list is null or empty.
    /// </summary>
    private static List<string> CheckPaths(ManifestModel m) =>
        m.ExpectFiles is { Count: > 0 } ? m.ExpectFiles
        : (string.IsNullOrEmpty(m.Target) ? new() : [m.Target]);

    /// <summary>Normalizes a relative path to OS-appropriate separators.</summary>
    private static string Rel(string p) =>
        p.Replace('/', Path.DirectorySeparatorChar)
         .Replace('\\', Path.DirectorySeparatorChar);

    public async Task<ProvisionResult> ProvisionAsync(
        ManifestModel m, string modelsDir, string tempDir,
        IProgress<(long Received, long Total)>? progress, CancellationToken ct)
    {
        try
        {
            // The outer catch rethrows cancellation, so cancelling never turns into a Fail result.
            ct.ThrowIfCancellationRequested();
            _status?.Report(new ProvisionProgress(
                ProvisionPhase.Checking, "Modellbestand wird geprüft.", 0, 0, 0));

            // The id goes into lock, marker and temp file names, so it is limited to ASCII
            // letters, digits, '-', '_' and '.'.
            if (string.IsNullOrWhiteSpace(m.Id)
                || m.Id.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_' && c != '.'))
                return ProvisionResult.Fail(m.Id, "Ungültige Modellkennung im Katalog.");
            if (m.Format != "zip" && m.Format != "gguf")
                return ProvisionResult.Fail(m.Id, "Unbekanntes Modellformat im Katalog.");
            if (CheckPaths(m).Count == 0)
                return ProvisionResult.Fail(m.Id,
                    "Im Modellkatalog fehlen Ziel und erwartete Dateien.");
            // Each path goes through Within before any directory is created; a throw here lands in
            // the generic catch as a Fail carrying the exception message.
            foreach (string p in CheckPaths(m))
                ModelPlacement.Within(modelsDir, p);
            Directory.CreateDirectory(modelsDir);

            // Resolver lock: serializes concurrent installers of the same model.
            using var lockF = new FileStream(
                Path.Combine(modelsDir, ".briraro-" + m.Id + ".lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);

            // Recovery runs only after the exclusive lock is held, so two installers never repair
            // the same model at the same time.
            ModelPlacement.Recover(m, modelsDir);
            // The presence check comes after recovery, so a model that recovery restores is
            // skipped instead of downloaded again.
            if (IsPresent(m, modelsDir)) { _log?.Invoke("provision " + m.Id + ": already present → skip"); return ProvisionResult.Skip(m.Id); }
            Directory.CreateDirectory(modelsDir); Directory.CreateDirectory(tempDir);

            // Format was already limited to "zip" or "gguf" above, so anything not "gguf" is
            // handled as an archive.
            bool isZip = !string.Equals(m.Format, "gguf", StringComparison.OrdinalIgnoreCase);
            string archive = Path.Combine(tempDir, m.Id + (isZip ? ".zip" : ".gguf"));

            _log?.Invoke("provision " + m.Id + ": downloading " + m.Url);
            try
            {
                await new ResumableDownload(_http, _options, _status).FetchAsync(
                    m.Url, archive, m.SizeBytes, m.Sha256, progress, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
            {
                // The partial archive is left in tempDir so the next attempt can resume from it.
                return ProvisionResult.Fail(m.Id, ConnectionFailureMessage(m, ex));
            }

            long downloadedBytes = new FileInfo(archive).Length;
            _status?.Report(new ProvisionProgress(
                ProvisionPhase.Verifying, "Download wird auf Grösse und Prüfsumme geprüft.",
                downloadedBytes, downloadedBytes, 0));

            // Size + sha256 gate: the bytes on disk must match the manifest BEFORE
            // we install/extract. A mismatch means a corrupt or tampered file, so we
            // delete it (so a retry re-downloads clean) and fail — never install bad bytes.
            // Each check is skipped when the manifest value is absent.
            if (m.SizeBytes > 0)
            {
                // Size is compared before hashing so a wrong-length file never costs a full
                // SHA-256 pass.
                long actual = new System.IO.FileInfo(archive).Length;
                if (actual != m.SizeBytes)
                {
                    TryDelete(archive);
                    return ProvisionResult.Fail(m.Id,
                        $"Dateigrösse stimmt nicht: {actual} statt {m.SizeBytes} Bytes. " +
                        "Beschädigter Download wurde entfernt.");
                }
            }
            if (!string.IsNullOrWhiteSpace(m.Sha256))
            {
                string actual;
                await using (var fs = File.OpenRead(archive))
                    actual = Convert.ToHexString(
                        await System.Security.Cryptography.SHA256.HashDataAsync(fs, ct));
                // Hex comparison ignores case, and the manifest value is trimmed, since
                // ToHexString returns uppercase.
                if (!string.Equals(actual, m.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(archive);
                    return ProvisionResult.Fail(m.Id,
                        "sha256-Prüfung fehlgeschlagen. Beschädigter Download wurde entfernt; erneut herunterladen.");
                }
            }
            _log?.Invoke($"provision {m.Id}: verified ({downloadedBytes} bytes)");
            await ModelPlacement.InstallAsync(m, archive, modelsDir, _status, ct);
            // Installation is confirmed through the same presence rule used for skipping, so a
            // quietly incomplete extract fails here.
            if (!IsPresent(m, modelsDir))
                return ProvisionResult.Fail(m.Id,
                    "Nach dem Einsetzen fehlen erwartete Modelldateien. Bitte erneut prüfen.");
            // The archive is removed only after a confirmed install; on any failure path above it
            // stays for another attempt.
            try { File.Delete(archive); } catch { /* best effort */ }
            TryDelete(archive + ".source.json");
            _log?.Invoke("provision " + m.Id + ": installed");
            _status?.Report(new ProvisionProgress(
                ProvisionPhase.Complete, "Modell vollständig eingerichtet.",
                downloadedBytes, downloadedBytes, 0));
            return ProvisionResult.Ok(m.Id);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (IsDiskFull(ex))
        {
            return ProvisionResult.Fail(m.Id,
                DiskSpaceMessage(m, tempDir, ex) + " Modellziel: " + modelsDir + ".");
        }
        catch (Exception ex) { return ProvisionResult.Fail(m.Id, ex.Message); }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { /* best effort */ }
    }

    // ---- pure, unit-tested message logic -------------------------------------

    /// <summary>Transport failures we should retry: HTTP/socket-level errors,
    /// NOT disk-space errors and NOT application-level faults (a checksum or
    /// content mismatch must never be silently retried). IOException in general
    /// covers a connection reset mid-read.</summary>
    internal static bool IsTransientNetwork(Exception ex)
    {
        // Disk-full is an IOException too, so it must be excluded before the generic IOException
        // match.
        if (IsDiskFull(ex)) return false;
        for (Exception? e = ex; e != null; e = e.InnerException)
            if (e is HttpRequestException or IOException or System.Net.Sockets.SocketException)
                return true;
        return false;
    }

    /// <summary>True when an IOException in the chain carries a disk-full code.</summary>
    internal static bool IsDiskFull(Exception ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
            if (e is IOException && ((e.HResult & 0xFFFF) is 112 or 39 ||
                (!OperatingSystem.IsWindows() && (e.HResult & 0xFFFF) == 28)))
                return true;
        return false;
    }

    /// <summary>Human-actionable message for an interrupted transfer. It always
    /// names the model, the source host, the likely cause, the firewall/remote
    /// angle, and that the partial file is kept so a retry resumes rather than
    /// restarting — so an operator reading the log knows it is recoverable.</summary>
    internal static string ConnectionFailureMessage(
        ManifestModel m, Exception ex)
    {
        string host = "";
        // A URL with no explicit port still yields the scheme default, e.g. "host:443" for https.
        try { var u = new Uri(m.Url); host = $"{u.Host}:{u.Port}"; }
        catch { /* unparseable or empty URL — host stays empty below */ }
        string name = string.IsNullOrWhiteSpace(m.DisplayName) ? m.Id : m.DisplayName;
        string portText = Uri.TryCreate(m.Url, UriKind.Absolute, out var u2)
            && !u2.IsDefaultPort ? $" Falls nötig Firewall und ausgehenden Port {u2.Port} prüfen." : " Verbindung und Quelle prüfen.";
        return $"Download von „{name}“ ({host}) nicht abgeschlossen: {ex.Message}."
             + portText
             + " Vorhandene Teildaten bleiben erhalten; der Download wird bei erneutem Versuch fortgesetzt,"
             + " sofern die Quelle unverändert ist.";
    }

    /// <summary>Names the model and the concrete drive/path and why the failure
    /// happened, with one actionable instruction.</summary>
    internal static string DiskSpaceMessage(ManifestModel m, string tempDir, Exception ex)
    {
        string name = string.IsNullOrWhiteSpace(m.DisplayName) ? m.Id : m.DisplayName;
        string drive = "";
        try { drive = Path.GetPathRoot(Path.GetFullPath(tempDir)) ?? ""; }
        catch { /* unparseable tempDir — drive stays empty below */ }
        // Integer division plus one rounds up and adds headroom: 5,000,000,000 bytes gives 4 + 1 =
        // 5 GB.
        long needGb = m.SizeBytes > 0 ? m.SizeBytes / (1024L * 1024 * 1024) + 1 : 0;
        string esti = needGb > 0 ? $"rund {needGb} GB frei" : "mehr freien Speicher";
        return $"Nicht genug Speicherplatz für „{name}“: {ex.Message}. "
             + $"Das Download-Zwischenlager {tempDir} auf {drive} benötigt {esti}. "
             + "Zusätzlich brauchen entpackte Dateien und die Wiederherstellungskopie Platz auf dem Modelllaufwerk. Platz schaffen oder einen grösseren Zielordner wählen.";
    }

    /// <summary>Ordered shared-model-folder candidates, best-guess first:
    /// every <c>&lt;ready fixed drive&gt;\_AI\Models</c>, then the
    /// default-profile <c>.lmstudio\models</c>; each is kept only when it
    /// exists and already contains at least one <c>.gguf</c> (so a junk-named
    /// empty folder elsewhere never wins). Drive probing is wrapped because an
    /// empty optical drive can throw on enumeration. Pure apart from its I/O
    /// reads, so it is unit-testable.</summary>
    public static List<string> DetectModelDirCandidates(string? userProfile)
    {
        var found = new List<string>();
        var roots = new List<string>();
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
                if (drive.IsReady &&
                    drive.DriveType == DriveType.Fixed)
                    roots.Add(Path.Combine(drive.Name, "_AI", "Models"));
        }
        catch { /* drive enumeration failed — profile default still probed below */ }
        string? lmDefault = string.IsNullOrWhiteSpace(userProfile) ? null
            : Path.Combine(userProfile, ".lmstudio", "models");
        if (lmDefault != null) roots.Add(lmDefault);

        foreach (var root in roots)
        {
            try
            {
                if (Directory.Exists(root) &&
                    Directory.EnumerateFiles(root, "*.gguf",
                        SearchOption.AllDirectories).Any()) found.Add(root);
            }
            catch { /* unreadable/missing root — skip it */ }
        }
        // The profile default is always returned, even when it holds no .gguf, so the list is
        // non-empty whenever a profile is known.
        if (lmDefault != null && !found.Any(x => string.Equals(
                x, lmDefault, StringComparison.OrdinalIgnoreCase)))
            found.Add(lmDefault);
        // Distinct ignores case, since drive roots and the profile path can differ only in casing.
        return found.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Facts about a candidate models folder for the detection
    /// report: total <c>.gguf</c> count plus the most common extra nesting
    /// depth (0 = flat: <c>&lt;dir&gt;\&lt;file&gt;.gguf</c>; 2 = the shared
    /// <c>.lmstudio</c> layout: <c>&lt;dir&gt;\publisher\repo\&lt;file&gt;.gguf</c>).
    /// Display-only. Counting is capped so a huge drive root cannot stall the wizard.</summary>
    public static string AnalyzeModelsDir(string modelsDir)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(modelsDir)) return "kein Ordner gewählt";
            if (!Directory.Exists(modelsDir))
                return "Ordner existiert noch nicht (wird angelegt): " + modelsDir;
            var files = Directory.EnumerateFiles(modelsDir, "*.gguf",
                    SearchOption.AllDirectories).Take(500).ToList();
            if (files.Count == 0)
                return "keine bestehenden .gguf — neue werden im Standard-Layout publisher/repo/datei.gguf abgelegt";
            int depth = files
                .Select(f => Path.GetRelativePath(modelsDir, f).Split(Path.DirectorySeparatorChar).Length - 1)
                .GroupBy(d => d).OrderByDescending(g => g.Count()).First().Key;
            var examples = files.Take(3).Select(f =>
                Path.GetRelativePath(modelsDir, f).Replace('\\', '/'));
            return $"{files.Count} bestehende .gguf, übliche Verschachtelung {depth} Ebene(n). Beispiele: {string.Join(" | ", examples)}";
        }
        catch (Exception ex) { return "Analyse fehlgeschlagen: " + ex.Message; }
    }

    public static string Sha256Hex(string path)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(sha.ComputeHash(fs));
    }
}
