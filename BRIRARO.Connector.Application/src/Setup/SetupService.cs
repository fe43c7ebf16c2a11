using System.Net.Http.Json;
using System.Text.Json;
using BRIRARO.Connector.Application.Accounts;
using LLMProxy2.Models;
using LLMProxy2.Services;

namespace BRIRARO.Connector.Application.Setup;

/// <summary>What the setup chose: the model, the folder it lives in and the file the module loads (setup.json).</summary>
public sealed record SetupPreferences(string ModelId, string ModelsDirectory, string ModelFile);

public sealed record ModelManifest(List<ManifestModel> Models);

/// <summary>The fleet's model catalogue.</summary>
public sealed record SetupCatalog(ModelManifest Manifest);

/// <summary>The model setup: catalogue, preferences, an existing copy, download and verification.</summary>
public sealed class SetupService(HttpClient http, string dataDir, Uri? catalog = null)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Uri _catalog = catalog ?? new Uri(ConnectorEndpoints.Production.Api, "catalog");

    private string PreferencesPath => Path.Combine(dataDir, "setup.json");

    /// <summary>Null when nothing is set up yet or the file cannot be read.</summary>
    public SetupPreferences? LoadPreferences()
    {
        try
        {
            return File.Exists(PreferencesPath) ? JsonSerializer.Deserialize<SetupPreferences>(File.ReadAllText(PreferencesPath), Json) : null;
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void SavePreferences(SetupPreferences preferences)
    {
        Directory.CreateDirectory(dataDir);
        File.WriteAllText(PreferencesPath + ".tmp", JsonSerializer.Serialize(preferences, Json));
        File.Move(PreferencesPath + ".tmp", PreferencesPath, true);
    }

    public async Task<SetupCatalog> LoadCatalogAsync(CancellationToken ct)
    {
        var manifest = await http.GetFromJsonAsync<ModelManifest>(_catalog, Json, ct);
        return new SetupCatalog(manifest?.Models is { Count: > 0 } ? manifest : throw new InvalidDataException("Der Modellkatalog ist leer."));
    }

    /// <summary>The drives a model can go to: fixed and removable ones of at least 1 GB, without the system's own mounts.</summary>
    public static List<(string Root, string Label, long Free, long Total, StorageMedia Media)> Drives()
    {
        string[] system = ["/proc", "/sys", "/dev", "/run", "/boot", "/snap", "/mnt/sandboxing", "/var/lib"];
        return DriveInfo.GetDrives()
            .Where(d => { try { return d.IsReady && d.DriveType is DriveType.Fixed or DriveType.Removable && d.TotalSize > 1_000_000_000; } catch (IOException) { return false; } })
            .Where(d => !system.Any(s => d.Name.StartsWith(s, StringComparison.Ordinal)))
            .Select(d => (d.RootDirectory.FullName,
                OperatingSystem.IsWindows() ? d.Name.TrimEnd('\\') + " " + d.VolumeLabel : d.Name == "/" ? "System" : d.Name,
                d.AvailableFreeSpace, d.TotalSize, StorageKind.Detect(d.RootDirectory.FullName)))
            .ToList();
    }

    /// <summary>The model file the module loads: the first .gguf of the model.</summary>
    public static string ModelFile(ManifestModel model, string modelsDirectory) => Path.Combine(modelsDirectory,
        (model.ExpectFiles?.FirstOrDefault(f => f.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase)) ?? model.Target ?? "").Replace('\\', '/'));

    public static bool IsInstalled(ManifestModel model, string modelsDirectory)
    {
        try { return ModelProvisioningService.IsPresent(model, modelsDirectory); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException) { return false; }
    }

    /// <summary>A folder elsewhere on this computer that already holds the model (shared model folders).</summary>
    public static string? FindExisting(ManifestModel model) =>
        ModelProvisioningService.DetectModelDirCandidates(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
            .FirstOrDefault(dir => IsInstalled(model, dir));

    /// <summary>Downloads, verifies and places the model; a failure comes back as the result's message.</summary>
    public Task<ProvisionResult> InstallAsync(ManifestModel model, string modelsDirectory, IProgress<ProvisionProgress>? status,
        IProgress<(long Received, long Total)>? progress, CancellationToken ct) =>
        new ModelProvisioningService(http, status: status).ProvisionAsync(model, modelsDirectory, Path.Combine(dataDir, "downloads"), progress, ct);

    /// <summary>Copies an existing model into the chosen folder, so it loads from the faster drive.</summary>
    public static async Task CopyAsync(ManifestModel model, string source, string modelsDirectory, IProgress<(long Received, long Total)>? progress, CancellationToken ct)
    {
        var files = (model.ExpectFiles is { Count: > 0 } ? model.ExpectFiles : [model.Target ?? ""]).Select(f => f.Replace('\\', '/')).ToList();
        var total = files.Sum(f => new FileInfo(Path.Combine(source, f)).Length);
        long done = 0;
        foreach (var file in files)
        {
            var target = Path.Combine(modelsDirectory, file);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using (var input = File.OpenRead(Path.Combine(source, file)))
            await using (var output = File.Create(target + ".partial"))
            {
                var buffer = new byte[1 << 20];
                int read;
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    progress?.Report((done += read, total));
                }
            }
            File.Move(target + ".partial", target, true);
        }
    }
}
