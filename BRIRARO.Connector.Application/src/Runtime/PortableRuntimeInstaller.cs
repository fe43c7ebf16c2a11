using System.Formats.Tar;
using System.IO.Compression;
using LLMProxy2.Services;

namespace BRIRARO.Connector.Application.Runtime;

/// <summary>
/// Installs the compute module (llama.cpp's llama-server) into the data folder's modules/: the
/// pinned archive is downloaded, checked against its size and SHA-256 and only then unpacked.
/// </summary>
public static class PortableRuntimeInstaller
{
    public static string ModulesDirectory(string dataDir) => Path.Combine(dataDir, "modules");

    /// <summary>The installed llama-server, wherever the archive put it below modules/; null when none is installed.</summary>
    public static string? FindServer(string dataDir)
    {
        var modules = ModulesDirectory(dataDir);
        var name = OperatingSystem.IsWindows() ? "llama-server.exe" : "llama-server";
        try
        {
            return Directory.Exists(modules) ? Directory.EnumerateFiles(modules, name, SearchOption.AllDirectories).FirstOrDefault() : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static async Task<string> InstallAsync(HttpClient http, string dataDir, IProgress<(long Done, long Total)>? progress,
        CancellationToken ct, PortableRuntimePackage? package = null)
    {
        package ??= PortableRuntimePackage.Current;
        var modules = ModulesDirectory(dataDir);
        Directory.CreateDirectory(modules);
        var archive = Path.Combine(modules, package.FileName);
        await new ResumableDownload(http, new ProvisioningOptions()).FetchAsync(package.Download.AbsoluteUri, archive, package.SizeBytes, package.Sha256, progress, ct);
        string actual;
        await using (var file = File.OpenRead(archive))
            actual = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(file, ct));
        if (new FileInfo(archive).Length != package.SizeBytes || !actual.Equals(package.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(archive);
            File.Delete(archive + ".source.json");
            throw new InvalidDataException("Das Rechenmodul stimmt nicht mit der freigegebenen Prüfsumme überein und wird nicht installiert.");
        }
        var target = Path.Combine(modules, "llama-" + PortableRuntimePackage.Version);
        if (Directory.Exists(target)) Directory.Delete(target, true);
        Directory.CreateDirectory(target);
        if (archive.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            using var zip = ZipFile.OpenRead(archive);
            foreach (var entry in zip.Entries.Where(e => !e.FullName.EndsWith('/')))
            {
                var path = Within(target, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                entry.ExtractToFile(path, true);
            }
        }
        else
        {
            await using var gzip = new GZipStream(File.OpenRead(archive), CompressionMode.Decompress);
            using var tar = new TarReader(gzip);
            while (await tar.GetNextEntryAsync(cancellationToken: ct) is { } entry)
            {
                if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile)) continue;
                var path = Within(target, entry.Name);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await entry.ExtractToFileAsync(path, true, ct);
            }
        }
        File.Delete(archive);
        File.Delete(archive + ".source.json");
        return FindServer(dataDir) ?? throw new InvalidDataException("Im Rechenmodul fehlt llama-server.");
    }

    /// <summary>
    /// The full path of a relative path below root. It never throws (the status report calls it
    /// with catalogue values): a path that would leave root stays in root under its file name.
    /// </summary>
    public static string Within(string root, string relative)
    {
        var full = Path.GetFullPath(Path.Combine(root, relative));
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(prefix, StringComparison.Ordinal) ? full : Path.Combine(root, Path.GetFileName(relative));
    }
}
