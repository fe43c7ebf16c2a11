// Stand-in for LM Studio's REST API, for runs and tests on this machine (127.0.0.1 only). It knows
// the models named in LMSTUDIO_MODELS (comma separated), answers GET /api/v0/models with their
// load state, keeps stateful chats for POST /api/v1/chat (the reply echoes the input, the stored
// response ids chain the turns), and takes loads from the `lms` stand-in at POST /_lms/load.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls(Environment.GetEnvironmentVariable("LMSTUDIO_URL") ?? "http://127.0.0.1:1235");
builder.Logging.ClearProviders();
var app = builder.Build();
var models = (Environment.GetEnvironmentVariable("LMSTUDIO_MODELS") ?? "qwen/qwen3.6-35b-a3b").Split(',', StringSplitOptions.RemoveEmptyEntries);
var loaded = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
var chats = new ConcurrentDictionary<string, int>();

app.MapGet("/api/v0/models", () => Results.Json(new
{
    data = models.Select(m => new
    {
        id = m, state = loaded.ContainsKey(m) ? "loaded" : "not-loaded", max_context_length = 262144,
        loaded_context_length = loaded.GetValueOrDefault(m), quantization = "Q4_K_M", capabilities = new[] { "tool_use" },
    }),
}));
app.MapPost("/_lms/load", (string model, int? ctx) =>
    models.Contains(model, StringComparer.OrdinalIgnoreCase) ? Results.Text($"Model loaded: {model} ({loaded[model] = ctx ?? 4096} tokens)") : Results.NotFound($"Model not found: {model}"));
app.MapPost("/api/v1/chat", async (HttpContext c) =>
{
    var request = await JsonNode.ParseAsync(c.Request.Body) as JsonObject;
    var model = request?["model"]?.GetValue<string>() ?? "";
    if (!loaded.ContainsKey(model)) return Results.BadRequest(new { error = "Model not loaded: " + model });
    var input = request!["input"]?.GetValue<string>() ?? "";
    var inputTokens = input.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
    // A continued chat counts the stored context as input as well.
    if (request["previous_response_id"]?.GetValue<string>() is { } previous)
    {
        if (!chats.TryGetValue(previous, out var context)) return Results.NotFound(new { error = "Unknown response id" });
        inputTokens += context;
    }
    var id = "resp_" + Guid.NewGuid().ToString("N")[..10];
    var words = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    chats[id] = inputTokens + words.Length;
    return Results.Json(new
    {
        model_instance_id = model, response_id = id,
        output = new object[] { new { type = "message", content = string.Join(" ", words) } },
        stats = new { input_tokens = inputTokens, total_output_tokens = words.Length },
    });
});
app.Run();
