/*
 * End-to-end tests for LocalProxyService. A client request goes through the proxy's model mapping
 * and keyword anonymisation to UpstreamHost, and the answer comes back with the original words
 * restored, while metrics count successes, failures, masked words and tokens. A second proxy
 * pointed at an unreachable upstream shows how such a failure reaches the caller.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using LLMProxy2.Models;
using LLMProxy2.Services;

namespace Tests.LLMProxy2;

public class ProxyTests
{
    /// <summary>
    /// Binding to port 0 lets the OS assign a free loopback port; the port is read and the listener
    /// released so the proxy can use it.
    /// </summary>
    private static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task LocalProxyForwardsAnonymisedAndRestores()
    {
        using var dir = new TempDir();
        using var upstream = new UpstreamHost(dir.Path);
        var db = new DatabaseManager(dir.Path);
        db.SaveCustomer(new CustomerAccount { Id = "c1", Name = "Kunde", ApiKey = "k" });
        // "user" is also the role's value: a plain text pass would rename the role and lose the question.
        db.SaveKeywordMappings("c1", [new KeywordMapping { CustomerId = "c1", OriginalPattern = "Acme", Replacement = "Widget" },
            new KeywordMapping { CustomerId = "c1", OriginalPattern = "user", Replacement = "nutzer" }]);
        var metrics = new MetricsService();
        var anonymizer = new AnonymizationService(db);
        var seenUpstream = new List<string>();
        // Collects every masked word the anonymiser reports.
        anonymizer.OnWordAnonymized += (_, original, masked) => seenUpstream.Add(masked);
        var transcripts = new TranscriptService(dir.Path);
        var port = FreePort();
        var proxy = new LocalProxyService("localhost", port, "secret", upstream.BaseUrl, new RequestRewriter(new ModelMappings { Mappings = { ["gpt-4o"] = "tiny" } }),
            anonymizer, metrics, new LoggingService(false, dir.Path), transcripts, db, [new ProxyHeader { Key = "X-Extra", Value = "1" }], 0);
        _ = proxy.StartAsync();
        try
        {
            using var http = new HttpClient();
            // Waits up to 50 × 20 ms for the listener before sending.
            for (var i = 0; i < 50 && !proxy.IsRunning; i++) await Task.Delay(20);
            var response = await http.PostAsJsonAsync($"http://localhost:{port}/v1/chat/completions",
                new { model = "gpt-4o", messages = new[] { new { role = "user", content = "Grüsse an Acme" } } });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The upstream's own content type comes through.
            Assert.Equal("application/json; charset=utf-8", response.Content.Headers.ContentType!.ToString());
            var answer = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
            Assert.Equal("Grüsse an Acme", answer["choices"]![0]!["message"]!["content"]!.GetValue<string>());
            // Only one word was masked: the role value "user" was left alone despite having a
            // mapping.
            Assert.Equal(["Widget"], seenUpstream);

            var missing = await http.GetAsync($"http://127.0.0.1:{port}/v1/nothing");
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            var snapshot = metrics.GetSnapshot();
            Assert.Equal((1, 1, 1), (snapshot.TotalSuccesses, snapshot.TotalFailures, snapshot.AnonymizedWords));
            // The token totals of 3 and 3 come from the single successful exchange.
            Assert.Equal((3L, 3L), (snapshot.TotalPromptTokens, snapshot.TotalCompletionTokens));
        }
        finally { proxy.Stop(); }

        // An unreachable upstream answers 502 with a JSON error the caller can read.
        var broken = new LocalProxyService("127.0.0.1", FreePort(), "k", "http://127.0.0.1:1", new RequestRewriter(new ModelMappings()),
            anonymizer, metrics, new LoggingService(false, dir.Path), transcripts, db, [], 0);
        // ListenUrl is read before start and used as the request base.
        var brokenUrl = broken.ListenUrl;
        _ = broken.StartAsync();
        try
        {
            using var http = new HttpClient();
            for (var i = 0; i < 50 && !broken.IsRunning; i++) await Task.Delay(20);
            // Nothing answers on port 1 here, so the proxy must reply 502 with a JSON body whose
            // error field is a string.
            var failed = await http.PostAsync(brokenUrl + "/v1/chat/completions", new StringContent("{\"messages\":[]}"));
            Assert.Equal(HttpStatusCode.BadGateway, failed.StatusCode);
            Assert.Equal("application/json", failed.Content.Headers.ContentType!.MediaType);
            Assert.NotNull(JsonNode.Parse(await failed.Content.ReadAsStringAsync())!["error"]!.GetValue<string>());
        }
        finally { broken.Stop(); }
    }
}
