using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using BRIRARO.Connector.Application.Accounts;
using BRIRARO.Connector.Application.Runtime;
using BRIRARO.Connector.Application.Setup;
using BRIRARO.Connector.Platform;
using LLMProxy2.Abstractions;
using LLMProxy2.Models;

namespace Tests.Application;

[Collection("Serial")]
public class WorkerTests
{
    /// <summary>
    /// A single object serves as both hardware info and idle probe; IdleSeconds returns whatever
    /// Idle currently holds.
    /// </summary>
    private sealed class Machine : IHardwareInfo, IIdleProbe
    {
        /// <summary>
        /// Seconds since the last user input; null makes the gate report that idle time cannot be
        /// read.
        /// </summary>
        public double? Idle = 3600;
        public HostTelemetry Sample() => new() { Name = "test" };
        public double? IdleSeconds() => Idle;
    }

    /// <summary>A signed-in node with a set-up model and the module stand-in, as after the wizard.</summary>
    private static async Task<(ConnectorSession Session, ConnectorWorkerHost Worker, PortableRuntimeService Runtime, Machine Machine)> NodeAsync(FleetHost fleet, TempDir dir, HttpClient http)
    {
        var issued = await (await http.PostAsync(new Uri(fleet.Base, "account/enroll-code"), null)).Content.ReadFromJsonAsync<Dictionary<string, string>>();
        var session = await new ConnectorApiClient(http, new Uri(fleet.Base, "api/"), new Uri(fleet.Base, "account/")).RedeemAsync(issued!["code"], CancellationToken.None);
        var model = dir.Combine("models", "tiny.gguf");
        Directory.CreateDirectory(dir.Combine("models"));
        File.WriteAllBytes(model, "GGUF-test"u8.ToArray());
        new SetupService(http, dir.Path).SavePreferences(new SetupPreferences("tiny", dir.Combine("models"), model));
        FleetHost.InstallModule(dir.Path);
        var machine = new Machine();
        var runtime = new PortableRuntimeService(http, dir.Path, () => []);
        return (session, new ConnectorWorkerHost(machine, machine, dir.Path, null, () => true, runtime), runtime, machine);
    }

