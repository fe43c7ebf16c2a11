using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using BRIRARO.Connector.Application.Accounts;
using BRIRARO.Connector.Application.Setup;
using LLMProxy2.Abstractions;
using LLMProxy2.Models;
using LLMProxy2.Services;

namespace BRIRARO.Connector.Application.Runtime;

/// <summary>
/// Serves fleet jobs: polls the relay of the session's node, runs each job on the local compute
/// module and posts the answer back. The idle gate decides on every tick whether new jobs are
/// taken; while it says no, the worker still checks in with the relay, so the fleet sees the node.
/// </summary>
public sealed class ConnectorWorkerHost(IHardwareInfo hardware, IIdleProbe idle, string dataDir, string? runtimeRoot,
    Func<bool> startConfirmed, PortableRuntimeService runtime) : IDisposable
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly IdleGate _gate = new();
    private readonly CancellationTokenSource _lifetime = new();
    private CancellationTokenSource? _polling;
    private Task? _loop;
    private TranscriptService? _transcripts;
    private volatile GateDecision _decision = new(false, GateState.Off, false, PauseReason.Disabled);
    private volatile bool _backoff;
    private bool _promptLogging;
    private DateTime? _offSinceUtc;
    private int _activeJobs;

    /// <summary>Raised on the worker's thread after each job.</summary>
    public event Action<TranscriptRecord>? JobCompleted;

    public bool Started { get; private set; }
    public int ActiveJobs => Volatile.Read(ref _activeJobs);
    public GateDecision Decision => _decision;
    public string? ProblemDescription { get; private set; }
    public DateTime LastPollOkUtc { get; private set; } = DateTime.MinValue;
    public ProvideMode Mode { get; private set; } = ProvideMode.Auto;
    public int IdleThresholdSeconds { get; private set; } = OperationSettings.LoadIdleMinutes(dataDir) * 60;

    /// <summary>Where transcripts go (runtime/&lt;node-id&gt;/transcripts); null before the first start.</summary>
    public string? TranscriptDirectory { get; private set; }

    /// <summary>Keeps prompts and answers in the transcripts; off, only the figures are recorded.</summary>
    public bool PromptLogging
    {
        get => _promptLogging;
        set { _promptLogging = value; if (_transcripts is not null) _transcripts.PersistContent = value; }
    }

    /// <summary>Starts the module with the set-up model and begins polling; throws when that is not possible.</summary>
    public async Task StartAsync(ConnectorSession session, CancellationToken ct, ProvideMode mode)
    {
        if (Started) return;
        if (!startConfirmed()) throw new InvalidOperationException("Der Start nach dem Update ist noch nicht bestätigt.");
        var preferences = new SetupService(_http, dataDir).LoadPreferences() ?? throw new InvalidOperationException("Es ist noch kein Modell eingerichtet.");
        await runtime.StartAsync(preferences.ModelFile, preferences.ModelId, ct);
        var nodeDir = Path.Combine(runtimeRoot ?? Path.Combine(dataDir, "runtime"), session.NodeId);
        _transcripts = new TranscriptService(nodeDir, _promptLogging);
        TranscriptDirectory = Path.Combine(nodeDir, "transcripts");
        SetMode(mode);
        _backoff = false;
        ProblemDescription = null;
        Started = true;
        Tick();
        _polling = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _loop = Task.Run(() => PollAsync(session, _polling.Token));
    }

    public void SetMode(ProvideMode mode)
    {
        if (mode == ProvideMode.Off && Mode != ProvideMode.Off) _offSinceUtc = DateTime.UtcNow;
        Mode = mode;
    }

    public void SetIdleMinutes(int minutes) => IdleThresholdSeconds = minutes * 60;

    /// <summary>Evaluates the gate; cheap, called every second.</summary>
    public void Tick()
    {
        if (!Started) return;
        if (_backoff) { _decision = new(false, GateState.Backoff, true, PauseReason.None); return; }
        var jobs = ActiveJobs;
        // A busy GPU without a job of ours means another program computes on it.
        var externallyBusy = jobs == 0 && hardware.Sample().Gpus.Any(g => g.UtilAvailable && g.UtilPercent >= 50);
        _decision = _gate.Evaluate(Mode, idle.IdleSeconds(), IdleThresholdSeconds, jobs, runtime.Snapshot.Running, externallyBusy,
            Mode == ProvideMode.Off && _offSinceUtc is { } since ? DateTime.UtcNow - since : null);
    }

    /// <summary>No new jobs; the running one finishes and is answered; then Started is false.</summary>
    public async Task StopAndDrainAsync(CancellationToken ct)
    {
        if (!Started) return;
        _decision = _decision with { AcceptNewJobs = false };
        _polling?.Cancel();
        if (_loop is not null) await _loop.WaitAsync(ct);
        _loop = null;
        Started = false;
    }

    private async Task PollAsync(ConnectorSession session, CancellationToken ct)
    {
        var relay = new Uri(session.Account.Node.RelayUrl);
        var delay = TimeSpan.FromSeconds(2);
        while (!ct.IsCancellationRequested)
        {
            ProxyJobDto? job;
            try
            {
                var accept = _decision.AcceptNewJobs;
                using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(relay,
                    $"poll?tenant={Uri.EscapeDataString(session.Account.Node.Tenant)}&nodeId={Uri.EscapeDataString(session.NodeId)}&accept={(accept ? "1" : "0")}"));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Account.Node.Secret);
                using var response = await _http.SendAsync(request, ct);
                response.EnsureSuccessStatusCode();
                job = response.StatusCode == System.Net.HttpStatusCode.OK ? await response.Content.ReadFromJsonAsync<ProxyJobDto>(ct) : null;
                LastPollOkUtc = DateTime.UtcNow;
                if (_backoff) { _backoff = false; ProblemDescription = null; Tick(); }
                delay = TimeSpan.FromSeconds(2);
                // The relay long-polls; without a job and without intake the worker only checks in now and then.
                if (job is null && !accept) await Task.Delay(TimeSpan.FromSeconds(5), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
            {
                ProblemDescription = $"Das Relay ist nicht erreichbar ({error.Message}). Neuer Versuch in {delay.TotalSeconds:F0} s.";
                _backoff = true;
                Tick();
                try { await Task.Delay(delay, ct); } catch (OperationCanceledException) { break; }
                delay = TimeSpan.FromSeconds(Math.Min(60, delay.TotalSeconds * 2));
                continue;
            }
            // A job arrives only when the gate allowed intake; it runs to its end even while draining.
            if (job is not null) await RunAsync(session, relay, job);
        }
    }

    private async Task RunAsync(ConnectorSession session, Uri relay, ProxyJobDto job)
    {
        Interlocked.Increment(ref _activeJobs);
        var clock = Stopwatch.StartNew();
        var answer = new ProxyJobResponseDto { clientId = job.clientId, requestId = job.requestId };
        try
        {
            using var request = new HttpRequestMessage(new HttpMethod(job.method), new Uri(PortableRuntimeService.Endpoint, job.path.TrimStart('/')));
            var body = job.bodyEncoding == "base64" ? Encoding.UTF8.GetString(Convert.FromBase64String(job.body)) : job.body;
            request.Content = new StringContent(body, Encoding.UTF8);
            request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(job.headers.GetValueOrDefault("Content-Type", "application/json"));
            using var response = await _http.SendAsync(request, _lifetime.Token);
            answer.statusCode = (int)response.StatusCode;
            answer.body = await response.Content.ReadAsStringAsync(_lifetime.Token);
            if (response.Content.Headers.ContentType is { } type) answer.headers["Content-Type"] = type.ToString();
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException && !_lifetime.IsCancellationRequested)
        {
            answer.statusCode = 502;
            answer.body = new JsonObject { ["error"] = new JsonObject { ["message"] = "Das Rechenmodul antwortet nicht: " + error.Message } }.ToJsonString();
            answer.headers["Content-Type"] = "application/json";
        }
        try
        {
            using var post = new HttpRequestMessage(HttpMethod.Post, new Uri(relay, "result")) { Content = JsonContent.Create(answer) };
            post.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Account.Node.Secret);
            (await _http.SendAsync(post, _lifetime.Token)).Dispose();
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException && !_lifetime.IsCancellationRequested)
        {
            // The relay times the request out on its side; the job still counts as done here.
        }
        var (input, output) = Usage(answer.body);
        var record = _transcripts!.CreateRecord(job.clientId, job.requestId, job.method, job.path, job.body, answer.body, answer.statusCode,
            clock.Elapsed.TotalMilliseconds, input, output, 0, transport: "relay");
        _transcripts.SaveTranscript(record);
        Interlocked.Decrement(ref _activeJobs);
        JobCompleted?.Invoke(record);
    }

    /// <summary>Token figures of a plain answer or of the last streamed chunk that carries usage.</summary>
    private static (long Input, long Output) Usage(string body)
    {
        (long, long) usage = (0, 0);
        foreach (var line in body.Split('\n').Select(l => l.StartsWith("data:") ? l[5..].Trim() : l.Trim()).Where(l => l.StartsWith('{')))
        {
            try
            {
                if (JsonNode.Parse(line)?["usage"] is JsonObject u)
                    usage = (u["prompt_tokens"]?.GetValue<long>() ?? 0, u["completion_tokens"]?.GetValue<long>() ?? 0);
            }
            catch (System.Text.Json.JsonException) { }
        }
        return usage;
    }

    public void Dispose()
    {
        _lifetime.Cancel();
        _http.Dispose();
    }
}
