using System.Diagnostics;
using LLMProxy2.Models;

namespace BRIRARO.Connector.Application.Runtime;

/// <summary>
/// Runs the compute module: llama-server from the data folder's modules/ with the chosen model,
/// bound to 127.0.0.1:12349, where the worker, the activity monitor and `--status` reach it.
/// </summary>
public sealed class PortableRuntimeService(HttpClient http, string dataDir, Func<IEnumerable<GpuInfo>> gpus)
{
    public const int Port = 12349;
    public static readonly Uri Endpoint = new($"http://127.0.0.1:{Port}/");

    private readonly SemaphoreSlim _gate = new(1, 1);
    private Process? _process;
    private string? _modelId;
    /// <summary>The installed llama-server once found, so the snapshot read every second does not walk modules/ again.</summary>
    private string? _server;
    private string _detail = "Nicht gestartet.";

    public PortableRuntimeSnapshot Snapshot
    {
        get
        {
            var process = _process;
            var running = process is not null && !process.HasExited;
            return new((_server ??= PortableRuntimeInstaller.FindServer(dataDir)) is not null, running, running ? _modelId : null, _detail, running ? process!.Id : null);
        }
    }

    /// <summary>The GPU the module computes on: the one with the most memory; null without a GPU.</summary>
    public string? DeviceName
    {
        get
        {
            try { return gpus().OrderByDescending(g => g.VramTotalMb).FirstOrDefault()?.Name; }
            catch (Exception) { return null; }
        }
    }

    /// <summary>
    /// Starts the module with the model (installing the module first if needed) and returns once
    /// /health answers. A module that already runs this model is kept.
    /// </summary>
    public async Task StartAsync(string modelFile, string modelId, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_process is { HasExited: false } && _modelId == modelId) return;
            await StopCoreAsync();
            if (!File.Exists(modelFile)) throw new FileNotFoundException("Die Modelldatei fehlt: " + modelFile);
            var server = _server ??= PortableRuntimeInstaller.FindServer(dataDir);
            if (server is null)
            {
                _detail = "Rechenmodul wird installiert …";
                server = _server = await PortableRuntimeInstaller.InstallAsync(http, dataDir, null, ct);
            }
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(server, File.GetUnixFileMode(server) | UnixFileMode.UserExecute);
            var start = new ProcessStartInfo(server) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(server)! };
            foreach (var arg in new[] { "-m", modelFile, "--host", "127.0.0.1", "--port", Port.ToString(), "--metrics", "--slots" })
                start.ArgumentList.Add(arg);
            _modelId = modelId;
            _detail = "Modell wird vorgeladen: " + modelId;
            _process = Process.Start(start) ?? throw new IOException("Das Rechenmodul konnte nicht gestartet werden.");
            // The output is drained so a chatty module never blocks on a full pipe.
            _process.OutputDataReceived += (_, _) => { };
            _process.ErrorDataReceived += (_, _) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            var deadline = DateTime.UtcNow.AddMinutes(10);
            while (true)
            {
                if (_process.HasExited) throw new IOException($"Das Rechenmodul hat sich beim Laden beendet (Code {_process.ExitCode}).");
                if (DateTime.UtcNow > deadline) throw new TimeoutException("Das Modell wurde nicht innert 10 Minuten geladen.");
                try
                {
                    using var health = await http.GetAsync(new Uri(Endpoint, "health"), ct);
                    if (health.IsSuccessStatusCode) break;
                }
                catch (HttpRequestException) { }
                await Task.Delay(250, ct);
            }
            _detail = "Modell bereit: " + modelId;
        }
        catch
        {
            await StopCoreAsync();
            throw;
        }
        finally { _gate.Release(); }
    }

    public async Task StopAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try { await StopCoreAsync(); }
        finally { _gate.Release(); }
    }

    private async Task StopCoreAsync()
    {
        var process = _process;
        _process = null;
        if (process is null) return;
        if (!process.HasExited)
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
        }
        process.Dispose();
        _detail = "Gestoppt.";
    }
}
