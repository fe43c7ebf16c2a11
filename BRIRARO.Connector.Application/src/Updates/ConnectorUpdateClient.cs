/*
 * Checks an HTTPS JSON update feed for a newer version for one platform, then downloads and
 * SHA-256 verifies the described package. CheckAsync validates the feed and yields a
 * ConnectorUpdate or null, which DownloadAsync consumes. DownloadAsync reuses a cached package
 * only if its size and hash still match. Otherwise it hands a ".partial" path to
 * ResumableDownload, verifies that file with VerifyAsync and moves it into place. Both paths write
 * a ".sha256" file holding the expected hash beside the package.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LLMProxy2.Services;

namespace BRIRARO.Connector.Application.Updates;

/// <summary>Prüft einen statischen JSON-Feed und verifiziert Downloads.</summary>
public sealed class ConnectorUpdateClient(HttpClient http)
{
    public async Task<ConnectorUpdate?> CheckAsync(Uri feed, Version current, string platform, CancellationToken ct)
    {
        if (feed.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("Der Update-Feed muss HTTPS verwenden.");
        // The linked source caps the whole check at 20 seconds, including reading the body, while
        // still honouring the caller's token. Reassigning ct makes every later await use this
        // limit.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        ct = timeout.Token;
        using var response = await http.GetAsync(feed, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        var root = document.RootElement;
        if (root.GetProperty("product").GetString() != "briraro-connector") throw new InvalidDataException("Der Update-Feed gehört zu einem anderen Produkt.");
        if (!Version.TryParse(root.GetProperty("version").GetString(), out var version)) throw new InvalidDataException("Die Update-Version ist ungültig.");
        // A version that is not newer returns null; for example, feed 2.1.0 against current 2.1.0.
        if (version <= current) return null;
        if (!root.GetProperty("platforms").TryGetProperty(platform, out var target)) return null;
        var update = target.GetProperty("update");
        // A relative url resolves against the feed address, so the package may be given as a path
        // next to the feed.
        var url = new Uri(feed, update.GetProperty("url").GetString());
        var hash = update.GetProperty("sha256").GetString() ?? "";
        var size = update.GetProperty("sizeBytes").GetInt64();
        var file = update.GetProperty("file").GetString() ?? "";
        // File must be a bare name without separators or a drive colon because it is later
        // combined with cacheDir. The hash must be exactly 64 hex characters.
        if (url.Scheme != Uri.UriSchemeHttps || size <= 0 || hash.Length != 64 || !hash.All(Uri.IsHexDigit) || string.IsNullOrWhiteSpace(file) || Path.GetFileName(file) != file || file.Contains('\\') || file.Contains(':')) throw new InvalidDataException("Das Update-Paket ist unvollständig oder ungültig beschrieben.");
        return new ConnectorUpdate(version, platform, new UpdateAsset(file, url, size, hash));
    }

    public async Task<string> DownloadAsync(ConnectorUpdate update, string cacheDir, IProgress<(long Done, long Total)>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(cacheDir);
        var destination = Path.Combine(cacheDir, update.Package.File);
        var partial = destination + ".partial";
        if (File.Exists(destination))
        {
            try
            {
                // Ein altes Installer-Ziel ist nie resumierbar und darf auch nach
                // einem Neustart nicht als angeblich fertiges Update dienen.
                if (new FileInfo(destination).Length != update.Package.SizeBytes)
                    throw new InvalidDataException("Veraltetes Update-Paket im Zwischenspeicher.");
                // A size or hash mismatch throws InvalidDataException, which deletes the cached
                // package and its .sha256 file and falls through to a fresh download.
                await VerifyAsync(destination, update.Package.Sha256, ct);
                await File.WriteAllTextAsync(destination + ".sha256", update.Package.Sha256, ct);
                return destination;
            }
            catch (InvalidDataException) { File.Delete(destination); File.Delete(destination + ".sha256"); }
        }
        var transfer = new ResumableDownload(http, new ProvisioningOptions());
        await transfer.FetchAsync(update.Package.Url.AbsoluteUri, partial, update.Package.SizeBytes, update.Package.Sha256, progress, ct);
        // If the hash fails, the partial file and its .source.json are removed so the next attempt
        // starts from scratch, and the error is rethrown.
        try { await VerifyAsync(partial, update.Package.Sha256, ct); }
        catch (InvalidDataException) { File.Delete(partial); File.Delete(partial + ".source.json"); throw; }
        // Overwrite is allowed because a stale destination was either deleted above or must be
        // replaced by the verified file.
        File.Move(partial, destination, true);
        File.Delete(partial + ".source.json");
        await File.WriteAllTextAsync(destination + ".sha256", update.Package.Sha256, ct);
        return destination;
    }

    public static async Task VerifyAsync(string path, string expectedHash, CancellationToken ct)
    {
        if (expectedHash.Length != 64 || !expectedHash.All(Uri.IsHexDigit)) throw new InvalidDataException("Ungültige Update-Prüfsumme.");
        await using var file = File.OpenRead(path);
        // Convert.ToHexString returns uppercase, hence the case-insensitive comparison with the
        // expected hash.
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(file, ct));
        if (!actual.Equals(expectedHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Die SHA256-Prüfung des Updates ist fehlgeschlagen. Die Installation bleibt unverändert.");
    }
}
