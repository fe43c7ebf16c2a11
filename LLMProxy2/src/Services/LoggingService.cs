/*
 * Sends log entries to an in-process event and, when enabled, to JSON-line files under a "logs"
 * folder, with one subfolder per category and one file per local date. Log and LogError always
 * raise OnLogMessage; LogRequest and LogResponse write files only. Every file write goes through
 * Write under one lock, and Serialize adds timestamp and version fields to each entry.
 * Constructing with logging enabled prunes old files once.
 */
using System.Linq;
using System.Text.Json;

namespace LLMProxy2.Services;

public class LoggingService
{
    private readonly string _logDir;
    private readonly bool _enabled;
    private readonly object _lock = new();
    public event Action<string>? OnLogMessage;

    public LoggingService(bool enabled, string? basePath = null)
    {
        _enabled = enabled;
        // Without a base path the logs folder sits in the application base directory.
        _logDir = Path.Combine(basePath ?? AppDomain.CurrentDomain.BaseDirectory, "logs");
        if (_enabled) Cleanup();
    }

    public void Log(string msg)
    {
        // Subscribers get the message prefixed with local time as HH:mm:ss, whether or not file
        // logging is on.
        OnLogMessage?.Invoke($"[{DateTime.Now:HH:mm:ss}] {msg}");
        if (_enabled) Write("system", new { level = "info", message = msg });
    }

    public void LogRequest(string rid, string method, string path, string? body)
    { if (_enabled) Write("requests", new { type = "request", requestId = rid, time = DateTime.Now.ToString("o"), method, path, body = body ?? "" }); }
    public void LogResponse(string rid, int status, int latency, string? body)
    { if (_enabled) Write("responses", new { type = "response", requestId = rid, time = DateTime.Now.ToString("o"), status, latencyMs = latency, body = body ?? "" }); }
    /// <summary>
    /// The event carries only the message, while the error file also stores ex.ToString() with the
    /// stack trace.
    /// </summary>
    public void LogError(string rid, Exception ex)
    { OnLogMessage?.Invoke($"[ERROR] [{rid}] {ex.Message}"); if (_enabled) Write("errors", new { type = "error", requestId = rid, message = ex.Message, stack = ex.ToString() ?? "" }); }

    private void Write(string category, object data)
    {
        // The lock serializes appends from concurrent request tasks, and all errors are swallowed
        // so logging never throws to callers.
        lock (_lock)
        {
            try
            {
                var dir = Path.Combine(_logDir, category);
                Directory.CreateDirectory(dir);
                // The date is taken at each write, so a process running past midnight starts the
                // next day's file.
                File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd") + ".log"), Serialize(data) + Environment.NewLine);
            }
            catch { }
        }
    }

    private static string Serialize(object data)
    {
        try
        {
            // The object is round-tripped through JSON into a JsonObject so fields can be added;
            // "timestamp" is added only when absent and "version" always overwritten. On failure
            // the entry is written without them.
            var node = System.Text.Json.Nodes.JsonNode.Parse(JsonSerializer.Serialize(data))?.AsObject() ?? new System.Text.Json.Nodes.JsonObject();
            if (!node.ContainsKey("timestamp"))
                node["timestamp"] = DateTime.Now.ToString("o");
            node["version"] = HostIdentity.Version;
            return node.ToJsonString();
        }
        catch
        {
            return JsonSerializer.Serialize(data);
        }
    }

    private void Cleanup()
    {
        try
        {
            if (!Directory.Exists(_logDir)) return;
            foreach (var dir in Directory.GetDirectories(_logDir))
            {
                var dirName = Path.GetFileName(dir);
                var files = Directory.GetFiles(dir, "*.log").Select(f => new FileInfo(f)).OrderByDescending(f => f.LastWriteTime).ToList();
                // Keeps the 30 most recently written .log files per category folder; with 35
                // files, the 5 oldest are deleted.
                while (files.Count > 30) { files[^1].Delete(); files.RemoveAt(files.Count - 1); }
            }
        }
        catch { }
    }
}
