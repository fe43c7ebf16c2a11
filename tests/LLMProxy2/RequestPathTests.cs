/*
 * Unit tests and small integration tests for the request path between client and backend. They
 * cover model mapping and answer cleanup in RequestRewriter, keyword masking and the upstream
 * keyword scan, metrics and rate limiting, the health endpoint, transcripts, customer storage with
 * quotas and the priority queue, settings recovery with pushed fleet state, and helper formatters.
 * Most tests drive one class directly; the scan and the health endpoint use real local HTTP
 * listeners. The concurrency checks run writers and readers side by side and assert that no update
 * or item is lost.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using LLMProxy2.Dispatch;
using LLMProxy2.Models;
using LLMProxy2.Services;

namespace Tests.LLMProxy2;

public class RequestPathTests
{
    [Fact]
    public void RewriterMapsModelsAndCleansAnswers()
    {
        // Model names are trimmed before lookup, and names without a mapping pass through
        // unchanged.
        var rewriter = new RequestRewriter(new ModelMappings { Mappings = { ["gpt-4o"] = "qwen" } });
        Assert.Equal("qwen", rewriter.MapModelToTarget(" gpt-4o "));
        Assert.Equal("claude", rewriter.MapModelToTarget("claude"));
        Assert.Equal("{\"model\":\"qwen\"}", rewriter.RewriteRequestBody("{\"model\":\"gpt-4o\"}"));
        Assert.Equal("{\"a\":1}", rewriter.StripProxyProperties("{\"a\":1,\"session_id\":\"s\",\"_meta\":{}}"));

        // Four choices test answer cleanup: a think block is removed together with the space after
        // it, null content with tool calls stays null, array content stays an array, and empty
        // content is filled from reasoning_content.
        var answer = JsonNode.Parse(rewriter.RewriteResponseBody("{\"choices\":[{\"message\":{\"content\":\"<think>hm</think> Ja.\"}},"
            + "{\"message\":{\"content\":null,\"tool_calls\":[{\"id\":\"t1\"}]}},{\"message\":{\"content\":[{\"type\":\"text\",\"text\":\"x\"}]}},"
            + "{\"message\":{\"content\":\"\",\"reasoning_content\":\"Grund\"},\"finish_reason\":\"stop\"}]}", "/v1/chat/completions"))!;
        Assert.Equal("Ja.", answer["choices"]![0]!["message"]!["content"]!.GetValue<string>());
        // Tool calls and multi-part content stay as the model sent them.
        Assert.Null(answer["choices"]![1]!["message"]!["content"]);
        Assert.IsType<JsonArray>(answer["choices"]![2]!["message"]!["content"]);
        Assert.Equal("Grund", answer["choices"]![3]!["message"]!["content"]!.GetValue<string>());
        // "/api/v1/chat" is normalised to the standard chat completions path.
        Assert.Equal("/v1/chat/completions", RequestRewriter.NormalizeOpenAiPath("/api/v1/chat"));
    }

    [Fact]
    public async Task AnonymisationMasksRestoresAndAsksTheUpstream()
    {
        using var dir = new TempDir();
        var db = new DatabaseManager(dir.Path);
        db.SaveKeywordMappings("c1", [new KeywordMapping { CustomerId = "c1", OriginalPattern = "Acme", Replacement = "Widget" },
            new KeywordMapping { CustomerId = "c1", OriginalPattern = "Muster AG", Replacement = "Firma X" }]);
        // An upstream whose answer lists terms the way a model does: fenced, one entry without an original.
        await using var upstream = WebApplication.Create();
        // Port 0 lets the server pick a free port. After StartAsync, Urls holds the real address,
        // which becomes the scan endpoint.
        upstream.Urls.Add("http://127.0.0.1:0");
        string? asked = null;
        upstream.MapPost("/v1/chat/completions", async (HttpRequest request) =>
        {
            // Captures the Authorization header and the body, so the test can check what the scan
            // sent.
            asked = request.Headers.Authorization + " " + await new StreamReader(request.Body).ReadToEndAsync();
            return Results.Json(new { choices = new[] { new { message = new { content = "```json\n[{\"original\":\"Mia\",\"replacement\":\"Lea\",\"category\":\"name\"},{\"original\":\"\"}]\n```" } } } });
        });
        await upstream.StartAsync();
        var anonymizer = new AnonymizationService(db, upstream.Urls.First() + "/");
        // Only message content is masked: the model field keeps its value, and a longer word that
        // merely starts with the pattern is left alone.
        var body = anonymizer.AnonymizeJsonBody("{\"model\":\"Acme\",\"messages\":[{\"role\":\"user\",\"content\":\"Acme und Acmes\"}]}", "c1");
        Assert.Equal("{\"model\":\"Acme\",\"messages\":[{\"role\":\"user\",\"content\":\"Widget und Acmes\"}]}", body);
        // Deanonymize maps replacements back, including the two-word one.
        Assert.Equal("Acme sagt hallo", anonymizer.Deanonymize("Widget sagt hallo", "c1"));
        Assert.Equal("Muster AG zahlt", anonymizer.Deanonymize("Firma X zahlt", "c1"));

        // The scan sends the sample with the key and turns the listed terms into the customer's mappings.
        var found = (await anonymizer.ScanAndSuggestKeywords("Mia arbeitet bei Acme.", "c1", "key")).Single();
        // The entry with an empty original is dropped, leaving one mapping, and the code fence
        // around the JSON does not stop parsing.
        Assert.Equal(("c1", "Mia", "Lea", "name"), (found.CustomerId, found.OriginalPattern, found.Replacement, found.Category));
        Assert.StartsWith("Bearer key ", asked);
        Assert.Contains("Mia arbeitet bei Acme.", asked);
    }

    [Fact]
    public void MetricsCountAndBucketTokens()
    {
        var metrics = new MetricsService();
        var now = DateTime.UtcNow;
        // The start of the current hour, which is the expected bucket start.
        var hour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
        // Tokens are recorded as (prompt, completion), then the cached count, then the timestamp;
        // the second entry lies one hour earlier.
        metrics.RecordTokens((100, 20), 5, now);
        metrics.RecordTokens((1, 1), 0, now.AddHours(-1));
        // A single one-hour bucket ending now holds only the current hour's 100, 20 and 5, because
        // the older entry falls outside it. Asking for three buckets gives three entries.
        var single = metrics.GetTokenTimeline(TimeSpan.FromHours(1), 1, now).Single();
        Assert.Equal((hour, 100L, 20L, 5L), (single.BucketStartUtc, single.PromptTokens, single.CompletionTokens, single.CachedTokens));
        Assert.Equal(3, metrics.GetTokenTimeline(TimeSpan.FromHours(1), 3, now).Count);
        metrics.BeginRequest();
        metrics.RecordRequest("/v1/chat/completions", true);
        metrics.RecordSuccess(200);
        // A separate limiter allows one call for a customer with the same id, yet the fresh
        // limiter below still allows its first call. So the allowance belongs to each limiter, and
        // only the refused call counts as rate limited.
        new RateLimiter(metrics).IsAllowed(new CustomerAccount { Id = "c", RateLimitRpm = 1 });
        var limiter = new RateLimiter(metrics);
        var customer = new CustomerAccount { Id = "c", RateLimitRpm = 1 };
        Assert.True(limiter.IsAllowed(customer));
        Assert.False(limiter.IsAllowed(customer));
        var snapshot = metrics.GetSnapshot(1, 2);
        // RecordSuccess(200) makes the average latency 200 ms, and BeginRequest with no matching
        // end leaves one request in flight.
        Assert.Equal((1, 1, 1, 1, 200), (snapshot.TotalRequests, snapshot.StreamingRequests, metrics.CurrentInFlightRequests, snapshot.RateLimitedRequests, snapshot.AvgLatencyMs));
        // 1,000,000 prompt and 500,000 completion tokens must cost 0.28 USD, compared to six
        // decimals.
        Assert.Equal(0.28, CostModel.EstimateUsd(1_000_000, 500_000), 6);
    }

    [Fact]
    public async Task HealthEndpointServesTheSnapshot()
    {
        using var dir = new TempDir();
        var metrics = new MetricsService();
        metrics.RecordRequest("/v1/models", false);
        var health = new HealthEndpointService(metrics, new ConnectionTracker(), new DatabaseManager(dir.Path), new LoggingService(false, dir.Path));
        health.Start();
        try
        {
            using var http = new HttpClient();
            var snapshot = await http.GetFromJsonAsync<MetricsSnapshot>("http://127.0.0.1:8090/health");
            Assert.Equal(1, snapshot!.TotalRequests);
            Assert.Equal(System.Net.HttpStatusCode.NotFound, (await http.GetAsync("http://127.0.0.1:8090/other")).StatusCode);
        }
        finally { health.Stop(); }
    }

    [Fact]
    public async Task TranscriptsKeepContentOnlyWhenAsked()
    {
        using var dir = new TempDir();
        var transcripts = new TranscriptService(dir.Path);
        var saved = new TaskCompletionSource<TranscriptRecord>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Saving finishes in the background, and the event delivers the finished record.
        transcripts.OnTranscriptSaved += r => saved.TrySetResult(r);
        transcripts.SaveTranscript("kunde/1", "r1", "POST", "/v1/chat/completions", "{\"model\":\"m\",\"messages\":[{\"role\":\"user\",\"content\":\"frage\"}]}",
            "{\"choices\":[{\"message\":{\"content\":\"antwort\"}}]}", 200, 120, 10, 5, 0.001);
        var record = await saved.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Model and previews come from the request's model, its user message and the answer
        // content.
        Assert.Equal(("m", "frage", "antwort"), (record.Model, record.RequestPreview, record.ResponsePreview));
        Assert.True(File.Exists(record.FullPath));
        // The caller "kunde/1" becomes the folder kunde_1, two levels above the transcript file.
        Assert.Equal("kunde_1", Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(record.FullPath))));
        // The one-hour token bucket is read back with the saved 10 prompt and 5 completion tokens.
        var bucket = transcripts.LoadRecentTokenBuckets(TimeSpan.FromHours(1)).Single();
        Assert.Equal((10L, 5L), (bucket.PromptTokens, bucket.CompletionTokens));

        // With PersistContent off, a record keeps its figures but has no body and an empty
        // preview.
        transcripts.PersistContent = false;
        var figuresOnly = transcripts.CreateRecord("c", "r2", "POST", "/p", "{\"content\":\"geheim\"}", "x", 200, 1, 1, 1, 0);
        Assert.Null(figuresOnly.RequestBody);
        Assert.Equal("", figuresOnly.RequestPreview);
    }

    [Fact]
    public void CustomersKeywordsAndQuotasPersist()
    {
        using var dir = new TempDir();
        var db = new DatabaseManager(dir.Path);
        // Customers are listed by ascending Priority, so c2 with 1 comes before c1 with 2. The
        // endpoint "/Team/" is found by "team", so slashes and case are ignored.
        Assert.True(db.SaveCustomer(new CustomerAccount { Id = "c1", Name = "B", ApiKey = "k1", EndpointPath = "/Team/", Priority = 2, DailyRequestQuota = 2 }));
        db.SaveCustomer(new CustomerAccount { Id = "c2", Name = "A", ApiKey = "k2", Priority = 1 });
        Assert.Equal(["c2", "c1"], db.GetAllCustomers().Select(c => c.Id));
        Assert.Equal("c1", db.GetCustomerByEndpoint("team")!.Id);
        Assert.True(db.ApiKeyExists("k2"));
        Assert.Empty(db.GetKeywordMappings("c1"));

        // The day's usage survives a reload, so the quota trips.
        db.UpdateQuotaUsage("c1", 2, 500);
        var reloaded = new DatabaseManager(dir.Path).GetCustomer("c1")!;
        Assert.Equal((2, 500L), (reloaded.DailyRequestsUsed, reloaded.DailyTokensUsed));
        // Two requests used against a daily quota of 2 already count as over, and QuotaManager
        // names the limit in its reason.
        Assert.True(db.IsOverQuota(reloaded));
        Assert.False(new QuotaManager().CheckQuota(reloaded, out var reason));
        Assert.Equal("Daily request quota exceeded (2)", reason);
        Assert.True(db.DeleteCustomer("c2"));
        // Usage updates that run at once all count, and a key stays found while its account is rewritten.
        Parallel.For(0, 40, _ => db.UpdateQuotaUsage("c1", 1, 10));
        // Forty parallel updates on top of the 2 already used must give exactly 42.
        Assert.Equal(42, db.GetCustomer("c1")!.DailyRequestsUsed);
        var saving = Task.Run(() => { for (var i = 0; i < 200; i++) db.SaveCustomer(reloaded); });
        while (!saving.IsCompleted) Assert.True(db.ApiKeyExists("k1"));

        // Lower priority numbers leave first: high (1) before low (5).
        var queue = new PrioritizationService();
        queue.Enqueue("low", 5, _ => { });
        queue.Enqueue("high", 1, _ => { });
        Assert.Equal("high", queue.DequeueNext()!.CustomerId);
        Assert.Equal(1, queue.GetPendingCount("low"));
        // No item is lost when its queue empties while it is added.
        var taken = 0;
        // The producer spins between adds so the consumer often empties the queue while items are
        // still arriving. The final drain collects the rest, and all 20,000 must be counted.
        var producer = Task.Run(() => { for (var i = 0; i < 20_000; i++) { queue.Enqueue("burst", 1, _ => { }); Thread.SpinWait(200); } });
        while (!producer.IsCompleted) if (queue.DequeueNext() is { CustomerId: "burst" }) taken++;
        while (queue.DequeueNext() is { } left) if (left.CustomerId == "burst") taken++;
        Assert.Equal(20_000, taken);
    }

    [Fact]
    public void SettingsRecoverAndPushedStateApplies()
    {
        using var dir = new TempDir();
        var path = dir.Combine("appsettings.json");
        // Unparseable settings are moved aside as .corrupt.json, and the second argument supplies
        // the defaults, such as port 4321.
        File.WriteAllText(path, "{kaputt");
        using var config = new ConfigurationService(path, "{\"LocalProxy\":{\"Port\":4321},\"JumpServer\":{\"DefaultTenantBaseUrl\":\"https://tenant.example/apps\"}}");
        Assert.True(File.Exists(path + ".corrupt.json"));
        Assert.Equal(4321, config.GetLocalProxyPort());
        // The watchdog disk rule is required by default.
        Assert.True(config.GetWatchdogSettings().Disk.Required);
        // The tenant base URL reaches the endpoint resolver.
        Assert.Equal("https://tenant.example/apps/team-a/jumpserver.ashx", JumpServerEndpointResolver.GetJumpServerUrl(new CustomerAccount { EndpointPath = "team-a" }));
        // A slug written with slashes stays a slug, though Linux reads it as an absolute file URI.
        var slashed = new CustomerAccount { EndpointPath = "/baeckerei/" };
        // Leading and trailing slashes are stripped, giving base + "/baeckerei/jumpserver.ashx"
        // and the bare slug for display.
        Assert.Equal(("https://tenant.example/apps/baeckerei/jumpserver.ashx", "baeckerei"), (JumpServerEndpointResolver.GetJumpServerUrl(slashed), JumpServerEndpointResolver.GetEndpointDisplay(slashed)));

        // The model map the fleet pushes is what the rewriter gets.
        config.ModelMap.Update(JsonNode.Parse("{\"etag\":\"e1\",\"map\":{\"GPT-4o\":\"qwen\"}}"));
        // The pushed key "GPT-4o" matches "gpt-4o", so the lookup ignores case.
        Assert.Equal("qwen", new RequestRewriter(config.LoadModelMappings()).MapModelToTarget("gpt-4o"));

        var overrides = new ConfigOverrideStore();
        // Override keys match customer ids regardless of case. ApplyAll returns the ids it changed
        // and sets Enabled to false and the limit to 5.
        overrides.Update(JsonNode.Parse("{\"customers\":{\"C1\":{\"enabled\":false,\"rateLimitRpm\":5}}}"));
        var customer = new CustomerAccount { Id = "c1" };
        Assert.Equal(["c1"], ConfigOverrideMerge.ApplyAll([customer], overrides.Current()));
        Assert.Equal((false, 5), (customer.Enabled, customer.RateLimitRpm));

        var categories = new CategoryRegistryStore();
        // Category names are trimmed and lower-cased, empty model entries drop out, and a category
        // left with no model is not kept.
        categories.Update(JsonNode.Parse("{\"etag\":\"c\",\"categories\":{\" Code \":[\"qwen\",\"\"],\"leer\":[]}}"));
        Assert.Equal("qwen", categories.Current()!.Categories["code"].Single().Model);
        Assert.False(categories.Current()!.Categories.ContainsKey("leer"));

        // Capacity 2 keeps only the newest two entries. The snapshot lists newest first and cuts
        // each preview to 5 characters plus an ellipsis, so "lange Vorschau 3" becomes "lange…".
        var recent = new RecentRequestsBuffer(2);
        foreach (var n in new[] { "1", "2", "3" }) recent.Add(new RecentRequest { Ts = n, Preview = "lange Vorschau " + n });
        Assert.Equal([("3", "lange…"), ("2", "lange…")], recent.Snapshot(5, 5).Select(r => (r.Ts, r.Preview)));

        var tracker = new ConnectionTracker();
        tracker.RegisterConnection("c1", "Kunde", "/team", 1);
        // Two completions of 100 and 300 ms average 200, and the 3 prompt tokens are summed.
        // Activity for an unregistered id adds no connection.
        tracker.MarkActivity("c1", true, 100, promptTokens: 3);
        tracker.MarkActivity("c1", true, 300);
        tracker.MarkActivity("unbekannt", false, 1);
        var connection = tracker.GetActiveConnections().Single();
        Assert.Equal((2, 200.0, 3L), (connection.CompletedRequests, connection.AvgLatencyMs, connection.TotalPromptTokens));
    }

    [Fact]
    public void HelpersClassifyAndNormalise()
    {
        // A timeout is recognised from the inner exception and an unreachable backend from the
        // message text; anything else is backend_error.
        Assert.Equal("backend_timeout", BackendErrorFormatter.Classify(new HttpRequestException("x", new TimeoutException())));
        Assert.Equal("backend_unreachable", BackendErrorFormatter.Classify(new Exception("Connection refused")));
        Assert.Equal("backend_error", BackendErrorFormatter.Classify(new Exception("kaputt")));
        // The preview is taken from the last user message.
        Assert.Equal("frage zwei", OpenAiMessageInspector.ExtractLatestUserPreview("{\"messages\":[{\"role\":\"user\",\"content\":\"eins\"},{\"role\":\"user\",\"content\":\"frage zwei\"}]}"));
        // Surrounding spaces and upper case are dropped, and the bare id gains the "qwen/" prefix.
        Assert.Equal("qwen/qwen3.6-35b-a3b", LmStudioModelIdNormalizer.Normalize(" QWEN3.6-35B-A3B "));
        // URLs inside free text shrink to their host.
        Assert.Equal("siehe example.org und x", CallerFormat.ToHostOnly("siehe https://example.org/a?b=1 und x"));
        var a = new CustomerAccount { Id = "a", EndpointPath = "team", ApiKey = "k1" };
        // An account with the same endpoint but a different key is reported as the conflict
        // partner; with the same key the result is null.
        Assert.Same(a, CustomerValidation.TokenConflictPartner(new CustomerAccount { Id = "b", EndpointPath = "team", ApiKey = "k2" }, [a]));
        Assert.Null(CustomerValidation.TokenConflictPartner(new CustomerAccount { Id = "b", EndpointPath = "team", ApiKey = "k1" }, [a]));
        // The version must begin with two numbers separated by a dot.
        Assert.Matches(@"^\d+\.\d+", HostIdentity.Version);
    }
}
