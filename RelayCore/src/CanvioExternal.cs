using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace RelayCore
{
    // Pure decision core of the Canvio external-service API: request building, JSON reading,
    // the client rules, and the shared rate-limit deadline. No I/O.
    public static class CanvioExternal
    {
        // Default service origin.
        public const string DefaultBase = "https://canvio.example/api/v1/external";
        public const int DefaultChunkSize = 4194304;    // 4 MiB
        public const int MinPollSec = 10;               // poll jobs every 10-30 s
        public const int MaxPollSec = 30;
        public const int MaxRetryAfterSec = 120;        // safety cap on any server-demanded wait
        public const int MaxClientRefLength = 100;      // client_ref length limit

        // Process-wide deadline (UTC ticks) from the last received Retry-After.
        // Interlocked max, never moved backwards.
        private static long _blockedUntilTicks;

        // ---- request builders -----------------------------------------------------

        // POST /uploads body. sha256Hex optional (lowercase 64-hex); omitted when empty.
        public static string BuildUploadStartJson(string fileName, long size, string sha256Hex, string contentType)
        {
            StringBuilder sb = new StringBuilder(160);
            // An empty file name is replaced with the placeholder "datei" so the field is never
            // blank.
            sb.Append("{\"file_name\":\"").Append(FileConversion.JsonEscape(string.IsNullOrEmpty(fileName) ? "datei" : fileName)).Append('"');
            sb.Append(",\"size\":").Append(size.ToString(CultureInfo.InvariantCulture));
            // Always announces DefaultChunkSize; ChunkCount must use the same size when splitting
            // the file.
            sb.Append(",\"chunk_size\":").Append(DefaultChunkSize.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(contentType))
                sb.Append(",\"content_type\":\"").Append(FileConversion.JsonEscape(contentType)).Append('"');
            if (!string.IsNullOrEmpty(sha256Hex))
                sb.Append(",\"sha256\":\"").Append(sha256Hex).Append('"');
            return sb.Append('}').ToString();
        }

        // POST /jobs body with one target. `params` is written only when there are parameters.
        // clientRef is capped at MaxClientRefLength characters.
        public static string BuildJobsJson(string uploadId, string sourceFormat,
            string targetFormat, string clientRef, System.Collections.Generic.IDictionary<string, string> parms)
        {
            StringBuilder sb = new StringBuilder(160);
            sb.Append("{\"upload_id\":\"").Append(FileConversion.JsonEscape(uploadId)).Append('"');
            if (!string.IsNullOrEmpty(sourceFormat))
                sb.Append(",\"source_format\":\"").Append(FileConversion.JsonEscape(sourceFormat)).Append('"');
            sb.Append(",\"targets\":[{\"target_format\":\"").Append(FileConversion.JsonEscape(targetFormat)).Append('"');
            if (!string.IsNullOrEmpty(clientRef))
            {
                // Truncation counts UTF-16 code units, so it can split a surrogate pair.
                string cr = clientRef.Length > MaxClientRefLength ? clientRef.Substring(0, MaxClientRefLength) : clientRef;
                sb.Append(",\"client_ref\":\"").Append(FileConversion.JsonEscape(cr)).Append('"');
            }
            if (parms != null && parms.Count > 0)
            {
                sb.Append(",\"params\":{");
                bool first = true;
                foreach (System.Collections.Generic.KeyValuePair<string, string> kv in parms)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('"').Append(FileConversion.JsonEscape(kv.Key)).Append("\":\"")
                      .Append(FileConversion.JsonEscape(kv.Value ?? "")).Append('"');
                }
                sb.Append('}');
            }
            // Closes the target object, the targets array and the root object.
            return sb.Append("}]}").ToString();
        }

        // ---- response readers -----------------------------------------------------

        public static CanvioUploadInfo ParseUpload(string json) { return TryRead<CanvioUploadInfo>(json); }
        public static CanvioJobInfo ParseJob(string json) { return TryRead<CanvioJobInfo>(json); }
        public static CanvioJobInfo ParseFirstJob(string json)
        {
            CanvioJobList list = TryRead<CanvioJobList>(json);
            return list == null || list.Jobs == null || list.Jobs.Count == 0 ? null : list.Jobs[0];
        }

        // Error envelope reader; returns the best message and sets `expected` when the
        // server reports it.
        public static string ParseError(string json, out int? expected)
        {
            expected = null;
            CanvioErrorBody b = TryRead<CanvioErrorBody>(json);
            if (b == null) return null;
            expected = b.Expected;
            // error is preferred over message; both empty gives null.
            return string.IsNullOrEmpty(b.Error) ? (string.IsNullOrEmpty(b.Message) ? null : b.Message) : b.Error;
        }

        public static bool IsTerminal(string status)
        {
            // Comparison is ordinal and case-sensitive. Any other status, including null, means
            // the job is still running.
            return status == "done" || status == "failed" || status == "cancelled";
        }

        // Client rules ---------------------------------------------------------------

        // Chunk count for a total size: max(1, ceil(size / chunkSize)). size 0 is one
        // empty chunk.
        public static int ChunkCount(long size, long chunkSize)
        {
            // A chunk size of zero or less falls back to the default, which prevents division by
            // zero.
            if (chunkSize <= 0) chunkSize = DefaultChunkSize;
            if (size <= 0) return 1;
            // Ceiling division. For example, 10 MiB at 4 MiB per chunk gives (10 + 4 - 1) / 4 = 3
            // chunks.
            return (int)((size + chunkSize - 1) / chunkSize);
        }

        // Effective wait for a 429: the header (delta seconds or HTTP-date), clamped to
        // 1..MaxRetryAfterSec. fallbackSec is used when the header is absent or unreadable.
        public static int RetryAfterSeconds(string header, DateTime nowUtc, int fallbackSec)
        {
            int wait = fallbackSec;
            if (!string.IsNullOrEmpty(header))
            {
                int delta;
                if (int.TryParse(header.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out delta))
                    wait = delta;
                else
                {
                    DateTime at;
                    if (DateTime.TryParse(header.Trim(), CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out at))
                        wait = (int)Math.Ceiling((at - nowUtc).TotalSeconds);
                }
            }
            // For example, a delta of 300 becomes 120, and 0 becomes 1.
            return Math.Max(1, Math.Min(MaxRetryAfterSec, wait));
        }

        // Poll cadence: 10 s, then 15/20/30 s, never longer than the remaining time.
        public static int PollDelaySeconds(int attempt, double remainingSec)
        {
            // Attempts 1 or below wait 10 s, attempt 2 waits 15 s, attempt 3 waits 20 s, and later
            // attempts wait 30 s.
            int nominal = attempt <= 1 ? MinPollSec : (attempt == 2 ? 15 : (attempt == 3 ? 20 : MaxPollSec));
            // A remaining time of 7.9 s gives 7, and a negative remaining time gives 0.
            return remainingSec < nominal ? (int)Math.Max(0, Math.Floor(remainingSec)) : nominal;
        }

        // Lowercase hex SHA-256 for the end-to-end check.
        public static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // A null input hashes as empty data instead of throwing.
                byte[] h = sha.ComputeHash(data ?? new byte[0]);
                StringBuilder sb = new StringBuilder(64);
                foreach (byte b in h) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        // Process-wide pause deadline (Retry-After).
        // Monotonic max: concurrent 429s extend, never shorten.
        public static void NoteRateLimited(DateTime nowUtc, int seconds)
        {
            long candidate = nowUtc.AddSeconds(seconds).Ticks;
            long seen;
            do
            {
                seen = Interlocked.Read(ref _blockedUntilTicks);
                // An equal or later deadline is already in place; a shorter wait never replaces
                // it.
                if (seen >= candidate) return;
            } while (Interlocked.CompareExchange(ref _blockedUntilTicks, candidate, seen) != seen);
        }

        public static TimeSpan RateLimitRemaining(DateTime nowUtc)
        {
            long until = Interlocked.Read(ref _blockedUntilTicks);
            // Returns zero once the deadline has passed or after a reset; it is never negative.
            return until <= nowUtc.Ticks ? TimeSpan.Zero : TimeSpan.FromTicks(until - nowUtc.Ticks);
        }

        // Drop the pause deadline.
        public static void ResetRateLimit()
        {
            Interlocked.Exchange(ref _blockedUntilTicks, 0);
        }

        private static T TryRead<T>(string json) where T : class
        {
            // Only JSON objects are deserialized; arrays, plain text and HTML error pages give
            // null.
            if (string.IsNullOrEmpty(json) || json.TrimStart().Length == 0 || json.TrimStart()[0] != '{') return null;
            try { return Json.Deserialize<T>(json); }
            catch { return null; }
        }
    }
}
