// A short tour of LLMProxy2: a local OpenAI-style proxy that masks a customer's keywords before
// the upstream sees them and restores them in the answer, its metrics, and the idle gate.
// The upstream is the address in the first argument (the README starts the stand-in there).
using System.Net.Http.Json;
using LLMProxy2.Models;
using LLMProxy2.Services;

var upstream = args.Length > 0 ? args[0] : "http://127.0.0.1:12349";
var dataDir = Directory.CreateTempSubdirectory("llmproxy2-example-").FullName;
var db = new DatabaseManager(dataDir);
db.SaveCustomer(new CustomerAccount { Id = "demo", Name = "Demo", ApiKey = "sk-demo" });
db.SaveKeywordMappings("demo", [new KeywordMapping { CustomerId = "demo", OriginalPattern = "Acme", Replacement = "Widget" }]);

var metrics = new MetricsService();
var anonymizer = new AnonymizationService(db, upstream);
anonymizer.OnWordAnonymized += (_, original, masked) => Console.WriteLine($"Maskiert: {original} -> {masked}");
var proxy = new LocalProxyService("127.0.0.1", 1234, "upstream-key", upstream, new RequestRewriter(new ModelMappings { Mappings = { ["gpt-4o"] = "tiny" } }),
    anonymizer, metrics, new LoggingService(false, dataDir), new TranscriptService(dataDir, persist: false), db, [], 0);
_ = proxy.StartAsync();
await Task.Delay(300);

using var http = new HttpClient();
var answer = await http.PostAsJsonAsync("http://127.0.0.1:1234/v1/chat/completions",
    new { model = "gpt-4o", messages = new[] { new { role = "user", content = "Wie geht es Acme heute?" } } });
Console.WriteLine($"Antwort ({(int)answer.StatusCode}): {await answer.Content.ReadAsStringAsync()}");
var snapshot = metrics.GetSnapshot();
Console.WriteLine($"Metriken: {snapshot.TotalRequests} Anfrage(n), {snapshot.TotalTokens} Token, {snapshot.AnonymizedWords} maskierte Wörter");
proxy.Stop();

var gate = new IdleGate().Evaluate(ProvideMode.Auto, idleSeconds: 30, idleThresholdSeconds: 600, activeJobs: 0, modelReady: true, externallyBusy: false);
Console.WriteLine($"Idle-Gate (Auto, 30 s ohne Eingabe): {gate.State}, Grund {gate.Reason}");
Directory.Delete(dataDir, true);
