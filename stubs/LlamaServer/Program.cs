// Stand-in for llama.cpp's llama-server, the compute module the connector downloads; for runs and
// tests on this machine. It takes llama-server's arguments (-m model, --host, --port), loads the
// model file it is given, and answers /health, /slots, /metrics and /v1/chat/completions, plain
// and streamed. Its reply echoes the last user message word by word, one token a word.
using System.Text.Json;
using System.Text.Json.Nodes;

// Reads llama-server style arguments, refuses a model file whose first four bytes are not the GGUF
// magic, then serves the health, slot, metric and chat endpoints from shared counters that each
// completion request updates with Interlocked calls.
string Arg(string name, string fallback) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
var modelPath = Arg("-m", "");
var header = new byte[4];
using (var model = File.OpenRead(modelPath)) model.ReadExactly(header);
if (System.Text.Encoding.ASCII.GetString(header) != "GGUF") { Console.Error.WriteLine("kein GGUF-Modell: " + modelPath); return 1; }
var modelId = Path.GetFileNameWithoutExtension(modelPath);

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://{Arg("--host", "127.0.0.1")}:{Arg("--port", "8080")}");
builder.Logging.ClearProviders();
var app = builder.Build();
long promptTotal = 0, predictedTotal = 0, decoded = 0;
var processing = 0;

app.MapGet("/health", () => Results.Json(new { status = "ok" }));
app.MapGet("/slots", () => Results.Json(new[] { new { id = 0, is_processing = processing > 0, n_decoded = Interlocked.Read(ref decoded) } }));
// Served here without any flag, whereas llama-server answers /metrics only when started with
// --metrics.
app.MapGet("/metrics", () => Results.Text(
    $"llamacpp:prompt_tokens_total {Interlocked.Read(ref promptTotal)}\nllamacpp:tokens_predicted_total {Interlocked.Read(ref predictedTotal)}\nllamacpp:requests_processing {processing}\n",
    "text/plain; version=0.0.4"));
app.MapPost("/v1/chat/completions", async (HttpContext c) =>
{
    var request = await JsonNode.ParseAsync(c.Request.Body) as JsonObject;
    var messages = request?["messages"]?.AsArray() ?? [];
    string Text(JsonNode? m) => m?["content"] is JsonValue v ? v.GetValue<string>() : string.Join(" ", m?["content"]?.AsArray().Select(p => p?["text"]?.GetValue<string>()) ?? []);
    var prompt = messages.Sum(m => Text(m).Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
    var last = messages.LastOrDefault(m => m?["role"]?.GetValue<string>() == "user");
    var words = Text(last).Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var limit = request?["max_tokens"]?.GetValue<int>() ?? int.MaxValue;
    var reply = words.Take(limit).ToArray();
    var finish = reply.Length < words.Length ? "length" : "stop";
    var id = "chatcmpl-" + Guid.NewGuid().ToString("N")[..12];
    var usage = new { prompt_tokens = prompt, completion_tokens = reply.Length, total_tokens = prompt + reply.Length };
    Interlocked.Add(ref promptTotal, prompt);
    Interlocked.Increment(ref processing);
    Interlocked.Exchange(ref decoded, 0);
    try
    {
        if (request?["stream"]?.GetValue<bool>() != true)
        {
            Interlocked.Add(ref decoded, reply.Length);
            Interlocked.Add(ref predictedTotal, reply.Length);
            return Results.Json(new
            {
                id, @object = "chat.completion", model = modelId,
                choices = new[] { new { index = 0, message = new { role = "assistant", content = string.Join(" ", reply) }, finish_reason = finish } },
                usage,
            });
        }
        c.Response.ContentType = "text/event-stream";
        async Task Send(object chunk) { await c.Response.WriteAsync("data: " + JsonSerializer.Serialize(chunk) + "\n\n"); await c.Response.Body.FlushAsync(); }
        for (var i = 0; i < reply.Length; i++)
        {
            await Send(new { id, @object = "chat.completion.chunk", model = modelId, choices = new[] { new { index = 0, delta = new { content = (i > 0 ? " " : "") + reply[i] }, finish_reason = (string?)null } } });
            Interlocked.Increment(ref decoded);
            Interlocked.Increment(ref predictedTotal);
            await Task.Delay(20);
        }
        await Send(new { id, @object = "chat.completion.chunk", model = modelId, choices = new[] { new { index = 0, delta = new { content = "" }, finish_reason = finish } }, usage });
        await c.Response.WriteAsync("data: [DONE]\n\n");
        return Results.Empty;
    }
    finally { Interlocked.Decrement(ref processing); }
});
app.Run();
return 0;