    private static Task<HttpResponseMessage> AskAsync(HttpClient http, ConnectorSession session, string text, bool stream = false)
    {
        // Goes straight to the relay address stored with the account and sends the account's key
        // as a bearer token, the way an outside client would.
        var request = new HttpRequestMessage(HttpMethod.Post, session.Account.Address.BaseUrl + "/chat/completions")
        {
            Content = JsonContent.Create(new { model = "auto:chat", stream, messages = new[] { new { role = "user", content = text } } }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Account.Address.Key);
        return http.SendAsync(request);
    }

    /// <summary>The relay turns clients away until a node has checked in, so a test asks only after the first poll.</summary>
    private static async Task CheckedInAsync(ConnectorWorkerHost worker)
    {
        // Polls every 50 ms for at most 200 rounds, about 10 seconds, then returns without
        // failing; a later assertion catches a node that never checked in.
        for (var i = 0; i < 200 && worker.LastPollOkUtc == DateTime.MinValue; i++) await Task.Delay(50);
    }

    [Fact]
    public async Task RelayJobIsServedByTheModule()
    {
        await using var fleet = new FleetHost();
        using var dir = new TempDir();
        using var http = new HttpClient();
        var (session, worker, runtime, _) = await NodeAsync(fleet, dir, http);
        var activity = new TokenActivityMonitor(http, dir.Path);
        // RunContinuationsAsynchronously keeps the test's continuation from running inline on the
        // thread that raises JobCompleted.
        var completed = new TaskCompletionSource<TranscriptRecord>(TaskCreationOptions.RunContinuationsAsynchronously);
        worker.JobCompleted += record => completed.TrySetResult(record);
        try
        {
            await worker.StartAsync(session, CancellationToken.None, ProvideMode.On);
            await CheckedInAsync(worker);
            await activity.SampleAsync(CancellationToken.None);
            var answer = await (await AskAsync(http, session, "hallo liebe Flotte")).Content.ReadFromJsonAsync<JsonObject>();
            Assert.Equal("hallo liebe Flotte", answer!["choices"]![0]!["message"]!["content"]!.GetValue<string>());

            var record = await completed.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal((200, 3L, 3L), (record.StatusCode, record.InputTokens, record.OutputTokens));
            // Without prompt logging no content is kept.
            Assert.Null(record.RequestBody);
            Assert.Equal(dir.Combine("runtime", session.NodeId, "transcripts"), worker.TranscriptDirectory);
            await activity.SampleAsync(CancellationToken.None);
            activity.RecordJobCompleted();
            Assert.Equal((3L, 1), (activity.TodayTokens, activity.TodayJobs));
            Assert.True(activity.History.Last() > 0);
            activity.Flush();
            // A new monitor over the same directory reads back the count that Flush wrote.
            Assert.Equal(3L, new TokenActivityMonitor(http, dir.Path).TodayTokens);
            Assert.True(worker.LastPollOkUtc > DateTime.UtcNow.AddMinutes(-1));

            var stats = await new ConnectorApiClient(http, new Uri(fleet.Base, "api/"), new Uri(fleet.Base, "account/")).StatsAsync(session, CancellationToken.None);
            // The relay's total counts input plus output tokens: 3 + 3 = 6.
            Assert.Equal(6, stats.TotalTokens);
        }
        finally
        {
            worker.Dispose();
            await runtime.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task GateDrainAndBackoff()
    {
        // Not scoped with await using, because the test disposes the fleet midway to take the
        // relay away.
        var fleet = new FleetHost();
        using var dir = new TempDir();
        using var http = new HttpClient();
        var (session, worker, runtime, machine) = await NodeAsync(fleet, dir, http);
        try
        {
            await worker.StartAsync(session, CancellationToken.None, ProvideMode.Auto);
            worker.SetIdleMinutes(10);
            // With a 10-minute threshold, 30 idle seconds in Auto mode mean the user is active;
            // further down, 601 seconds passes the 600-second mark.
            machine.Idle = 30;
            worker.Tick();
            Assert.Equal((false, GateState.PausedUserActive, PauseReason.UserActive), (worker.Decision.AcceptNewJobs, worker.Decision.State, worker.Decision.Reason));
            machine.Idle = null;
            worker.Tick();
            Assert.Equal(PauseReason.IdleUnavailable, worker.Decision.Reason);
            machine.Idle = 601;
            worker.Tick();
            Assert.True(worker.Decision.AcceptNewJobs);
            // Off stops new jobs whatever the idle time; On accepts them even with zero idle
            // seconds.
            worker.SetMode(ProvideMode.Off);
            worker.Tick();
            Assert.Equal((false, GateState.Off), (worker.Decision.AcceptNewJobs, worker.Decision.State));
            worker.SetMode(ProvideMode.On);
            machine.Idle = 0;
            worker.Tick();
            Assert.True(worker.Decision.AcceptNewJobs);

            // A long streamed answer is running when the drain starts: it still reaches the client.
            var words = string.Join(" ", Enumerable.Range(1, 60).Select(i => "w" + i));
            await CheckedInAsync(worker);
            var asking = AskAsync(http, session, words, stream: true);
            while (worker.ActiveJobs == 0 && !asking.IsCompleted) await Task.Delay(20);
            await worker.StopAndDrainAsync(CancellationToken.None);
            Assert.False(worker.Started);
            // The last word chunk carries " w60" with a leading space, so finding it shows the
            // whole stream arrived.
            Assert.Contains(" w60\"", await (await asking).Content.ReadAsStringAsync());

            var preferences = new WorkerPreferenceStore(dir.Path);
            // No preference exists for a session until Save is called.
            Assert.Null(preferences.ForSession(session));
            preferences.Save(session, ProvideMode.Off);
            Assert.Equal(ProvideMode.Off, preferences.ForSession(session)!.Mode);

            await worker.StartAsync(session, CancellationToken.None, ProvideMode.On);
            // With the relay gone, the worker is polled for up to 10 seconds until it reports
            // Backoff.
            await fleet.DisposeAsync();
            for (var i = 0; i < 100 && worker.Decision.State != GateState.Backoff; i++) await Task.Delay(100);
            Assert.Equal(GateState.Backoff, worker.Decision.State);
            Assert.StartsWith("Das Relay ist nicht erreichbar", worker.ProblemDescription);
        }
        finally
        {
            worker.Dispose();
            await runtime.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public void TelemetryReadsThisMachine()
    {
        var telemetry = new ConnectorTelemetryService();
        var sample = telemetry.Sample();
        Assert.True(sample.CpuAvailable && sample.MemoryAvailable);
        Assert.InRange(sample.CpuPercent, 0, 100);
        Assert.True(sample.RamTotalMb > 0 && sample.RamUsedMb <= sample.RamTotalMb);
        Assert.NotNull(sample.Gpus);
    }
}
