using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace LLMProxy2.Services;

/// <summary>Stream download with explicit HTTP timeouts and ETag-bound resume.</summary>
public sealed class ResumableDownload
{
    private readonly HttpClient http;
    private readonly ProvisioningOptions options;
    private readonly IProgress<ProvisionProgress>? status;

    public ResumableDownload(HttpClient http, ProvisioningOptions options, IProgress<ProvisionProgress>? status = null)
    {
        this.http = http; this.options = options; this.status = status;
    }

    public async Task FetchAsync(string url, string path, long expected, string? hash, IProgress<(long done, long total)>? progress, CancellationToken ct)
    {
        string metadataPath = path + ".source.json";
        Source? previous = null;
        if (File.Exists(metadataPath))
        {
            try
            {
                string raw = await File.ReadAllTextAsync(metadataPath, ct);
                previous = JsonSerializer.Deserialize<Source>(raw);
            }
            catch (JsonException)
            {
                // A damaged helper file must never discard large binary progress.
            }
        }

        // Partial data is kept only when the stored URL, size and hash match this request; with no
        // metadata it is kept only when a hash is given, which then proves the finished bytes.
        if (File.Exists(path) && (previous is null ? string.IsNullOrWhiteSpace(hash)
            : previous.Url != url || previous.Size != expected || previous.Hash != hash))
        {
            File.Delete(path); // Old partial data from another source/checksum cannot be proven safe.
        }

        // Attempts are counted from 1, so MaxAttempts is the total number of requests, not the
        // number of retries.
        int attempt = 1;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                long have = File.Exists(path) ? new FileInfo(path).Length : 0;
                // An already complete file is returned without a request, including after a retry.
                if (expected > 0 && have == expected) return;
                // A file longer than the expected size can't be resumed and is restarted from
                // zero.
                if (expected > 0 && have > expected) { File.Delete(path); have = 0; }
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // Asking for identity keeps byte offsets on disk equal to offsets in the resource,
                // which Range relies on.
                request.Headers.AcceptEncoding.ParseAdd("identity");
                if (have > 0)
                {
                    request.Headers.Range = new RangeHeaderValue(have, null);
                    if (EntityTagHeaderValue.TryParse(previous?.Etag, out EntityTagHeaderValue? validator) && !validator.IsWeak)
                        // If-Range refuses ranges when the object no longer matches this stable strong entity tag.
                        request.Headers.IfRange = new RangeConditionHeaderValue(validator);
                }
                using var headers = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Bounds only the wait for response headers; the body is timed separately by the
                // idle source.
                headers.CancelAfter(options.HeaderTimeout);
                using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headers.Token);
                // A 416 on a resume means the stored offset is beyond the current source, so the
                // partial file is dropped before the retry.
                if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && have > 0)
                {
                    File.Delete(path); // The source no longer accepts this range; restart cleanly.
                    throw new HttpRequestException("Teil-Download passt nicht mehr zur Quelle.");
                }
                response.EnsureSuccessStatusCode();
                if (response.Content.Headers.ContentEncoding.Any(e => !e.Equals("identity",
                        StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("Die Downloadquelle liefert unerwartet komprimierte HTTP-Daten.");
                bool append = response.StatusCode == HttpStatusCode.PartialContent;
                long total = expected;
                if (append)
                {
                    ContentRangeHeaderValue? part = response.Content.Headers.ContentRange;
                    // Accepts a 206 only if it starts exactly at the bytes already on disk and its
                    // range, total length and Content-Length agree; e.g. have 400, total 1000
                    // needs "bytes 400-999/1000" with a Content-Length of 600.
                    if (part?.Unit != "bytes" || part.From != have || part.To is not long end || part.From is not long begin
                        || end < begin || part.Length is not long length || end >= length
                        || (expected > 0 && length != expected)
                        || (response.Content.Headers.ContentLength is long sent && sent != end - begin + 1))
                        throw new InvalidDataException("Ungültige Teilantwort: Der Server bestätigt den angeforderten Dateibereich nicht.");
                    // Validate a repeated validator independently; length and range are deliberate secondary guards
                    // next to the primary If-Range.
                    if (previous?.Etag is { } expectedTag && response.Headers.ETag is not null && expectedTag != response.Headers.ETag.ToString())
                    {
                        // A changed tag means the stored bytes belong to another version, so they
                        // are removed before the retry starts again.
                        File.Delete(path);
                        throw new HttpRequestException("Die Downloadquelle wurde geändert. Neustart mit der aktuellen Datei.");
                    }
                    total = part.Length.Value;
                }
                else if (response.StatusCode == HttpStatusCode.OK)
                {
                    // A 200 carries the whole body, so the file is recreated and the count starts
                    // at zero.
                    have = 0; // A non-compliant server may ignore If-Range or Range even after metadata cross-checks.
                    if (expected > 0 && response.Content.Headers.ContentLength is { } plainLength && expected != plainLength)
                        throw new InvalidDataException("Die Dateigrösse der Quelle stimmt nicht mit dem Modellkatalog überein.");
                    // With no expected size and no Content-Length, total stays 0 and both the
                    // overrun and completeness checks are skipped.
                    if (total <= 0) total = response.Content.Headers.ContentLength ?? 0;
                }
                else throw new InvalidDataException($"Unerwartete Downloadantwort: {(int)response.StatusCode}.");

                // A source whose response was refused before the body transfer must not have metadata overwritten.
                // This preserves the exact prior ETag when a bad resume is retried against a changed source.
                previous = new Source(url, expected, hash, response.Headers.ETag?.ToString());
                // Writing to a temp file and then moving it over the old one means a crash never
                // leaves half-written metadata.
                string metadataTemp = metadataPath + ".tmp";
                await File.WriteAllTextAsync(metadataTemp, JsonSerializer.Serialize(previous), ct);
                File.Move(metadataTemp, metadataPath, true);

                // HTTP Content-Encoding is authoritative: opaque files are stored exactly as received.
                await using Stream source = await response.Content.ReadAsStreamAsync(ct);
                await using var target = new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write,
                    FileShare.Read, 1048576, FileOptions.SequentialScan | FileOptions.Asynchronous);
                long done = have;
                progress?.Report((done, total));
                status?.Report(new(ProvisionPhase.Downloading, have > 0 ? "Teil-Download wird fortgesetzt." : "Download läuft.", done, total, 0));
                // The transferred-bytes guard covers contradictory or unavailable Content-Length values as well as
                // non-compliant servers that ignore Range/If-Range. It fails before appending ever exceeds total.
                var buffer = new byte[1024 * 1024];
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
                while (true)
                {
                    // Resetting the idle limit every read defines maximum inactivity, not a wall-clock download deadline.
                    idle.CancelAfter(options.IdleTimeout);
                    int count;
                    try { count = await source.ReadAsync(buffer, idle.Token); }
                    catch (IOException ex) { throw new HttpRequestException("Verbindung beim Lesen unterbrochen.", ex); }
                    // Disarms the idle timer so the write and progress report are not cut short by
                    // it.
                    idle.CancelAfter(Timeout.InfiniteTimeSpan);
                    if (count == 0) break;
                    // Stops before writing any byte past the announced total, so an appended file
                    // never grows beyond it.
                    if (total > 0 && done + count > total) throw new InvalidDataException("Die Quelle liefert mehr Daten als angekündigt.");
                    await target.WriteAsync(buffer.AsMemory(0, count), ct);
                    done += count; progress?.Report((done, total));
                    status?.Report(new(ProvisionPhase.Downloading, "Download läuft.", done, total, 0));
                }
                await target.FlushAsync(ct);
                // A stream that ends early is raised as an HTTP error so the retry path resumes
                // from the bytes kept.
                if (total > 0 && done != total) throw new HttpRequestException($"Download unvollständig: {done} von {total} Bytes.");
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (attempt < options.MaxAttempts && Retryable(ex))
            {
                status?.Report(new(ProvisionPhase.Retrying, $"Verbindung unterbrochen. Versuch {attempt + 1}/{options.MaxAttempts}; vorhandene Daten bleiben erhalten.", 0, 0, attempt));
                // The pause grows linearly with the attempt and is capped at 30 seconds; e.g. a 5
                // s RetryDelay waits 5 s, 10 s, 15 s and so on.
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(30_000, options.RetryDelay.TotalMilliseconds * attempt)), ct);
            }
            attempt++;
        }
    }

    // ETag must bind to the complete source URL, not merely to the model identifier.
    private sealed record Source(string Url, long Size, string? Hash, string? Etag);

    /// <summary>
    /// Timeouts from the linked header and idle sources surface as OperationCanceledException and
    /// are retried; a null status code means a transport failure rather than an HTTP reply.
    /// </summary>
    private static bool Retryable(Exception ex) => ex is OperationCanceledException || ex is HttpRequestException http
        && (http.StatusCode is null || http.StatusCode == HttpStatusCode.RequestTimeout ||
            http.StatusCode == HttpStatusCode.TooManyRequests || (int)http.StatusCode >= 500);
}
