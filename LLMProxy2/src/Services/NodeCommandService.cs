using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace LLMProxy2.Services;

/// <summary>
/// Polls the admin `command` endpoint and executes the returned command against OWN processes
/// through the supplied executor, then posts the result back. nodeId defaults to
/// Environment.MachineName.
/// </summary>
public class NodeCommandService
{
    private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    private readonly string _adminUrl;       // ?action=command endpoint (appended w/ nodeId)
    private readonly string _nodeId;
    private readonly int _intervalSeconds;
    private readonly Func<string, string, Task<(bool ok, string detail)>> _executor;
    private readonly LoggingService _logger;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// executor(command, args) performs the action on our own processes and returns (ok, detail).
    /// adminUrl is the endpoint WITHOUT query args; nodeId identifies this node.
    /// </summary>
    public NodeCommandService(string adminUrl, string nodeId, int intervalSeconds,
        Func<string, string, Task<(bool ok, string detail)>> executor, LoggingService logger)
    {
        _adminUrl = (adminUrl ?? "").Trim();
        _nodeId = string.IsNullOrWhiteSpace(nodeId) ? Environment.MachineName : nodeId;
        // The interval has a floor of two seconds, so a zero or negative setting cannot make the
        // loop spin.
        _intervalSeconds = Math.Max(2, intervalSeconds);
        _executor = executor;
        _logger = logger;
    }

    /// <summary>Start the background poll loop. No-op if no AdminUrl.</summary>
    public void Start()
    {
        if (string.IsNullOrWhiteSpace(_adminUrl)) { _logger.Log("NodeCommand disabled (no JumpServer:AdminUrl)."); return; }
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // The loop is fire-and-forget; its failures are swallowed inside Loop and never observed
        // here.
        Task.Run(() => Loop(ct), ct);
        _logger.Log($"NodeCommand started -> {_adminUrl} (nodeId {_nodeId}, every {_intervalSeconds}s).");
    }

    /// <summary>Stop the poll loop.</summary>
    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        // The source is dropped without being disposed, and Start can run again to build a fresh
        // loop.
        _cts = null;
    }

    private async Task Loop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Any poll failure, parsing included, is ignored and the next tick simply retries.
            try { await PollOnce(ct); }
            catch { /* transient; retry next tick */ }
            // Cancelling the delay ends the wait at once; the while condition then exits the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(_intervalSeconds), ct); } catch { }
        }
    }

    private async Task PollOnce(CancellationToken ct)
    {
        // Any query string in the configured URL is dropped so the action parameters are not
        // doubled.
        var apiBase = _adminUrl.Split('?')[0];
        var getUrl = apiBase + "?action=command&nodeId=" + Uri.EscapeDataString(_nodeId);
        var body = await _http.GetStringAsync(getUrl, ct);
        var doc = System.Text.Json.Nodes.JsonNode.Parse(body) as JsonObject;
        if (doc == null) return;
        if (doc["none"] != null) return;                       // nothing pending
        // GetValue<string> throws on a non-string value; that poll is abandoned through the loop's
        // catch.
        var commandId = doc["commandId"]?.GetValue<string>();
        var command = doc["command"]?.GetValue<string>();
        var args = doc["args"]?.GetValue<string>() ?? "";
        if (string.IsNullOrWhiteSpace(commandId) || string.IsNullOrWhiteSpace(command)) return;

        _logger.Log($"[cmd] received '{command}' args='{args}' id={commandId}");
        bool ok; string detail;
        // An executor exception becomes a failed result, so the server still receives an outcome
        // for the command id.
        try { (ok, detail) = await _executor(command, args); }
        catch (Exception ex) { ok = false; detail = "exception: " + ex.Message; }

        var postUrl = apiBase + "?action=command-result&commandId=" + Uri.EscapeDataString(commandId)
                      + "&ok=" + (ok ? "1" : "0");
        // When the post fails the result is lost; the command is not executed again or resent.
        try { await _http.PostAsync(postUrl, new StringContent(detail ?? "", Encoding.UTF8), ct); }
        catch { /* result delivery best-effort */ }
        _logger.Log($"[cmd] '{command}' done ok={ok}");
    }
}
