using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Tests;

/// <summary>A temporary folder that is removed with the test.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("briraro-test-").FullName;
    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

/// <summary>The fleet stand-in on a free loopback port, and the paths of the other stand-ins.</summary>
public sealed class FleetHost : IAsyncDisposable
{
    private readonly Microsoft.AspNetCore.Builder.WebApplication _app = Fleet.FleetStandIn.Create("http://127.0.0.1:0");
    public Uri Base { get; }

    public FleetHost()
    {
        _app.StartAsync().GetAwaiter().GetResult();
        Base = new Uri(_app.Urls.First() + "/");
    }

    public static string Repo { get; } = FindRepo();
    private static string FindRepo()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(System.IO.Path.Combine(dir, "BRIRARO.slnx"))) dir = System.IO.Path.GetDirectoryName(dir)!;
        return dir;
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    /// <summary>Places the llama-server stand-in where the runtime finds an installed module.</summary>
    public static void InstallModule(string dataDir)
    {
        var dir = System.IO.Path.Combine(dataDir, "modules", "llama-b12359");
        Directory.CreateDirectory(dir);
        var script = System.IO.Path.Combine(dir, "llama-server");
        File.WriteAllText(script, $"#!/bin/sh\nexec dotnet \"{System.IO.Path.Combine(AppContext.BaseDirectory, "LlamaServer.dll")}\" \"$@\"\n");
        File.SetUnixFileMode(script, (UnixFileMode)0b111_101_101);
    }
}

/// <summary>A stand-in program on a free loopback port of its own, stopped with the test.</summary>
public class StandInProcess : IDisposable
{
    private readonly System.Diagnostics.Process _process;
    public string BaseUrl { get; }

    protected StandInProcess(string dll, string readyPath, Func<int, IEnumerable<string>> args, Dictionary<string, string>? env = null)
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        var start = new System.Diagnostics.ProcessStartInfo("dotnet", [System.IO.Path.Combine(AppContext.BaseDirectory, dll), .. args(port)]);
        foreach (var (key, value) in env ?? []) start.Environment[key] = value.Replace("{url}", BaseUrl);
        _process = System.Diagnostics.Process.Start(start)!;
        using var http = new HttpClient();
        for (var i = 0; i < 100; i++)
        {
            try { if (http.GetAsync(BaseUrl + readyPath).Result.IsSuccessStatusCode) return; }
            catch (AggregateException) { }
            Thread.Sleep(100);
        }
        throw new TimeoutException(dll + " startet nicht.");
    }

    public void Dispose() { _process.Kill(); _process.WaitForExit(); _process.Dispose(); }
}

/// <summary>The llama-server stand-in as an OpenAI-style upstream.</summary>
public sealed class UpstreamHost(string dir) : StandInProcess("LlamaServer.dll", "/health",
    port => ["-m", Model(dir), "--port", port.ToString()])
{
    private static string Model(string dir)
    {
        var model = System.IO.Path.Combine(dir, "upstream.gguf");
        File.WriteAllBytes(model, "GGUF"u8.ToArray());
        return model;
    }
}

/// <summary>The LM Studio stand-in with the given models; the `lms` stand-in reaches it through LMSTUDIO_URL.</summary>
public sealed class LmStudioHost(string models) : StandInProcess("LmStudio.dll", "/api/v0/models", _ => [],
    new() { ["LMSTUDIO_URL"] = "{url}", ["LMSTUDIO_MODELS"] = models });

/// <summary>
/// Serves fixed bodies by URL in memory, with byte ranges and a strong ETag, so the download code
/// runs its resume path without a server.
/// </summary>
public sealed class FileServer : HttpMessageHandler
{
    public Dictionary<string, byte[]> Files { get; } = new();
    public List<HttpRequestMessage> Requests { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add(request);
        if (!Files.TryGetValue(request.RequestUri!.AbsoluteUri, out var body)) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        var response = new HttpResponseMessage(HttpStatusCode.OK);
        response.Headers.ETag = new System.Net.Http.Headers.EntityTagHeaderValue("\"" + Convert.ToHexString(SHA256.HashData(body))[..16] + "\"");
        if (request.Headers.Range?.Ranges.FirstOrDefault()?.From is long from)
        {
            response.StatusCode = HttpStatusCode.PartialContent;
            response.Content = new ByteArrayContent(body[(int)from..]);
            response.Content.Headers.ContentRange = new(from, body.Length - 1, body.Length);
        }
        else response.Content = new ByteArrayContent(body);
        return Task.FromResult(response);
    }

    public static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}

public static class Packages
{
    /// <summary>The files a self-contained linux-x64 publish must hold, with an x86-64 ELF header on the executable.</summary>
    public static Dictionary<string, byte[]> PortableFiles(string version, string? updateMode = "portable")
    {
        var elf = new byte[64];
        new byte[] { 0x7F, (byte)'E', (byte)'L', (byte)'F', 2, 1 }.CopyTo(elf, 0);
        elf[18] = 0x3E;
        var files = new Dictionary<string, byte[]>
        {
            ["briraro-package.json"] = Encoding.UTF8.GetBytes($"{{\"product\":\"briraro-connector\",\"platform\":\"linux-x64\",\"version\":\"{version}\",\"updateMode\":\"{updateMode}\"}}"),
            ["BRIRARO.Connector"] = elf,
        };
        foreach (var name in new[] { "BRIRARO.Connector.dll", "BRIRARO.Connector.deps.json", "BRIRARO.Connector.runtimeconfig.json", "System.Private.CoreLib.dll", "libhostfxr.so", "libhostpolicy.so", "libcoreclr.so" })
            files[name] = [1];
        return files;
    }

    public static void WriteFolder(string dir, Dictionary<string, byte[]> files)
    {
        Directory.CreateDirectory(dir);
        foreach (var (name, data) in files) File.WriteAllBytes(System.IO.Path.Combine(dir, name), data);
    }

    /// <summary>A ZIP of the files with Unix modes (0755 for the executable) and its .sha256 sidecar.</summary>
    public static string WriteZip(string path, Dictionary<string, byte[]> files)
    {
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (var (name, data) in files)
            {
                var entry = zip.CreateEntry(name);
                entry.ExternalAttributes = (name == "BRIRARO.Connector" ? 0x81ED : 0x81A4) << 16;
                using var stream = entry.Open();
                stream.Write(data);
            }
        File.WriteAllText(path + ".sha256", FileServer.Sha256(File.ReadAllBytes(path)));
        return path;
    }
}

/// <summary>The InvokeAI stand-in with one main model of the given base.</summary>
public sealed class InvokeAiHost(string model) : StandInProcess("InvokeAI.dll", "/api/v2/models/", _ => [],
    new() { ["INVOKEAI_URL"] = "{url}", ["INVOKEAI_MODEL"] = model });
