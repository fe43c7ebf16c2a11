/*
 * Builds a record for each finished proxy call and writes it as an indented JSON file under a
 * transcripts folder, grouped by sanitized customer id and month. It can also read those files
 * back as token timeline buckets. CreateRecord works out the target path and previews and only
 * creates the month folder. SaveTranscript serializes on a background task and raises
 * OnTranscriptSaved or OnError. The shared _persist flag decides whether bodies are kept; when it
 * is off, no file is written and only metrics reach the saved event. LoadRecentTokenBuckets
 * depends on the yyyyMMddTHHmmss prefix that CreateRecord gives each file name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LLMProxy2.Models;

namespace LLMProxy2.Services;

public class TranscriptService
{
    private readonly string _basePath;
    /// <summary>
    /// Volatile so that a change made through PersistContent on one thread is seen by CreateRecord
    /// and SaveTranscript running on other threads.
    /// </summary>
    private volatile bool _persist;

    /// <summary>Raised with a short human message whenever a background transcript save fails.</summary>
    public event Action<string>? OnError;

    /// <summary>Raised after a transcript file has been written to disk (live-view refresh hint).</summary>
    public event Action<TranscriptRecord>? OnTranscriptSaved;

    public TranscriptService(string? basePath = null, bool persist = true)
    {
        _persist = persist;
        // The root is always a "transcripts" subfolder of the given path or of the app base
        // directory. It is created up front only when persisting.
        _basePath = Path.Combine(basePath ?? AppDomain.CurrentDomain.BaseDirectory, "transcripts");
        if (persist) Directory.CreateDirectory(_basePath);
    }

    public bool PersistsContent => _persist;

    public bool PersistContent
    {
        get => _persist;
        set => _persist = value;
    }

    /// <summary>
    /// Captures the first "model" string value of 1 to 128 characters with no quote or backslash. A
    /// value containing an escape sequence does not match, so ExtractModel returns "".
    /// </summary>
    private static readonly Regex ModelField = new(
        @"""model""\s*:\s*""([^""\\]{1,128})""",
        RegexOptions.Compiled);

    /// <summary>Extract the "model" field from a raw request JSON body, or "" if absent.</summary>
    public static string ExtractModel(string? requestBody)
    {
        if (string.IsNullOrEmpty(requestBody)) return "";
        // Only the first 4096 characters are searched. For example, a 10,000-character body whose
        // model field sits near the end yields "".
        var head = requestBody.Length > 4096 ? requestBody[..4096] : requestBody;
        var m = ModelField.Match(head);
        return m.Success ? m.Groups[1].Value : "";
    }

    /// <summary>Build the immutable record for one finished proxy call (does not touch the disk).</summary>
    public TranscriptRecord CreateRecord(
        string customerId,
        string requestId,
        string method,
        string path,
        string? requestBody,
        string? responseBody,
        int statusCode,
        double latencyMs,
        long inputTokens,
        long outputTokens,
        double cost,
        long cachedTokens = 0,
        string? callerReference = null,
        string? callerAddress = null,
        string? transport = null,
        string? clientInfo = null)
    {
        var now = DateTime.UtcNow;
        // The flag is read once so that a concurrent toggle cannot create the folder while
        // dropping bodies, or the other way round.
        var persist = _persist;
        var monthDir = Path.Combine(_basePath, SanitizePath(customerId), now.ToString("yyyy-MM"));
        var model = ExtractModel(requestBody);

        if (persist) Directory.CreateDirectory(monthDir);
        if (!persist)
        {
            // The bodies are cleared before the preview extraction below, so the inspector also
            // receives null for both.
            requestBody = null;
            responseBody = null;
        }
        // The first 15 characters are the UTC stamp that LoadRecentTokenBuckets parses back as a
        // fast cutoff check.
        var filename = $"{now:yyyyMMddTHHmmss}_{requestId}.json";
        var fullPath = Path.Combine(monthDir, filename);
        // Computed against the app base directory, so a basePath outside it gives ".." segments.
        // Backslashes become forward slashes in the record.
        var relativePath = Path.GetRelativePath(AppDomain.CurrentDomain.BaseDirectory, fullPath);

        return new TranscriptRecord
        {
            TimestampUtc = now,
            RequestId = requestId,
            CustomerId = customerId,
            Method = method,
            Path = path,
            RequestBody = Truncate(requestBody, 100_000),
            ResponseBody = Truncate(responseBody, 100_000),
            StatusCode = statusCode,
            LatencyMs = latencyMs,
            InputTokens = inputTokens,
            OutputTokens = outputTokens,
            CachedTokens = cachedTokens,
            Cost = Math.Round(cost, 8),
            CallerReference = callerReference?.Trim() ?? string.Empty,
            CallerAddress = callerAddress?.Trim() ?? string.Empty,
            ClientInfo = clientInfo?.Trim() ?? string.Empty,
            Transport = transport?.Trim() ?? string.Empty,
            RelativePath = relativePath.Replace('\\', '/'),
            FullPath = fullPath,
            Model = model,
            RequestPreview = OpenAiMessageInspector.ExtractLatestUserPreview(requestBody),
            ResponsePreview = OpenAiMessageInspector.ExtractAssistantPreview(responseBody)
        };
    }

    /// <summary>Compact token buckets from local transcript JSON files — no bodies kept.
    /// Uses file name date as a fast lower bound before opening each JSON.</summary>
    public List<TokenTimelineBucket> LoadRecentTokenBuckets(TimeSpan window, int maxFiles = 5000)
    {
        var list = new List<TokenTimelineBucket>();
        if (!Directory.Exists(_basePath)) return list;

        var cutoff = DateTime.UtcNow - window;
        int files = 0;
        foreach (var path in Directory.EnumerateFiles(_basePath, "*.json", SearchOption.AllDirectories))
        {
            // Counts only files that parsed as JSON. Files skipped by their name stamp or failing
            // to parse do not use up maxFiles.
            if (files >= maxFiles) break;
            var name = Path.GetFileNameWithoutExtension(path);
            DateTime fileStampUtc = default;
            // A name shorter than 15 characters or without a parsable stamp leaves fileStampUtc at
            // default. The JSON timestamp must then supply the time, or the file is dropped at the
            // check below.
            if (name.Length >= 15 && DateTime.TryParseExact(
                    name[..15], "yyyyMMddTHHmmss", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var stamp))
            {
                if (stamp < cutoff) continue; // older than the window
                fileStampUtc = stamp;
            }

            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                var root = doc.RootElement;
                files++;
                long input = GetLong(root, "inputTokens");
                long output = GetLong(root, "outputTokens");
                long cached = GetLong(root, "cachedTokens");
                // A file whose three counts are all zero, missing or non-integer produces no
                // bucket.
                if (input == 0 && output == 0 && cached == 0) continue;

                // The "timestamp" property written by SaveTranscript in round-trip "o" format
                // overrides the name stamp when it parses.
                var tsUtc = fileStampUtc;
                if (root.TryGetProperty("timestamp", out var tsEl) &&
                    tsEl.ValueKind == JsonValueKind.String &&
                    DateTime.TryParse(tsEl.GetString(), CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
                {
                    tsUtc = parsed;
                }
                if (tsUtc == default || tsUtc < cutoff) continue;

                // Adds one bucket per transcript file with no aggregation here, so several calls
                // in the same second give several entries.
                list.Add(new TokenTimelineBucket
                {
                    BucketStartUtc = tsUtc,
                    PromptTokens = input,
                    CompletionTokens = output,
                    CachedTokens = cached
                });
            }
            catch
            {
                // skip unreadable transcript
            }
        }
        return list;
    }

    /// <summary>
    /// Returns 0 for a missing property, a non-number, or a number TryGetInt64 rejects, such as 1.5
    /// or a value beyond Int64.
    /// </summary>
    private static long GetLong(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var v)
            ? v
            : 0;

    public void SaveTranscript(TranscriptRecord record)
    {
        // When not persisting, the record is stripped in place and no file is written. Saved
        // subscribers are still notified on the thread pool so metrics views can update.
        if (!_persist)
        {
            record.RequestBody = null;
            record.ResponseBody = null;
            record.RequestPreview = "";
            record.ResponsePreview = "";
            var metricsOnly = OnTranscriptSaved;
            _ = Task.Run(() => metricsOnly?.Invoke(record));
            return;
        }

        // Snapshot everything we need so the caller can reuse its objects.
        var payload = new
        {
            timestamp = record.TimestampUtc.ToString("o"),
            requestId = record.RequestId,
            customerId = record.CustomerId,
            method = record.Method,
            path = record.Path,
            requestBody = record.RequestBody,
            responseBody = record.ResponseBody,
            statusCode = record.StatusCode,
            latencyMs = record.LatencyMs,
            inputTokens = record.InputTokens,
            outputTokens = record.OutputTokens,
            cachedTokens = record.CachedTokens,
            cost = record.Cost,
            callerReference = record.CallerReference,
            callerAddress = record.CallerAddress,
            clientInfo = record.ClientInfo,
            transport = record.Transport,
            requestPreview = record.RequestPreview,
            responsePreview = record.ResponsePreview
        };

        var options = new JsonSerializerOptions { WriteIndented = true };
        // The path and both handlers are captured now, so the background write uses the
        // subscribers present at call time.
        var target = record.FullPath;
        var savedHandler = OnTranscriptSaved;
        var errorHandler = OnError;

        // Fire-and-forget: the caller never waits. Any exception, including one thrown by a saved
        // handler inside the try, is reported through OnError as text.
        _ = Task.Run(() =>
        {
            try
            {
                var dir = Path.GetDirectoryName(target);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Replaces any existing file at the same path.
                File.WriteAllText(target, JsonSerializer.Serialize(payload, options));
                savedHandler?.Invoke(record);
            }
            catch (Exception ex)
            {
                errorHandler?.Invoke("Transcript save error: " + ex.Message);
            }
        });
    }

    /// <summary>Convenience overload: build + persist in one call.</summary>
    public void SaveTranscript(
        string customerId,
        string requestId,
        string method,
        string path,
        string? requestBody,
        string? responseBody,
        int statusCode,
        double latencyMs,
        long inputTokens,
        long outputTokens,
        double cost,
        long cachedTokens = 0,
        string? callerReference = null,
        string? callerAddress = null,
        string? transport = null,
        string? clientInfo = null)
    {
        // Not persisting is handled twice: CreateRecord drops the bodies, and SaveTranscript then
        // clears the previews as well.
        SaveTranscript(CreateRecord(customerId, requestId, method, path, requestBody, responseBody, statusCode,
            latencyMs, inputTokens, outputTokens, cost, cachedTokens,
            callerReference, callerAddress, transport, clientInfo));
    }

    /// <summary>Strip characters that are illegal in file-system path segments.</summary>
    private static string SanitizePath(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character invalid in a file name becomes '_'; for example, "a/b" becomes "a_b". An
        // empty or whitespace-only result falls back to "unknown".
        var sanitized = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "unknown" : sanitized;
    }

    /// <summary>Truncate a string to max chars, appending a marker when it was cut.</summary>
    private static string? Truncate(string? s, int max)
    {
        if (string.IsNullOrEmpty(s)) return s;
        // A longer string keeps its first max characters and then the marker, so stored bodies can
        // exceed 100,000 characters by the marker length. Null and empty values pass through
        // unchanged.
        return s.Length > max ? s[..max] + "\n... [truncated]" : s;
    }
}
