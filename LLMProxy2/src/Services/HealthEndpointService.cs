/*
 * Serves a JSON health snapshot from a loopback HttpListener on port 8090. Start opens the
 * listener and hands the accept loop to a background task. The loop answers GET /health with a
 * metrics snapshot built from the active connection count and the customer count, and answers
 * everything else with 404. Stop stops and closes the listener, and the loop ends once the
 * listener is gone or its pending accept throws. A failed start is only logged, so the host keeps
 * running without the endpoint.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using LLMProxy2.Models;

namespace LLMProxy2.Services;

public class HealthEndpointService
{
    private HttpListener? _listener;
    private readonly MetricsService _metrics;
    private readonly ConnectionTracker _tracker;
    private readonly DatabaseManager _db;
    private readonly LoggingService _logger;

    public HealthEndpointService(MetricsService metrics, ConnectionTracker tracker, DatabaseManager db, LoggingService logger)
    {
        _metrics = metrics;
        _tracker = tracker;
        _db = db;
        _logger = logger;
    }

    public void Start()
    {
        try
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:8090/");
            _listener.Start();
            // The task is not awaited, so ListenerLoop catches its own errors.
            Task.Run(() => ListenerLoop());
            _logger.Log("Health endpoint started on http://127.0.0.1:8090/health");
        }
        catch (Exception ex)
        {
            _logger.Log($"Health endpoint start error: {ex.Message}");
        }
    }

    public void Stop()
    {
        try
        {
            _listener?.Stop();
            _listener?.Close();
            // With the field null, the loop condition turns false and the loop exits.
            _listener = null;
            _logger.Log("Health endpoint stopped.");
        }
        catch { }
    }

    private async Task ListenerLoop()
    {
        while (_listener?.IsListening == true)
        {
            HttpListenerContext? ctx = null;
            try
            {
                ctx = await _listener.GetContextAsync();
                if (ctx.Request.HttpMethod == "GET" && ctx.Request.Url?.AbsolutePath == "/health")
                {
                    // Only connections flagged active count, and the customer count reads every
                    // customer file from disk on each health request.
                    var response = _metrics.GetSnapshot(
                        _tracker.GetActiveConnections().Count(c => c.IsActive),
                        _db.GetAllCustomers().Count);
                    var json = JsonSerializer.Serialize(response, new JsonSerializerOptions { WriteIndented = true });
                    var buf = Encoding.UTF8.GetBytes(json);
                    ctx.Response.ContentType = "application/json";
                    // The length is set before the body is written, so the response is sent with a
                    // declared length.
                    ctx.Response.ContentLength64 = buf.Length;
                    ctx.Response.StatusCode = 200;
                    await ctx.Response.OutputStream.WriteAsync(buf);
                    ctx.Response.OutputStream.Close();
                }
                else
                {
                    // This also covers non-GET requests to /health; they get 404 with no body.
                    ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                }
            }
            catch (HttpListenerException)
            { break; }
            catch (ObjectDisposedException)
            { break; }
            catch
            {
                // A request whose answer failed is ended with 500 instead of being left open.
                try { if (ctx != null) { ctx.Response.StatusCode = 500; ctx.Response.Close(); } } catch { }
            }
        }
    }
}
