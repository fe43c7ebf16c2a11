/*
 * Accepts HTTP calls on a local HttpListener, rewrites and anonymizes the JSON body for the first
 * enabled customer, forwards it to the configured remote base URL with the stored API key and
 * extra headers, then rewrites and de-anonymizes the reply before returning it. StartAsync binds
 * the prefixes and runs ListenLoop until Stop cancels the shared token and closes the listener.
 * Each accepted context runs HandleRequest on its own task. Metrics bracket each accepted call
 * with BeginRequest and EndRequest, and a transcript and log line follow once the reply is
 * written.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using LLMProxy2.Models;

namespace LLMProxy2.Services;

/// <summary>
/// Localhost proxy service where multiple local tools share one remote endpoint (URL + optional API key).
/// Incoming auth header is discarded; API key is injected from settings.
/// </summary>
public class LocalProxyService : IDisposable
{
    private readonly string _listenHost;
    private readonly int _listenPort;
    private readonly string _deepSeekApiKey;
    private readonly string _deepSeekBaseUrl;
    private readonly RequestRewriter _rewriter;
    private readonly AnonymizationService _anonymizer;
    private readonly MetricsService _metrics;
    private readonly LoggingService _logger;
    private readonly TranscriptService _transcript;
    private readonly DatabaseManager _db;
    private readonly List<ProxyHeader> _additionalHeaders;
    private readonly TimeSpan _upstreamTimeout;
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    private bool _running;

    public bool IsRunning => _running;
    /// <summary>
    /// Before StartAsync creates a listener, this falls back to the loopback address with the
    /// configured port.
    /// </summary>
    public string ListenUrl => _listener?.Prefixes.FirstOrDefault()?.TrimEnd('/') ?? $"http://127.0.0.1:{_listenPort}";

    public LocalProxyService(string listenHost, int listenPort, string deepSeekApiKey, string deepSeekBaseUrl,
        RequestRewriter rewriter, AnonymizationService anonymizer, MetricsService metrics,
        LoggingService logger, TranscriptService transcript, DatabaseManager db, List<ProxyHeader> additionalHeaders, int upstreamTimeoutMs)
    {
        _listenHost = listenHost;
        _listenPort = listenPort;
        _deepSeekApiKey = deepSeekApiKey;
        // The trailing slash is trimmed so the base joins directly with the path appended at
        // forwarding time.
        _deepSeekBaseUrl = deepSeekBaseUrl.TrimEnd('/');
        _rewriter = rewriter;
        _anonymizer = anonymizer;
        _metrics = metrics;
        _logger = logger;
        _transcript = transcript;
        _db = db;
        _additionalHeaders = additionalHeaders;
        _upstreamTimeout = ResolveTimeout(upstreamTimeoutMs);
        // The handler ignores its three arguments and only bumps the anonymized-word counter, once
        // per word the anonymizer reports.
        _anonymizer.OnWordAnonymized += (_, _, _) => _metrics.RecordAnonymized();
    }

    public async Task StartAsync()
    {
        // A second StartAsync while already running returns at once without creating another
        // listener.
        if (_running) return;
        _listener = new HttpListener();
        var hostPrefix = $"http://{_listenHost}:{_listenPort}/";
        var localhostPrefix = $"http://127.0.0.1:{_listenPort}/";
        try
        {
            _listener.Prefixes.Add(localhostPrefix);
            if (hostPrefix != localhostPrefix) _listener.Prefixes.Add(hostPrefix);
            _listener.Start();
        }
        catch (HttpListenerException)
        {
            // If adding a prefix or starting fails, the listener is rebuilt with the loopback
            // prefix only; a failure there propagates to the caller.
            _listener.Close();
            _listener = new HttpListener();
            _listener.Prefixes.Add(localhostPrefix);
            _listener.Start();
        }
        _cts = new CancellationTokenSource();
        _running = true;
        _logger.Log("Local proxy listening on " + ListenUrl);
        // The returned task completes only when ListenLoop exits, so awaiting StartAsync waits
        // until the proxy stops.
        await Task.Run(() => ListenLoop(_cts.Token));
    }

    public void Stop()
    {
        // Cancelling ends the WaitAsync in ListenLoop, and closing the listener makes any pending
        // accept fail; errors while stopping are ignored.
        _running = false;
        _cts?.Cancel();
        try
        {
            _listener?.Stop();
            _listener?.Close();
        }
        catch { }
        _logger.Log("Local proxy stopped.");
    }

    private async Task ListenLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // GetContextAsync takes no token, so WaitAsync is what lets cancellation end the
                // wait.
                var ctx = await _listener!.GetContextAsync().WaitAsync(ct);
                // The handler is not awaited, so the loop accepts the next connection immediately
                // and requests run concurrently.
                _ = Task.Run(() => HandleRequest(ctx, ct), ct);
            }
            catch (OperationCanceledException) { break; }
            catch (HttpListenerException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (Exception ex) { _logger.Log("Local proxy error: " + ex.Message); }
        }
    }

    private async Task HandleRequest(HttpListenerContext ctx, CancellationToken ct)
    {
        // A GUID in "N" format is 32 hex digits; the first 12 serve as the id in log lines and the
        // transcript.
        var requestId = Guid.NewGuid().ToString("N")[..12];
        var startTime = DateTime.UtcNow;
        var req = ctx.Request;
        var res = ctx.Response;
        var path = req.Url?.AbsolutePath ?? "/";
        var method = req.HttpMethod;
        var isStreaming = false;
        // Set only after BeginRequest, so the finally block balances the in-flight counter, while
        // early returns never touch it.
        var requestBegun = false;
        var callerAddress = req.RemoteEndPoint?.ToString() ?? string.Empty;
        try
        {
            // A plain GET on the root answers with a status text and forwards nothing.
            if (path == "/" && method == "GET")
            {
                await WriteText(res, "LLMProxy2 OK\nEndpoint: " + ListenUrl + "/v1");
                return;
            }
            // Read body
            var rawBody = "";
            if (req.HasEntityBody)
            {
                using var reader = new StreamReader(req.InputStream, req.ContentEncoding ?? Encoding.UTF8);
                rawBody = await reader.ReadToEndAsync();
                // A body that is not JSON, or whose "stream" value is not a boolean (GetBoolean
                // throws), leaves isStreaming false.
                try { using var doc = JsonDocument.Parse(rawBody); isStreaming = doc.RootElement.TryGetProperty("stream", out var s) && s.GetBoolean(); }
                catch { }
            }
            // All calls are attributed to the first enabled customer in the order GetAllCustomers
            // returns; its Id keys both anonymization and de-anonymization.
            var customer = _db.GetAllCustomers().FirstOrDefault(c => c.Enabled);
            if (customer == null)
            {
                res.StatusCode = 503;
                await WriteText(res, "No customers configured");
                return;
            }
            _metrics.BeginRequest();
            requestBegun = true;
            _metrics.RecordRequest(path, isStreaming);
            var requestPreview = OpenAiMessageInspector.ExtractLatestUserPreview(rawBody);
            _logger.Log($"[{requestId}] Accepted {customer.Name} {method} {path}{(string.IsNullOrWhiteSpace(requestPreview) ? string.Empty : " | " + requestPreview)}");
            // Rewrite and anonymize
            var fwdBody = _rewriter.RewriteRequestBody(rawBody) ?? rawBody;
            fwdBody = _anonymizer.AnonymizeJsonBody(fwdBody, customer.Id);
            var targetPath = RequestRewriter.NormalizeOpenAiPath(path);
            // Forward to the configured remote endpoint. Local caller headers are ignored.
            using var client = new HttpClient();
            client.Timeout = _upstreamTimeout;
            using var fwdReq = new HttpRequestMessage(new HttpMethod(method), _deepSeekBaseUrl + targetPath);
            // Authorization is always the configured key; nothing from the incoming request
            // headers is copied.
            fwdReq.Headers.Add("Authorization", "Bearer " + _deepSeekApiKey);
            foreach (var header in _additionalHeaders)
            {
                // Headers with an empty key are skipped, and TryAddWithoutValidation returns false
                // rather than throwing for a header that cannot go on a request.
                if (!string.IsNullOrEmpty(header.Key))
                    fwdReq.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            // A body is attached only when non-empty and the method is not GET or HEAD, always
            // labelled as UTF-8 JSON.
            if (!string.IsNullOrEmpty(fwdBody) && method != "GET" && method != "HEAD")
                fwdReq.Content = new StringContent(fwdBody, Encoding.UTF8, "application/json");
            var apiResp = await client.SendAsync(fwdReq, ct);
            var respBody = await apiResp.Content.ReadAsStringAsync();
            // The response rewriter receives the incoming path, not the normalized target path.
            respBody = _rewriter.RewriteResponseBody(respBody, path) ?? respBody;
            respBody = _anonymizer.Deanonymize(respBody, customer.Id);
            var latency = DateTime.UtcNow - startTime;
            // Latency runs from arrival until the full upstream body was read and processed; only
            // 2xx counts as a success.
            if (apiResp.IsSuccessStatusCode) _metrics.RecordSuccess((long)latency.TotalMilliseconds);
            else _metrics.RecordFailure();
            // Track tokens
            var (pt, ct2, cached) = (0, 0, 0);
            try
            {
                using var usageDoc = JsonDocument.Parse(respBody);
                if (usageDoc.RootElement.TryGetProperty("usage", out var usage))
                {
                    // Missing or non-Int32 fields stay 0; cached tokens come from
                    // usage.cached_tokens, else from prompt_tokens_details. For a usage object
                    // with prompt_tokens 120, completion_tokens 30 and
                    // prompt_tokens_details.cached_tokens 64, the result is 120, 30 and 64. A body
                    // that fails to parse leaves all three at 0.
                    pt = usage.TryGetProperty("prompt_tokens", out var p) && p.TryGetInt32(out var v) ? v : 0;
                    ct2 = usage.TryGetProperty("completion_tokens", out var c) && c.TryGetInt32(out var v2) ? v2 : 0;
                    cached = usage.TryGetProperty("cached_tokens", out var cch) && cch.TryGetInt32(out var v3) ? v3 : 0;
                    if (cached == 0 && usage.TryGetProperty("prompt_tokens_details", out var ptd) && ptd.TryGetProperty("cached_tokens", out var cachedValue) && cachedValue.TryGetInt32(out var detailCached))
                        cached = detailCached;
                }
            }
            catch { }
            _metrics.RecordTokens((pt, ct2), cached);
            var cost = CostModel.EstimateUsd(pt, ct2);
            // Status and content type are copied from the upstream reply, defaulting to UTF-8 JSON
            // when upstream gives none.
            res.StatusCode = (int)apiResp.StatusCode;
            res.ContentType = apiResp.Content.Headers.ContentType?.ToString() ?? "application/json; charset=utf-8";
            await WriteJson(res, respBody);
            // The transcript gets the raw request body as received and the de-anonymized reply,
            // after the caller already has its response.
            _transcript.SaveTranscript(customer.Id, requestId, method, path, rawBody, respBody,
                (int)apiResp.StatusCode, latency.TotalMilliseconds, pt, ct2, cost, cached, "local_proxy", callerAddress, "local");
            _logger.Log($"[{requestId}] {method} {path} -> {apiResp.StatusCode} ({latency.TotalMilliseconds:F0}ms)");
        }
        catch (Exception ex)
        {
            // Any failure is counted and answered with a 502 JSON error; if the response was
            // already sent, setting the status throws and that is swallowed.
            _metrics.RecordFailure();
            _logger.LogError(requestId, ex);
            try
            {
                res.StatusCode = 502;
                res.ContentType = "application/json; charset=utf-8";
                await WriteJson(res, JsonSerializer.Serialize(new { error = ex.Message }));
            }
            catch { }
        }
        finally
        {
            if (requestBegun)
                _metrics.EndRequest();
        }
    }

    private static async Task WriteJson(HttpListenerResponse res, String json)
    {
        var b = Encoding.UTF8.GetBytes(json);
        // The length is the UTF-8 byte count, not the character count; "é" counts as 2.
        res.ContentLength64 = b.Length;
        await res.OutputStream.WriteAsync(b);
        // Closing the output stream completes the response, so nothing can be written afterwards.
        res.OutputStream.Close();
    }
    private static async Task WriteText(HttpListenerResponse res, String t)
    {
        var b = Encoding.UTF8.GetBytes(t);
        res.ContentLength64 = b.Length;
        // Text replies always override the content type with plain text.
        res.ContentType = "text/plain; charset=utf-8";
        await res.OutputStream.WriteAsync(b);
        res.OutputStream.Close();
    }

    public void Dispose() { Stop(); _cts?.Dispose(); _listener?.Close(); }

    private static TimeSpan ResolveTimeout(int timeoutMs)
    {
        // A non-positive setting means one hour; any other value is raised to at least 60 seconds,
        // so 30000 gives 60 s and 120000 gives 120 s.
        if (timeoutMs <= 0)
            return TimeSpan.FromHours(1);
        return TimeSpan.FromMilliseconds(Math.Max(timeoutMs, 60_000));
    }
}
