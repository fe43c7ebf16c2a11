/*
 * Integration tests that run node services against local HTTP hosts: FleetHost serves the monitor
 * API, LmStudioHost a model server and InvokeAiHost an image server. The status reporter pushes
 * reports and pulls fleet state, the command service picks up queued commands and posts their
 * results, and the watchdog measures the backend and disk. The stateful chat adapter and the image
 * adapter translate OpenAI-style requests for their hosts. Because these services work in the
 * background, results are read back through Eventually, which polls until an answer appears.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using LLMProxy2.Models;
using LLMProxy2.Services;

namespace Tests.LLMProxy2;

public class OperationsTests
{
    /// <summary>
    /// Calls read every 100 ms until it returns non-null, checking once before the first delay, and
    /// throws TimeoutException once the deadline passes (20 s by default).
    /// </summary>
    private static async Task<T> Eventually<T>(Func<Task<T?>> read, int seconds = 20) where T : class
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(100))
            if (await read() is { } value) return value;
        throw new TimeoutException();
    }

    [Fact]
    public async Task StatusReportsReachTheIngestAndPulledStateApplies()
    {
        await using var fleet = new FleetHost();
        using var dir = new TempDir();
        using var lmStudio = new LmStudioHost("qwen/qwen3.6-35b-a3b");
        using var http = new HttpClient();
        var api = new Uri(fleet.Base, "monitor/api.ashx");
        // Fleet state is pushed before the reporter starts, each part with its own etag. The
        // customer override is keyed "C1" yet must later apply to the local customer "c1".
        await http.PostAsync(api + "?action=push&what=config", new StringContent("{\"etag\":\"e1\",\"customers\":{\"C1\":{\"enabled\":false}}}"));
        await http.PostAsync(api + "?action=push&what=categories", new StringContent("{\"etag\":\"k1\",\"categories\":{\"chat\":[\"qwen\"]}}"));
        await http.PostAsync(api + "?action=push&what=modelmap", new StringContent("{\"etag\":\"m1\",\"map\":{\"gpt-4o\":\"qwen\"}}"));

        var db = new DatabaseManager(dir.Path);
        db.SaveCustomer(new CustomerAccount { Id = "c1", Name = "Kunde", ApiKey = "sk-kunde", BackendUrl = lmStudio.BaseUrl });
        var tracker = new ConnectionTracker();
        tracker.RegisterConnection("c1", "Kunde", "/team", 1);
        var config = new ConfigOverrideStore();
        var categories = new CategoryRegistryStore();
        var modelMap = new ModelMapStore();
        // The lambda supplies the worker count 2 and pauseReasonProvider supplies the pause text;
        // both must show up in the report.
        var reporter = new StatusReporterService(api + "?action=status", 5, "", "node 1", new MetricsService(), tracker, db, new LoggingService(false, dir.Path), () => 2,
            modelMap, configStore: config, categoryStore: categories, pauseReasonProvider: () => "Nutzer aktiv");
        reporter.Start();
        try
        {
            // The report is looked up as node_1, which is the "node 1" name given to the reporter
            // with its space turned into an underscore.
            var report = await Eventually(async () => (await http.GetAsync(api + "?action=report&clientId=node_1")) is { IsSuccessStatusCode: true } r
                ? JsonNode.Parse(await r.Content.ReadAsStringAsync()) : null);
            Assert.Equal((2, "Nutzer aktiv", "Kunde"), (report["workers"]!.GetValue<int>(), report["pauseReason"]!.GetValue<string>(), report["customers"]![0]!["name"]!.GetValue<string>()));
            // Models are listed from the local model host, which knows the model but has not
            // loaded it.
            Assert.Equal("qwen/qwen3.6-35b-a3b", report["models"]![0]!["id"]!.GetValue<string>());
            Assert.Equal("not-loaded", report["models"]![0]!["state"]!.GetValue<string>());
            // The report carries no recent requests and must not contain the customer's API key
            // anywhere.
            Assert.Null(report["recentRequests"]);
            Assert.DoesNotContain("sk-kunde", report.ToJsonString());
            // These three checks show the pulled state reached the local stores: the customer
            // override, the category list and the model map.
            Assert.False(config.Current().Customers["c1"].Enabled);
            Assert.Equal("qwen", categories.Current()!.Categories["chat"].Single().Model);
            Assert.Equal("qwen", modelMap.Resolve("gpt-4o"));
        }
        finally { reporter.Stop(); }
    }

    [Fact]
    public async Task RemoteCommandsRunLmsAndReportBack()
    {
        await using var fleet = new FleetHost();
        using var dir = new TempDir();
        using var lmStudio = new LmStudioHost("qwen/qwen3.6-35b-a3b");
        // The variable is set for the whole process, so child processes started from it, such as
        // the lms program, inherit it.
        Environment.SetEnvironmentVariable("LMSTUDIO_URL", lmStudio.BaseUrl);
        using var http = new HttpClient();
        var api = new Uri(fleet.Base, "monitor/api.ashx");
        var lms = Path.Combine(FleetHost.Repo, "stubs", "lms");
        var cli = new LmStudioCliService();
        // Every queued command goes through this handler. ParseWarmUpArgs splits "model ctx=8192"
        // into model, context and GPU setting, BuildLoadArgs turns them into lms arguments, and
        // the run is cut off after 20 s.
        var commands = new NodeCommandService(api.ToString(), "n1", 2, async (command, args) =>
        {
            var (model, ctx, gpu) = LmStudioCliService.ParseWarmUpArgs(args);
            return await cli.RunAsync(lms, LmStudioCliService.BuildLoadArgs(model, ctx, gpu), TimeSpan.FromSeconds(20));
        }, new LoggingService(false, dir.Path));
        // Both commands are queued before Start, so the first poll finds them; their ids come from
        // the queue response.
        var loaded = (await (await http.PostAsync(api + "?action=queue-command&nodeId=n1&command=lms_load&args=" + Uri.EscapeDataString("qwen/qwen3.6-35b-a3b ctx=8192"), null)).Content.ReadFromJsonAsync<JsonObject>())!["commandId"]!.GetValue<string>();
        var unknown = (await (await http.PostAsync(api + "?action=queue-command&nodeId=n1&command=lms_load&args=nicht-da", null)).Content.ReadFromJsonAsync<JsonObject>())!["commandId"]!.GetValue<string>();
        commands.Start();
        try
        {
            async Task<JsonNode?> Result(string id) => (await http.GetAsync(api + "?action=command-status&commandId=" + id)) is { IsSuccessStatusCode: true } r ? JsonNode.Parse(await r.Content.ReadAsStringAsync()) : null;
            // The known model reports ok with lms output naming the model and 8192 tokens, while
            // the unknown one reports ok false.
            var ok = await Eventually(() => Result(loaded));
            Assert.True(ok["ok"]!.GetValue<bool>());
            Assert.Contains("Model loaded: qwen/qwen3.6-35b-a3b (8192 tokens)", ok["output"]!.GetValue<string>());
            var failed = await Eventually(() => Result(unknown));
            Assert.False(failed["ok"]!.GetValue<bool>());
            // The load really happened: the model host now lists the model as loaded.
            var models = await http.GetFromJsonAsync<JsonObject>(lmStudio.BaseUrl + "/api/v0/models");
            Assert.Equal("loaded", models!["data"]![0]!["state"]!.GetValue<string>());
        }
        finally { commands.Stop(); }
    }

    [Fact]
    public async Task WatchdogMeasuresBackendAndClock()
    {
        await using var fleet = new FleetHost();
        using var dir = new TempDir();
        using var lmStudio = new LmStudioHost("m1");
        var path = dir.Combine("appsettings.json");
        // The models folder lies on /dev/shm (tmpfs), another mount than "/": its free space counts.
        File.WriteAllText(path, "{\"Provisioning\":{\"ModelsDir\":\"/dev/shm/models\"},\"Watchdog\":{\"Enabled\":true,\"Process\":{\"Enabled\":false},\"GpuTemp\":{\"Enabled\":false},\"Disk\":{\"Threshold\":0}}}");
        // Process and GPU temperature rules are off and the disk threshold is 0, so here the
        // backend rule is what holds the worker.
        using var config = new ConfigurationService(path);
        // The two delegates supply the backend URL and the fleet base URL.
        var watchdog = new WatchdogService(config, () => lmStudio.BaseUrl, () => fleet.Base.AbsoluteUri);
        var report = await watchdog.TickAsync(force: true);
        // No model is loaded: the required backend rule holds the worker.
        Assert.False(report.Passthrough);
        Assert.Contains(report.Conditions, c => c.Status == WatchdogStatus.Fail && c.Required);
        Assert.Contains(report.Conditions, c => c.Status == WatchdogStatus.Ok && !c.Required);
        // The disk detail is free bytes divided by 1024³ with one decimal, so 2147483648 bytes
        // would read "2.0 GB frei". The value comes from the /dev/shm mount, not from "/".
        Assert.Equal($"{new DriveInfo("/dev/shm").AvailableFreeSpace / (1024.0 * 1024.0 * 1024.0):0.0} GB frei", report.Conditions.Single(c => c.Key == "disk").Detail);
        // Loading m1 on the host satisfies the backend rule, so a forced tick passes through.
        await new HttpClient().PostAsync(lmStudio.BaseUrl + "/_lms/load?model=m1", null);
        Assert.True((await watchdog.TickAsync(force: true)).Passthrough);
        // Without force, the tick hands back the last report object itself instead of measuring
        // again.
        Assert.Same(watchdog.Latest, await watchdog.TickAsync());
    }

    [Fact]
    public async Task StatefulChatContinuesOnTheBackend()
    {
        using var lmStudio = new LmStudioHost("m1");
        using var http = new HttpClient();
        await http.PostAsync(lmStudio.BaseUrl + "/_lms/load?model=m1", null);
        var adapter = new LmStudioStatefulChatAdapter(new LmStudioSessionStore());
        var customer = new CustomerAccount { Id = "c1", EnableStatefulCache = true, BackendModel = "m1" };
        // One round trip: the adapter rewrites the OpenAI request for the host, the rewritten body
        // is posted to its TargetPath, and the adapter turns the host's reply back into a chat
        // completion with cache headers.
        async Task<LmStudioStatefulResponse> Turn(string body)
        {
            Assert.True(adapter.TryBuildRequest(customer, "/v1/chat/completions", "POST", body, null, out var request, out _));
            var answer = await http.PostAsync(lmStudio.BaseUrl + request!.TargetPath, new StringContent(request.RequestBody));
            answer.EnsureSuccessStatusCode();
            return adapter.BuildChatCompletionResponse(customer.Id, "m1", request, await answer.Content.ReadAsStringAsync());
        }
        // The first turn of session s1 starts a backend session.
        var first = await Turn("{\"session_id\":\"s1\",\"messages\":[{\"role\":\"system\",\"content\":\"kurz\"},{\"role\":\"user\",\"content\":\"eins zwei\"}]}");
        Assert.Equal("started", first.Headers[LmStudioStatefulChatAdapter.CacheStatusHeader]);
        // The second turn resends the earlier user message and the assistant reply and adds
        // "drei". The session is continued, the completion content is "drei", and some tokens are
        // reported as cached.
        var second = await Turn("{\"session_id\":\"s1\",\"messages\":[{\"role\":\"user\",\"content\":\"eins zwei\"},{\"role\":\"assistant\",\"content\":\"x\"},{\"role\":\"user\",\"content\":\"drei\"}]}");
        Assert.Equal("continued", second.Headers[LmStudioStatefulChatAdapter.CacheStatusHeader]);
        Assert.Equal("drei", JsonNode.Parse(second.ResponseBody)!["choices"]![0]!["message"]!["content"]!.GetValue<string>());
        Assert.True(second.CachedTokens > 0);
        // Without session_id the adapter refuses the request and gives session_missing as the
        // reason.
        Assert.False(adapter.TryBuildRequest(customer, "/v1/chat/completions", "POST", "{\"messages\":[{\"role\":\"user\",\"content\":\"x\"}]}", null, out _, out var reason));
        Assert.Equal("session_missing", reason);
    }
}

public class ImageTests
{
    [Fact]
    public async Task InvokeAiRendersTheRequestedSizes()
    {
        using var invoke = new InvokeAiHost("SDXL Test:sdxl");
        using var http = new HttpClient();
        var adapter = new InvokeAiAdapter(http, _ => { });
        // A PNG from the repository's assets serves as both image and mask for the edit request.
        var png = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(FleetHost.Repo, "BRIRARO.Connector", "Assets", "Status", "base", "connector-app-base-64.png")));

        // Size "96x64" with n 2 must yield two images of exactly that size.
        var txt2img = await adapter.GenerateAsync(invoke.BaseUrl, "key", "/v1/images/generations", "{\"prompt\":\"ein Leuchtturm\",\"size\":\"96x64\",\"n\":2}", CancellationToken.None);
        var images = JsonNode.Parse(await txt2img.Content.ReadAsStringAsync())!["data"]!.AsArray();
        Assert.Equal(2, images.Count);
        var bytes = Convert.FromBase64String(images[0]!["b64_json"]!.GetValue<string>());
        // In a PNG, width and height are big-endian 32-bit values at byte offsets 16 and 20, after
        // the 8-byte signature, 4-byte chunk length and 4-byte IHDR type, so this reads 96 and 64.
        Assert.Equal((96, 64), (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20))));

        var inpaint = await adapter.GenerateAsync(invoke.BaseUrl, "key", "/v1/images/edits", $"{{\"prompt\":\"p\",\"size\":\"64x64\",\"image\":\"{png}\",\"mask\":\"{png}\"}}", CancellationToken.None);
        Assert.True(inpaint.IsSuccessStatusCode);
        // An input image the server refuses fails the request instead of drawing without it.
        var refused = await adapter.GenerateAsync(invoke.BaseUrl, "key", "/v1/images/edits", "{\"prompt\":\"p\",\"image\":\"aGFsbG8=\"}", CancellationToken.None);
        Assert.Equal(502, (int)refused.StatusCode);

        // A mask without an image is a client error, answered with 400.
        var invalid = await adapter.GenerateAsync(invoke.BaseUrl, "key", "/v1/images/edits", $"{{\"prompt\":\"p\",\"mask\":\"{png}\"}}", CancellationToken.None);
        Assert.Equal(400, (int)invalid.StatusCode);
        // A second host set up with a different model entry answers 503 to a plain generation
        // request.
        using var flux = new InvokeAiHost("FLUX Dev:flux");
        var missing = await adapter.GenerateAsync(flux.BaseUrl, "key", "/v1/images/generations", "{\"prompt\":\"p\"}", CancellationToken.None);
        Assert.Equal(503, (int)missing.StatusCode);
    }
}
