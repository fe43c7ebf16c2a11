using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LLMProxy2.Models;
using RelayCore;

namespace Fleet;

public static class FleetStandIn
{
    private sealed record User(string Ref, string Email, string Name, string Key)
    {
        public long Points;
        public long TotalTokens;
    }

    private sealed record Session(string Token, string NodeId, User User, string Secret);

    private sealed record Pending(ProxyJobDto Job, TaskCompletionSource<ProxyJobResponseDto> Answer);

    /// <summary>Builds the stand-in on the given address; the model file it serves is made from a fixed seed.</summary>
    public static WebApplication Create(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        // HTTPS with a certificate made here; its PEM goes where FLEET_CERT says, so a run can trust it through SSL_CERT_FILE.
        if (url.StartsWith("https:", StringComparison.Ordinal))
            builder.WebHost.UseKestrelHttpsConfiguration().ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = Certificate()));
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        var user = new User("u_" + Hex(4), "mia@fleet.example", "Mia Muster", "sk-" + Hex(16));
        var users = new[] { user };
        var codes = new ConcurrentDictionary<string, (User User, string RedirectUri)>();
        var enrollCodes = new ConcurrentDictionary<string, User>();
        var sessions = new ConcurrentDictionary<string, Session>();
        var jobs = new ConcurrentQueue<Pending>();
        var waiting = new ConcurrentDictionary<string, Pending>();
        var economy = A78EconomyConfig.Defaults();
        var model = ModelBytes();
        var lastPoll = DateTime.MinValue;

        string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}/";
        object SessionJson(HttpContext c, Session s) => new
        {
            token = s.Token,
            nodeId = s.NodeId,
            account = new
            {
                active = true, userRef = s.User.Ref, email = s.User.Email, name = s.User.Name,
                address = new { baseUrl = Base(c) + "v1", key = s.User.Key, models = new[] { "auto:chat", "auto:code" }, titleHeader = "X-Title" },
                node = new { relayUrl = Base(c) + "relay/", tenant = "briraro", secret = s.Secret },
                economy = new { enabled = true },
            },
        };
        Session Add(User u)
        {
            var s = new Session(Hex(24), "node-" + Hex(6), u, Hex(24));
            sessions[s.Token] = s;
            return s;
        }
        Session? Bearer(HttpContext c) =>
            c.Request.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ") && sessions.TryGetValue(h[7..], out var s) ? s : null;
        Session? Node(HttpContext c) =>
            c.Request.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ") ? sessions.Values.FirstOrDefault(s => s.Secret == h[7..]) : null;

        // Account server: the browser lands here, the user is signed in and sent back with a code.
        app.MapGet("/account/authorize", (HttpContext c, string state, string redirect_uri) =>
        {
            var code = Hex(12);
            codes[code] = (user, redirect_uri);
            return Results.Redirect($"{redirect_uri}?state={Uri.EscapeDataString(state)}&code={code}");
        });
        app.MapPost("/account/token", (HttpContext c, JsonObject body) =>
            codes.TryRemove(body["code"]?.GetValue<string>() ?? "", out var issued) && issued.RedirectUri == body["redirectUri"]?.GetValue<string>()
                ? Results.Json(SessionJson(c, Add(issued.User)), json)
                : Results.BadRequest());
        // The website's enrolment: a code the user types into the program instead of the browser sign-in.
        app.MapPost("/account/enroll-code", () =>
        {
            var code = string.Join("-", Enumerable.Range(0, 4).Select(_ => Hex(2).ToUpperInvariant()));
            enrollCodes[code] = user;
            return Results.Json(new { code }, json);
        });
        app.MapPost("/api/redeem", (HttpContext c, JsonObject body) =>
            enrollCodes.TryRemove((body["code"]?.GetValue<string>() ?? "").ToUpperInvariant(), out var owner)
                ? Results.Json(SessionJson(c, Add(owner)), json)
                : Results.NotFound());
        app.MapGet("/api/session", (HttpContext c) => Bearer(c) is { } s ? Results.Json(SessionJson(c, s), json) : Results.Unauthorized());
        app.MapGet("/api/stats", (HttpContext c) => Bearer(c) is { } s
            ? Results.Json(new { points = Interlocked.Read(ref s.User.Points), totalTokens = Interlocked.Read(ref s.User.TotalTokens) }, json)
            : Results.Unauthorized());

        // Catalogue and model download (ranges served, so the download can resume).
        app.MapGet("/api/catalog", (HttpContext c) => Results.Json(new
        {
            models = new[]
            {
                new ManifestModel
                {
                    Id = "tiny-chat-1", DisplayName = "Tiny Chat 1 · Testmodell", Format = "gguf", Url = Base(c) + "downloads/models/tiny-chat-1.gguf",
                    SizeBytes = model.Length, Sha256 = Convert.ToHexString(SHA256.HashData(model)).ToLowerInvariant(), Target = "tiny-chat-1.gguf",
                },
            },
        }, json));
        app.MapGet("/downloads/models/tiny-chat-1.gguf", () => Results.Bytes(model, "application/octet-stream", enableRangeProcessing: true));

        // Relay: a client's request waits until a node has polled it and posted the answer.
        app.MapPost("/v1/chat/completions", async (HttpContext c) =>
        {
            var key = c.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
            if (users.FirstOrDefault(u => u.Key == key) is not { } client) return Results.Unauthorized();
            // No node checked in lately: nobody could take the job.
            if (DateTime.UtcNow - lastPoll > TimeSpan.FromSeconds(15)) return NoNode();
            var body = await new StreamReader(c.Request.Body).ReadToEndAsync();
            var job = new Pending(new ProxyJobDto
            {
                clientId = client.Ref, requestId = Guid.NewGuid().ToString("N"), method = "POST", path = "/v1/chat/completions",
                headers = new() { ["Content-Type"] = "application/json" }, body = body, clientIP = c.Connection.RemoteIpAddress?.ToString() ?? "",
            }, new TaskCompletionSource<ProxyJobResponseDto>(TaskCreationOptions.RunContinuationsAsynchronously));
            waiting[job.Job.requestId] = job;
            jobs.Enqueue(job);
            try
            {
                var answer = await job.Answer.Task.WaitAsync(TimeSpan.FromSeconds(120), c.RequestAborted);
                return Results.Text(answer.body, answer.headers.GetValueOrDefault("Content-Type", "application/json"), Encoding.UTF8, answer.statusCode);
            }
            catch (TimeoutException)
            {
                return NoNode();
            }
            finally { waiting.TryRemove(job.Job.requestId, out _); }
        });
        app.MapGet("/relay/poll", async (HttpContext c) =>
        {
            if (Node(c) is null) return Results.Unauthorized();
            lastPoll = DateTime.UtcNow;
            // A node whose gate is closed only checks in.
            if (c.Request.Query["accept"] == "0") return Results.NoContent();
            // Long poll: up to five seconds for a job that no other node took.
            for (var i = 0; i < 50 && !c.RequestAborted.IsCancellationRequested; i++)
            {
                while (jobs.TryDequeue(out var next))
                    if (waiting.ContainsKey(next.Job.requestId)) return Results.Json(next.Job);
                await Task.Delay(100);
            }
            return Results.NoContent();
        });
        app.MapPost("/relay/result", async (HttpContext c) =>
        {
            if (Node(c) is not { } node) return Results.Unauthorized();
            var answer = await c.Request.ReadFromJsonAsync<ProxyJobResponseDto>();
            if (answer is null || !waiting.TryGetValue(answer.requestId, out var job)) return Results.NotFound();
            if (answer.statusCode is >= 200 and < 300 && Tokens(answer.body) is var tokens and > 0)
            {
                // The node's owner earns points for the tokens its computer served.
                Interlocked.Add(ref node.User.Points, A78Economy.Earn(economy, (int)tokens, "auto:chat", economy.ReliabilityStart));
                Interlocked.Add(ref node.User.TotalTokens, tokens);
            }
            job.Answer.TrySetResult(answer);
            return Results.Ok();
        });
        // Monitoring ingest and the relay's command endpoint, one api.ashx as the node expects.
        // The operator's side (queue a command, read its result, push config, categories and the
        // model map) uses the same address with actions of its own.
        var reports = new ConcurrentDictionary<string, JsonObject>();
        var pushed = new ConcurrentDictionary<string, JsonNode>();
        var commands = new ConcurrentQueue<JsonObject>();
        var results = new ConcurrentDictionary<string, JsonObject>();
        var monitorSecret = Environment.GetEnvironmentVariable("FLEET_MONITOR_SECRET") ?? "";
        app.MapMethods("/monitor/api.ashx", ["GET", "POST"], async (HttpContext c) =>
        {
            var q = c.Request.Query;
            if (monitorSecret.Length > 0 && c.Request.Headers["X-LLMProxy-Auth"] != monitorSecret) return Results.Unauthorized();
            string body = await new StreamReader(c.Request.Body).ReadToEndAsync();
            switch (q["action"].ToString())
            {
                case "status":
                    if (JsonNode.Parse(body) is not JsonObject report) return Results.BadRequest();
                    reports[report["clientId"]?.GetValue<string>() ?? "?"] = report;
                    return Results.Json(new JsonObject { ["nextMinIntervalMs"] = 0, ["modelMap"] = pushed.GetValueOrDefault("modelmap")?.DeepClone() });
                case "config" or "categories" or "modelmap":
                    return pushed.TryGetValue(q["action"]!, out var node)
                        ? Results.Text((q["action"] == "modelmap" ? new JsonObject { ["modelMap"] = node.DeepClone() } : node).ToJsonString(), "application/json")
                        : Results.NotFound();
                case "push":
                    pushed[q["what"].ToString()] = JsonNode.Parse(body)!;
                    return Results.Ok();
                case "report":
                    return reports.TryGetValue(q["clientId"].ToString(), out var last) ? Results.Text(last.ToJsonString(), "application/json") : Results.NotFound();
                case "queue-command":
                    var id = Hex(6);
                    commands.Enqueue(new JsonObject { ["commandId"] = id, ["nodeId"] = q["nodeId"].ToString(), ["command"] = q["command"].ToString(), ["args"] = q["args"].ToString() });
                    return Results.Json(new { commandId = id });
                case "command":
                    // One pending command for this node at a time, oldest first.
                    var pending = commands.FirstOrDefault(x => x["nodeId"]!.GetValue<string>() == q["nodeId"] && !results.ContainsKey(x["commandId"]!.GetValue<string>()) && x["sent"] is null);
                    if (pending is null) return Results.Json(new { none = true });
                    pending["sent"] = true;
                    return Results.Text(pending.ToJsonString(), "application/json");
                case "command-result":
                    results[q["commandId"].ToString()] = new JsonObject { ["ok"] = q["ok"] == "1", ["output"] = body };
                    return Results.Ok();
                case "command-status":
                    return results.TryGetValue(q["commandId"].ToString(), out var result) ? Results.Text(result.ToJsonString(), "application/json") : Results.NotFound();
                default:
                    return Results.BadRequest();
            }
        });

        // Update feed and packages: the newest briraro-connector-<version>-linux-x64.zip in FLEET_UPDATES.
        var updates = Environment.GetEnvironmentVariable("FLEET_UPDATES");
        app.MapGet("/downloads/connector/feed.json", () =>
        {
            if (updates is null) return Results.NotFound();
            var newest = Directory.EnumerateFiles(updates, "briraro-connector-*-linux-x64.zip")
                .Select(f => (File: f, Version: Version.Parse(Path.GetFileName(f)["briraro-connector-".Length..^"-linux-x64.zip".Length])))
                .OrderByDescending(p => p.Version).FirstOrDefault();
            if (newest.File is not { } file) return Results.NotFound();
            using var stream = File.OpenRead(file);
            var update = new { url = Path.GetFileName(file), file = Path.GetFileName(file), sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(), sizeBytes = new FileInfo(file).Length };
            return Results.Json(new { product = "briraro-connector", version = newest.Version.ToString(), platforms = new Dictionary<string, object> { ["linux-x64"] = new { update } } });
        });
        app.MapGet("/downloads/connector/{file}", (string file) =>
            updates is not null && File.Exists(Path.Combine(updates, Path.GetFileName(file)))
                ? Results.File(Path.Combine(updates, Path.GetFileName(file)), "application/zip", enableRangeProcessing: true)
                : Results.NotFound());
        return app;

        IResult NoNode() => Results.Json(new { error = new { message = "Kein Rechner der Flotte hat den Auftrag übernommen." } }, json, statusCode: 503);
    }

    /// <summary>usage.total_tokens of a plain answer, or of the last streamed chunk that carries usage.</summary>
    private static long Tokens(string body)
    {
        long total = 0;
        foreach (var line in body.Split('\n').Select(l => l.StartsWith("data:") ? l[5..].Trim() : l.Trim()).Where(l => l.StartsWith('{')))
        {
            try
            {
                if (JsonNode.Parse(line)?["usage"]?["total_tokens"]?.GetValue<long>() is { } t) total = t;
            }
            catch (JsonException) { }
        }
        return total;
    }

    private static X509Certificate2 Certificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(System.Net.IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        if (Environment.GetEnvironmentVariable("FLEET_CERT") is { Length: > 0 } pem) File.WriteAllText(pem, certificate.ExportCertificatePem());
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
    }

    private static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    /// <summary>A small GGUF-headed file; the module stand-in only needs it to exist.</summary>
    private static byte[] ModelBytes()
    {
        var data = new byte[2 * 1024 * 1024];
        new Random(1234).NextBytes(data);
        "GGUF"u8.CopyTo(data);
        return data;
    }
}
