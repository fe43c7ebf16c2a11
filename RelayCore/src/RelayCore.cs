/*
 * Implements a client for a remote file-conversion service, plus small helpers for a relay that
 * forwards model requests. The client works through an injected transport delegate: Upload sends a
 * file in chunks, CreateJob starts a conversion for the returned upload id, WaitForJob polls that
 * job, and GetResult downloads the output. Every request passes through one Send loop, which waits
 * out a rate-limit block kept through CanvioExternal, clips timeouts to the caller's deadline and
 * turns exceptions into status-0 responses. Each public client call first clears LastError and
 * sets it when it fails. The other types parse "auto:" model categories, read a JSON extraction
 * document into text with a list of gaps, name and register calling programs, spot
 * context-overflow errors, write diagnostic frames as one-line JSON, and describe file attachments
 * found inside a request body.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
namespace RelayCore
{
    /// <summary>HTTP-Client fuer den Cloud-Dateikonverter.</summary>
    public sealed class CanvioClient
    {
        /// <summary>
        /// Retries for one chunk after a 502 or a status-0 failure, reset after each chunk that
        /// succeeds; the waits grow as 1, 2 and 3 seconds.
        /// </summary>
        private const int MaxChunkRetries = 3;
        /// <summary>
        /// Counts 409 resyncs over the whole upload and is never reset, so at most three resyncs
        /// happen per Upload call.
        /// </summary>
        private const int MaxResyncs = 3;
        /// <summary>
        /// Send's loop runs attempts 0 through 5, so one logical request reaches the transport at
        /// most six times when every answer is 429.
        /// </summary>
        private const int MaxRateLimitWaits = 5;
        /// <summary>
        /// Consecutive tolerated poll failures in WaitForJob; any successful poll resets the count.
        /// </summary>
        private const int MaxPollFailures = 3;
        private readonly CanvioTransport _send;
        /// <summary>
        /// Waiting and the clock are replaceable delegates, so every sleep and deadline check in
        /// the class goes through these two fields.
        /// </summary>
        private readonly Action<int> _sleepMs;
        private readonly Func<DateTime> _now;
        public CanvioClient(CanvioTransport transport, Action<int> sleepMs = null, Func<DateTime> utcNow = null)
        {
            if (transport == null) throw new ArgumentNullException("transport");
            _send = transport;
            _sleepMs = sleepMs ?? delegate(int ms) { Thread.Sleep(ms); };
            _now = utcNow ?? delegate { return DateTime.UtcNow; };
        }

        /// <summary>
        /// Holds the message from the most recent public call; a message has the step name first,
        /// as built by Fail.
        /// </summary>
        public string LastError { get; private set; }
        /// <summary>
        /// Number of chunks confirmed so far; after a resync it keeps the old value until the next
        /// chunk succeeds.
        /// </summary>
        public int LastChunkCount { get; private set; }
        /// <summary>
        /// Returns the server's upload id, or null with LastError set; a null data array fails
        /// before any request is sent.
        /// </summary>
        public string Upload(byte[] data, string fileName, string contentType,
                             DateTime deadlineUtc)
        {
            LastError = null;
            LastChunkCount = 0;
            if (data == null) { LastError = "keine Daten"; return null; }

            // The SHA-256 of the whole file goes into the start request and is sent again in the
            // complete request.
            string hash = CanvioExternal.Sha256Hex(data);
            CanvioResponse r = Send("POST", "/uploads",
                Utf8(CanvioExternal.BuildUploadStartJson(fileName, data.Length,
                                                         hash, contentType)), "application/json", 30, deadlineUtc);
            if (!r.Ok) return Fail("Upload-Start", r);
            CanvioUploadInfo up = CanvioExternal.ParseUpload(r.Text);
            // A start response without upload_id ends the upload, because every later path is
            // built from that id.
            if (up == null || string.IsNullOrEmpty(up.UploadId))
            {
                LastError = "Upload-Start: Antwort ohne upload_id"; return null;
            }

            // The server's chunk size and chunk count take precedence; only values of zero or less
            // fall back to local defaults.
            long cs = up.ChunkSize > 0 ? up.ChunkSize : CanvioExternal.DefaultChunkSize;
            int total = up.TotalChunks > 0 ? up.TotalChunks
                        : CanvioExternal.ChunkCount(data.Length, cs);
            string basePath = "/uploads/" + Uri.EscapeDataString(up.UploadId);
            int pos = 0, chunkTries = 0, resyncs = 0;
            while (pos < total)
            {
                // pos is int and cs is long, so the product is computed as long and large files
                // don't overflow the offset.
                long off = pos * cs;
                // Only the last chunk is shorter: with cs 1,000,000 and 2,500,000 bytes, chunk 2
                // starts at 2,000,000 and carries 500,000 bytes.
                int len = (int)Math.Min(cs, data.Length - off);
                if (len < 0) len = 0;
                byte[] part = new byte[len];
                Buffer.BlockCopy(data, (int)off, part, 0, len);
                r = Send("PUT", basePath + "/chunks/" + pos.ToString(CultureInfo.InvariantCulture),
                         part, "application/octet-stream", 120, deadlineUtc);
                // A confirmed chunk moves on to the next index and clears the retry count for it.
                if (r.Ok) { pos++; chunkTries = 0; LastChunkCount = pos; continue; }

                // 502 and status 0, which covers transport exceptions and deadline returns from
                // Send, are retried on the same chunk; with && short-circuiting, the count only
                // grows for those statuses.
                if ((r.Status == 502 || r.Status == 0) && ++chunkTries <= MaxChunkRetries
                    && !Expired(deadlineUtc))
                { _sleepMs(1000 * chunkTries); continue; }

                // On 409 the server's received-chunk count decides where to continue; a value
                // outside 0..total, or a failed status request, ends the upload.
                if (r.Status == 409 && ++resyncs <= MaxResyncs && !Expired(deadlineUtc))
                {
                    CanvioResponse s = Send("GET", basePath, null, null, 20, deadlineUtc);
                    CanvioUploadInfo fresh = s.Ok ? CanvioExternal.ParseUpload(s.Text) : null;
                    if (fresh != null && fresh.Received >= 0 && fresh.Received <= total)
                    {
                        // Setting pos to total ends the loop, so a server reporting every chunk as
                        // received moves straight to the complete request.
                        pos = fresh.Received; chunkTries = 0; continue;
                    }
                }
                // Builds a message such as "Stück 3/10: HTTP 500 ..." and returns null.
                return Fail("Stück " + pos + "/" + total, r);
            }

            // The complete request only happens after every chunk index below total has been
            // confirmed or skipped by a resync.
            r = Send("POST", basePath + "/complete",
                     Utf8("{\"sha256\":\"" + hash + "\"}"), "application/json", 60, deadlineUtc);
            if (!r.Ok) return Fail("Upload-Abschluss", r);
            return up.UploadId;
        }

        /// <summary>Job anlegen. Null bei Misserfolg (LastError gesetzt).</summary>
        public CanvioJobInfo CreateJob(string uploadId, string sourceFormat, string targetFormat,
                                       string clientRef, IDictionary<string, string> parms,
                                       DateTime deadlineUtc)
        {
            LastError = null;
            CanvioResponse r = Send("POST", "/jobs",
                Utf8(CanvioExternal.BuildJobsJson(uploadId, sourceFormat, targetFormat,
                                                  clientRef, parms)), "application/json", 30, deadlineUtc);
            // Fail always returns null; it is called here only for the LastError message it sets.
            if (!r.Ok) { Fail("Job anlegen", r); return null; }
            CanvioJobInfo job = CanvioExternal.ParseFirstJob(r.Text);
            // Both an unparsable body and a job without an id count as failure.
            if (job == null || string.IsNullOrEmpty(job.Id))
            { LastError = "Job anlegen: Antwort ohne Job-Id"; return null; }
            return job;
        }

        /// <summary>
        /// Asks once for the job's state; a readable response is returned even if the job is still
        /// running.
        /// </summary>
        public CanvioJobInfo GetJob(string jobId, DateTime deadlineUtc)
        {
            LastError = null;
            CanvioResponse r = Send("GET", "/jobs/" + Uri.EscapeDataString(jobId), null, null, 20, deadlineUtc);
            if (!r.Ok) { Fail("Status", r); return null; }
            CanvioJobInfo job = CanvioExternal.ParseJob(r.Text);
            if (job == null) LastError = "Status: Antwort unlesbar";
            return job;
        }

        /// <summary>
        /// Returns the terminal job when one is seen, otherwise the last readable state, which may
        /// be null, with LastError describing why it stopped.
        /// </summary>
        public CanvioJobInfo WaitForJob(string jobId, DateTime deadlineUtc)
        {
            LastError = null;
            CanvioJobInfo latest = null;
            int failures = 0;
            int polls = 0;
            while (true)
            {
                // VOR der naechsten Nachfrage entscheiden, ob noch Zeit ist.
                int wait = CanvioExternal.PollDelaySeconds(polls, (deadlineUtc - _now()).TotalSeconds);
                if (wait <= 0) break;
                _sleepMs(wait * 1000);
                CanvioResponse r = Send("GET", "/jobs/" + Uri.EscapeDataString(jobId), null, null, 20,
                            deadlineUtc);
                // A successful but unreadable body counts as a success for the failure counter but
                // leaves latest unchanged.
                if (r.Ok)
                {
                    failures = 0;
                    CanvioJobInfo job = CanvioExternal.ParseJob(r.Text);
                    if (job != null)
                    {
                        latest = job;
                        if (CanvioExternal.IsTerminal(job.Status)) return job;
                    }
                }
                else if (!(r.Status == 0 || r.Status >= 500 || r.Status == 429)
                         || ++failures >= MaxPollFailures)
                {
                    Fail("Status", r); return latest;
                }
                // Counted after every poll that doesn't return or stop, so successful and
                // tolerated failed polls both lengthen later delays.
                polls++;
            }
            // Reached only by the deadline break; a null status shows as "?" in the message.
            if (latest == null || !CanvioExternal.IsTerminal(latest.Status))
                LastError = "Frist abgelaufen, Job " + ((latest != null ? latest.Status : null) ?? "?");
            return latest;
        }

        /// <summary>Ergebnis laden. Null bei Misserfolg.</summary>
        public byte[] GetResult(string jobId, DateTime deadlineUtc)
        {
            LastError = null;
            CanvioResponse r = Send("GET", "/jobs/" + Uri.EscapeDataString(jobId) + "/result", null, null, 120, deadlineUtc);
            if (!r.Ok) { Fail("Ergebnis", r); return null; }
            // An empty body becomes an empty array, so null from GetResult always means failure.
            return r.Body ?? new byte[0];
        }

        /// <summary>
        /// Wraps one transport call with rate-limit waiting, deadline clipping and 429 retries;
        /// callers see a 429 only when those retries ran out or the block outlasts the deadline.
        /// </summary>
        private CanvioResponse Send(string method, string path, byte[] body,
                                    string contentType, int timeoutSec, DateTime deadlineUtc)
        {
            CanvioResponse last = null;
            for (int attempt = 0; attempt <= MaxRateLimitWaits; attempt++)
            {
                // The remaining block is read through CanvioExternal, so a 429 seen by one request
                // delays the following ones too.
                TimeSpan wait = CanvioExternal.RateLimitRemaining(_now());
                if (wait > TimeSpan.Zero)
                {
                    // When the block would reach the deadline, the previous response is returned,
                    // or a synthetic 429 if there was none yet.
                    if (_now() + wait >= deadlineUtc)
                        return last ?? new CanvioResponse { Status = 429, TransportError = "Ratenlimit, Sperre reicht über die Frist" };
                    _sleepMs((int)Math.Ceiling(wait.TotalMilliseconds));
                }
                double secLeft = (deadlineUtc - _now()).TotalSeconds;
                if (secLeft <= 0) return last ?? new CanvioResponse { Status = 0, TransportError = "Frist abgelaufen" };
                // The transport timeout is the smaller of the step's limit and the rounded-up
                // seconds left, but at least 1: with 120 and 45.3 left it is 46, with 0.2 left it
                // is 1.
                int timeout = (int)Math.Max(1, Math.Min(timeoutSec, Math.Ceiling(secLeft)));
                try { last = _send(method, path, body, contentType, timeout); }
                catch (Exception e) { last = new CanvioResponse { Status = 0, TransportError = e.Message }; }
                if (last == null) last = new CanvioResponse { Status = 0, TransportError = "keine Antwort" };
                if (last.Status != 429) return last;
                // Records the block from the Retry-After value before the next attempt, whose wait
                // check then sleeps through it.
                CanvioExternal.NoteRateLimited(_now(), CanvioExternal.RetryAfterSeconds(last.RetryAfter,
                                                                 _now(), 10));
            }
            // Reached only when every attempt got 429; the last 429 response is returned.
            return last;
        }
        private string Fail(string step, CanvioResponse r)
        {
            // With a status, the message comes from the response body; without one, from the
            // transport error.
            string err = r.Status != 0 ? CanvioExternal.ParseError(r.Text, out _) : (r.TransportError ?? "keine Antwort");
            // Status 503 with error "busy" in step "Status" gives "Status: HTTP 503 busy"; with
            // status 0 it gives "Status: " followed by the transport message.
            LastError = step + ": " + (r.Status == 0 ? "" : "HTTP " + r.Status + (err != null ? " " : "")) + err;
            return null;
        }
        /// <summary>
        /// The deadline counts as passed once the clock reaches it, not only after.
        /// </summary>
        private bool Expired(DateTime deadlineUtc) { return _now() >= deadlineUtc; }
        private static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes(s); }
    }
}
namespace RelayCore
{
    /// <summary>
    /// Modell-Kategorien: "auto:&lt;kategorie&gt;" im Modellfeld <c>model</c>.
    /// </summary>
    public static class Categories
    {
        /// <summary>
        /// The prefix is matched case-insensitively, so "AUTO:code" is also a category.
        /// </summary>
        public const string Prefix = "auto:";
        /// <summary>
        /// Names and Ids list the same four categories in the same order; "uncensored" appears only
        /// in the two pattern tables.
        /// </summary>
        public static readonly string[] Names = { "code", "chat", "vision", "image" };
        public static readonly string[] Ids = { "auto:code", "auto:chat", "auto:vision", "auto:image" };
        /// <summary>
        /// Keys ignore case; values are '*' wildcard patterns, and only the first one is used by
        /// FallbackPattern.
        /// </summary>
        private static readonly Dictionary<string, string[]> _defaults =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                { "code", new string[] { "*qwen3.8-27b*" } },
                { "chat", new string[] { "*qwen3.6-35b-a3b*" } },
                { "vision", new string[] { "*qwen3.6-35b-a3b*" } },
                { "image", new string[] { "*qwen3.8-27b*" } },
                { "uncensored", new string[] { "*uncen*" } },
            };

        /// <summary>
        /// The order of each list is the ranking used by PreferredRank: index 0 is preferred.
        /// </summary>
        private static readonly Dictionary<string, string[]> _acceptable =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                { "code", new string[] { "*qwen3.8-27b*", "*qwen3.6-35b-a3b*" } },
                { "chat", new string[] { "*qwen3.6-35b-a3b*", "*qwen3.8-27b*" } },
                { "vision", new string[] { "*qwen3.6-35b-a3b*" } },
                { "image", new string[] { "*qwen3.8-27b*" } },
                { "uncensored", new string[] { "*uncen*" } },
            };

        /// <summary>
        /// Requires at least one character after the prefix, so "auto:" alone is not a category.
        /// </summary>
        public static bool IsCategory(string model)
        {
            return !string.IsNullOrEmpty(model)
                   && model.Length > Prefix.Length
                   && model.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>"auto:code" -> "code"; alles andere null.</summary>
        public static string ParseCategory(string model)
        {
            if (!IsCategory(model)) return null;
            // "auto: Code " gives "code"; a suffix of only spaces passes IsCategory but yields
            // null here.
            string c = model.Substring(Prefix.Length).Trim().ToLowerInvariant();
            return c.Length == 0 ? null : c;
        }

        /// <summary>Muster einer Kategorie. Unbekannt: leer.</summary>
        public static string[] DefaultPatterns(string category)
        {
            // Accepts "auto:code" as well as a bare "code"; the clone keeps callers from changing
            // the shared static arrays.
            string c = ParseCategory(category) ?? (category ?? "").Trim().ToLowerInvariant();
            string[] p;
            return !string.IsNullOrEmpty(c) && _defaults.TryGetValue(c, out p) && p != null
                ? (string[])p.Clone() : new string[0];
        }

        /// <summary>
        /// Erstes Standardmuster einer <c>auto:</c>-Angabe ohne Sternchen; sonst der
        /// Modellname unveraendert.
        /// </summary>
        public static string FallbackPattern(string model)
        {
            if (string.IsNullOrEmpty(model)) return model;
            // Plain model names and unknown categories such as "auto:foo" come back unchanged.
            if (ParseCategory(model) == null)
                return model; // normaler Modellname
            string[] d = DefaultPatterns(ParseCategory(model));
            if (d.Length == 0 || string.IsNullOrEmpty(d[0])) return model;
            // Strips the surrounding asterisks from the first default pattern, so a pattern
            // "*abc*" gives "abc".
            return d[0].Trim().Trim('*');
        }

        /// <summary>
        /// Same normalization as in DefaultPatterns: a prefixed or bare category, lowercased, with
        /// null for empty.
        /// </summary>
        private static string NormalizeCat(string category)
        {
            string c = ParseCategory(category) ?? (category ?? "").Trim().ToLowerInvariant();
            return string.IsNullOrEmpty(c) ? null : c;
        }

        /// <summary>
        /// Freigabeliste einer Kategorie. Unbekannt: leer.
        /// </summary>
        public static string[] AcceptableModels(string category)
        {
            string c = NormalizeCat(category);
            string[] p;
            return c != null && _acceptable.TryGetValue(c, out p) && p != null
                ? (string[])p.Clone() : new string[0];
        }

        /// <summary>
        /// Rang eines Modells innerhalb der Kategorie-Freigabeliste. -1: Modell nicht
        /// freigegeben.
        /// </summary>
        public static int PreferredRank(string category, string modelId)
        {
            // The rank is the index of the first matching pattern: for "chat", a model matching
            // only the second entry gets 1, and a missing id or unknown category gives -1.
            if (string.IsNullOrEmpty(modelId)) return -1;
            string[] lst = AcceptableModels(category);
            for (int i = 0; i < lst.Length; i++)
                if (Wildcard.MatchesWildcard(lst[i], modelId)) return i;
            return -1;
        }

    }
}
namespace RelayCore
{
    /// <summary>
    /// Data-contract types for the extraction document; member names match the JSON keys, and
    /// nullable PageCount stays null when the key is absent.
    /// </summary>
    [DataContract]
    public sealed class CinfoExtraction
    {
        [DataMember(Name = "status")] public string Status { get; set; }
        [DataMember(Name = "page_count")] public int? PageCount { get; set; }
    }

    [DataContract]
    public sealed class CinfoContent
    {
        [DataMember(Name = "text")] public string Text { get; set; }
    }

    [DataContract]
    public sealed class CinfoLimits
    {
        [DataMember(Name = "truncated")] public bool Truncated { get; set; }
        [DataMember(Name = "original_chars")] public long OriginalChars { get; set; }
        [DataMember(Name = "max_chars")] public long MaxChars { get; set; }
    }

    [DataContract]
    public sealed class CinfoDoc
    {
        [DataMember(Name = "schema_version")] public string SchemaVersion { get; set; }
        [DataMember(Name = "family")] public string Family { get; set; }
        [DataMember(Name = "extraction")] public CinfoExtraction Extraction { get; set; }
        [DataMember(Name = "content")] public CinfoContent Content { get; set; }
        [DataMember(Name = "limits")] public CinfoLimits Limits { get; set; }
        [DataMember(Name = "warnings")] public List<string> Warnings { get; set; }
    }

    /// <summary>Text aus einem cinfo-Dokument plus ALLE Luecken, gezaehlt.</summary>
    public sealed class ConvertedText
    {
        /// <summary>
        /// Text holds the normalized text; Missing collects every note about lost or shortened
        /// content, and Complete means there are none.
        /// </summary>
        public string Text;
        public readonly List<string> Missing = new List<string>();
        public bool Complete { get { return Missing.Count == 0; } }
    }

    public static class Cinfo
    {
        /// <summary>null, wenn das kein cinfo-Dokument ist.</summary>
        public static CinfoDoc Parse(string json)
        {
            // Empty input and anything not starting with '{' after leading whitespace are rejected
            // before deserializing.
            if (string.IsNullOrEmpty(json)) return null;
            // Was nicht mit einem JSON-Objekt beginnt, ist kein cinfo-Dokument.
            string t = json.TrimStart();
            if (t.Length == 0 || t[0] != '{') return null;
            try
            {
                CinfoDoc d = Json.Deserialize<CinfoDoc>(json);
                // A document without "extraction" is not treated as one, and any deserialization
                // exception also gives null.
                return d != null && d.Extraction != null ? d : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Text aus einem cinfo-Dokument; null, wenn keiner gelesen wurde. Teilergebnisse
        /// und Kuerzungen werden in <see cref="ConvertedText.Missing"/> vermerkt.
        /// </summary>
        public static ConvertedText ToText(CinfoDoc d)
        {
            // Only status "ok" or "partial", ignoring case, yields text; every other status means
            // nothing was read.
            if (d == null || d.Extraction == null) return null;
            string status = (d.Extraction.Status ?? "").ToLowerInvariant();
            if (status != "ok" && status != "partial") return null;
            string text = d.Content != null ? d.Content.Text : null;
            if (string.IsNullOrEmpty(text)) return null;
            // CRLF becomes LF and the text is trimmed; text of only whitespace therefore also
            // returns null.
            ConvertedText c = new ConvertedText { Text = text.Replace("\r\n", "\n").Trim() };
            if (c.Text.Length == 0) return null;
            // For a partial result, each non-empty warning becomes a note without its trailing
            // period, and one generic note is added only when none was usable.
            if (status == "partial")
            {
                bool detailed = false;
                if (d.Warnings != null)
                    foreach (string w in d.Warnings)
                        if (!string.IsNullOrEmpty(w))
                        {
                            c.Missing.Add("conversion service: " + w.Trim().TrimEnd('.'));
                            detailed = true;
                        }
                if (!detailed)
                    c.Missing.Add("the conversion service could read only part of the file (no details given)");
            }
            // Checked for "ok" and "partial" alike: max 50000 of 120000 gives "...shortened the
            // text to 50000 of 120000 characters".
            if (d.Limits != null && d.Limits.Truncated)
                c.Missing.Add("the conversion service shortened the text to " + d.Limits.MaxChars
                              + " of " + d.Limits.OriginalChars + " characters");
            return c;
        }

    }
}
namespace RelayCore
{
    /// <summary>
    /// Kennung des anfragenden Programms aus den Anfrage-Headern: X-Title,
    /// X-Client, sonst User-Agent.
    /// </summary>
    public static class ClientIdentity
    {
        /// <summary>Gibt das Programm sich zu erkennen?</summary>
        public static bool IsIdentified(IDictionary<string, string> headers)
        {
            // User-Agent alone does not count as identification, although AppLabel falls back to
            // it.
            return HasNonEmpty(headers, "X-Title") || HasNonEmpty(headers, "X-Client");
        }

        /// <summary>
        /// Anzeige-Name ("programm/version"), nie null.
        /// </summary>
        public static string AppLabel(IDictionary<string, string> headers)
        {
            // A whitespace-only X-Title falls through to X-Client.
            string name = Get(headers, "X-Title");
            if (string.IsNullOrWhiteSpace(name)) name = Get(headers, "X-Client");
            if (!string.IsNullOrWhiteSpace(name))
            {
                string ver = Get(headers, "X-Client-Version");
                // X-Client "tool" with X-Client-Version "2.1" gives "tool/2.1"; without a version
                // only the trimmed name is returned.
                return string.IsNullOrWhiteSpace(ver) ? name.Trim() : name.Trim() + "/" + ver.Trim();
            }
            string ua = Get(headers, "User-Agent");
            // Without a name the label is "ua:" plus at most the first 60 characters of the
            // trimmed User-Agent.
            if (!string.IsNullOrWhiteSpace(ua)) return "ua:" + Clip(ua.Trim(), 60);
            return "(anonym)";
        }

        private static bool HasNonEmpty(IDictionary<string, string> h, string name)
        {
            return !string.IsNullOrWhiteSpace(Get(h, name));
        }
        /// <summary>
        /// Scans the dictionary in order with a case-insensitive name match and returns the first
        /// hit, independent of the dictionary's own comparer.
        /// </summary>
        private static string Get(IDictionary<string, string> h, string name)
        {
            if (h == null) return null;
            foreach (KeyValuePair<string, string> kv in h)
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }
        private static string Clip(string s, int n) { return s != null && s.Length > n ? s.Substring(0, n) : s; }
    }
}
namespace RelayCore
{
    /// <summary>
    /// Selbstregistrierung: Ein Programm nennt sich EINMAL (Titel, Autor, Zweck,
    /// Beschreibung), bekommt einen Schlüssel und sendet ihn künftig mit JEDER
    /// Anfrage als "Authorization: Bearer".
    ///
    /// Eine bereits bekannte Kennung erzeugt keinen zweiten Eintrag und bekommt ihren
    /// Schlüssel nicht noch einmal.
    /// </summary>
    public static class ClientRegistry
    {
        /// <summary>
        /// Validate checks this length for every field, required or optional.
        /// </summary>
        public const int MaxField = 400;      // Zeichen je Textfeld
        /// <summary>
        /// Register refuses new entries once the list holds this many.
        /// </summary>
        public const int MaxEntries = 10000;  // Obergrenze der Einträge

        /// <summary>
        /// 32 random bytes give 43 Base64url characters without padding, so keys are "sk-" plus 43
        /// characters.
        /// </summary>
        public static string GenerateKey()
        {
            byte[] b = new byte[32];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return "sk-" + Base64Url(b);
        }

        /// <summary>
        /// 8 random bytes as lowercase hex give "c_" followed by 16 characters.
        /// </summary>
        public static string NewId()
        {
            byte[] b = new byte[8];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
            StringBuilder sb = new StringBuilder("c_");
            for (int i = 0; i < b.Length; i++) sb.Append(b[i].ToString("x2"));
            return sb.ToString();
        }

        /// <summary>Kennung ohne Groß-/Kleinschreibung und ohne Rand-Leerzeichen.</summary>
        public static string IdentityOf(string title, string author)
        {
            return Norm(title) + "\u0001" + Norm(author);
        }
        private static string Norm(string s) { return (s ?? "").Trim().ToLowerInvariant(); }

        /// <summary>Prüft die Felder. Gibt die Fehlermeldung zurück, sonst null.</summary>
        public static string Validate(string title, string author, string purpose, string description,
                                      string url, string exe)
        {
            // Title, author and purpose must contain non-whitespace; description, url and exe may
            // be null or empty but still obey the length limit.
            if (string.IsNullOrWhiteSpace(title)) return "Feld 'title' fehlt.";
            if (string.IsNullOrWhiteSpace(author)) return "Feld 'author' fehlt.";
            if (string.IsNullOrWhiteSpace(purpose)) return "Feld 'purpose' fehlt.";
            if (TooLong(title) || TooLong(author) || TooLong(purpose) || TooLong(description)
                || TooLong(url) || TooLong(exe))
                return "Ein Feld ueberschreitet " + MaxField + " Zeichen.";
            return null;
        }
        private static bool TooLong(string s) { return s != null && s.Length > MaxField; }

        /// <summary>
        /// key holds the secret that FindByKey compares against the bearer value of later requests.
        /// </summary>
        public class Entry
        {
            public string id { get; set; }
            public string key { get; set; }
            public string createdUtc { get; set; }
            public string title { get; set; }
            public string author { get; set; }
            public string purpose { get; set; }
            public string description { get; set; }
            public string url { get; set; }
            public string exe { get; set; }
            public string ip { get; set; }
        }

        /// <summary>
        /// Legt einen neuen Eintrag an, wenn die Kennung noch unbekannt ist. Gibt den Eintrag zurück
        /// und in <paramref name="created"/>, ob er NEU ist. Null mit <paramref name="error"/> bei ungültigen
        /// Feldern oder bekannter Kennung (die Liste wird dann NICHT geändert).
        /// </summary>
        public static Entry Register(List<Entry> list, string title, string author, string purpose,
                                     string description, string url, string exe, string ip,
                                     DateTime nowUtc, out bool created, out string error)
        {
            created = false;
            // Checks run in order: fields, missing list, known identity, capacity; a known
            // identity is reported even when the list is full.
            error = Validate(title, author, purpose, description, url, exe);
            if (error != null) return null;
            if (list == null) { error = "Registry nicht verfuegbar."; return null; }

            // Identity ignores case and edge spaces, so " My App " by "Bob" matches "my app" by
            // "bob".
            string id = IdentityOf(title, author);
            for (int i = 0; i < list.Count; i++)
            {
                Entry e = list[i];
                // Bereits bekannt: der bestehende Schlüssel bleibt gültig, wird aber nicht noch
                // einmal herausgegeben, sonst bekäme ihn jeder, der Titel und Autor kennt.
                if (e != null && IdentityOf(e.title, e.author) == id)
                {
                    error = "Kennung bereits registriert.";
                    return null;
                }
            }
            if (list.Count >= MaxEntries)
            {
                error = "Registry voll (" + MaxEntries + ").";
                return null;
            }
            Entry n = new Entry
            {
                id = NewId(),
                key = GenerateKey(),
                createdUtc = nowUtc.ToString("o"),
                title = (title ?? "").Trim(),
                author = (author ?? "").Trim(),
                purpose = (purpose ?? "").Trim(),
                description = (description ?? "").Trim(),
                url = (url ?? "").Trim(),
                exe = (exe ?? "").Trim(),
                ip = ip,
            };
            // The caller's list is changed only here, after every check has passed.
            list.Add(n);
            created = true;
            return n;
        }

        /// <summary>Findet den Eintrag zu einem Schlüssel (null, wenn keiner passt/leer).</summary>
        public static Entry FindByKey(List<Entry> list, string key)
        {
            if (list == null || string.IsNullOrEmpty(key)) return null;
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null && list[i].key == key) return list[i];
            return null;
        }

        /// <summary>
        /// Holt den Schlüssel aus "Authorization: Bearer X". Null, wenn nicht vorhanden
        /// oder leer.
        /// </summary>
        public static string ExtractBearer(string authorizationHeader)
        {
            if (string.IsNullOrEmpty(authorizationHeader)) return null;
            string a = authorizationHeader.Trim();
            // "Bearer abc" gives "abc"; a header without the prefix is returned whole after
            // trimming.
            if (a.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) a = a.Substring(7).Trim();
            return a.Length == 0 ? null : a;
        }

        private static string Base64Url(byte[] b)
        {
            // Maps standard Base64 to the URL-safe alphabet and drops padding, so keys contain
            // only letters, digits, '-' and '_'.
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
namespace RelayCore
{
    /// <summary>
    /// Erkennt Fehlerantworten, nach denen die Anfrage den Kontext des Modells
    /// ueberschreitet.
    /// </summary>
    public static class ContextOverflow
    {
        /// <summary>
        /// Matches either error code as a quoted JSON string; the opening quote must not follow a
        /// backslash, so a code quoted inside another escaped string value doesn't match.
        /// </summary>
        private static readonly Regex _codeRx = new Regex(
            "(?<!\\\\)\"(context_length_exceeded|exceed_context_size_error)\"",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static bool IsOverflow(string body)
        {
            if (string.IsNullOrEmpty(body)) return false;
            // Besides the two codes, two plain-text phrases count anywhere in the body, ignoring
            // case.
            return _codeRx.IsMatch(body)
                || Contains(body, "tokens to keep from the initial prompt is greater than the context length")
                || Contains(body, "exceeds the available context size");
        }
        private static bool Contains(string s, string sub)
        {
            return s.IndexOf(sub, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
namespace RelayCore
{
    /// <summary>
    /// Einheitlicher, selbst-beschreibender Diagnoserahmen für ALLE Module.
    ///
    /// Der Inhalt gehört in den Parametersatz (<see cref="DiagnosticFrame.Data"/>)
    /// bzw. in den verschachtelten Rahmen (<see cref="Inner"/>).
    /// </summary>
    public sealed class DiagnosticFrame
    {
        /// <summary>
        /// Written as the "v" member first in every frame, nested ones included.
        /// </summary>
        public const int Schema = 1;

        public string Module;
        public string InstanceId;
        public string Status;
        public string Code;
        public string Message;
        /// <summary>
        /// Set at construction; WriteTo converts it to UTC before formatting.
        /// </summary>
        public DateTime TimestampUtc;
        /// <summary>
        /// Created on the first With call with ordinal keys; while null or empty, no "data" member
        /// is written.
        /// </summary>
        public Dictionary<string, string> Data;
        public DiagnosticFrame Inner;

        public DiagnosticFrame() { TimestampUtc = DateTime.UtcNow; }

        public DiagnosticFrame(string module, string instanceId, string status, string code,
                               string message)
        {
            Module = module; InstanceId = instanceId; Status = status; Code = code; Message = message;
            TimestampUtc = DateTime.UtcNow;
        }

        /// <summary>Parametersatz - der einzige Ort für Inhalt.</summary>
        public DiagnosticFrame With(string key, string value)
        {
            // Empty keys are ignored and a repeated key overwrites the earlier value; returns this
            // so calls can be chained.
            if (string.IsNullOrEmpty(key)) return this;
            if (Data == null) Data = new Dictionary<string, string>(StringComparer.Ordinal);
            Data[key] = value;
            return this;
        }

        /// <summary>Verschachtelt einen inneren Rahmen.</summary>
        public DiagnosticFrame Wrapping(DiagnosticFrame inner) { Inner = inner; return this; }

        /// <summary>Ein Rahmen als einzeiliges JSON.</summary>
        public string ToJson()
        {
            StringBuilder sb = new StringBuilder(160);
            WriteTo(sb);
            return sb.ToString();
        }

        private void WriteTo(StringBuilder sb)
        {
            // Produces e.g. {"v":1,"module":"m","status":"ok","ts":"...","data":{"k":"v"}}; null
            // fields are omitted, empty strings are written as "".
            sb.Append("{\"v\":").Append(Schema);
            AppendField(sb, "module", Module);
            AppendField(sb, "instanceId", InstanceId);
            AppendField(sb, "status", Status);
            AppendField(sb, "code", Code);
            AppendField(sb, "message", Message);
            sb.Append(",\"ts\":\"")
              .Append(TimestampUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture))
              .Append('"');
            if (Data != null && Data.Count > 0)
            {
                sb.Append(",\"data\":{");
                bool first = true;
                foreach (KeyValuePair<string, string> kv in Data)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // A null value is written as an empty string, because Esc turns null into "".
                    sb.Append('"').Append(Esc(kv.Key)).Append("\":\"").Append(Esc(kv.Value)).Append('"');
                }
                sb.Append('}');
            }
            if (Inner != null)
            {
                sb.Append(",\"inner\":");
                // The inner frame is written recursively through the same method, so it carries
                // its own "v" and timestamp.
                Inner.WriteTo(sb);
            }
            sb.Append('}');
        }

        private static void AppendField(StringBuilder sb, string key, string value)
        {
            if (value == null) return;
            sb.Append(",\"").Append(key).Append("\":\"").Append(Esc(value)).Append('"');
        }

        /// <summary>JSON-Text escapen.</summary>
        private static string Esc(string s)
        {
            // A builder is created only at the first character that needs escaping, and the
            // untouched prefix is copied then; strings without such characters are returned as
            // they are.
            if (string.IsNullOrEmpty(s)) return s ?? "";
            StringBuilder sb = null;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                string rep = null;
                switch (c)
                {
                    case '"': rep = "\\\""; break;
                    case '\\': rep = "\\\\"; break;
                    case '\n': rep = "\\n"; break;
                    case '\r': rep = "\\r"; break;
                    case '\t': rep = "\\t"; break;
                    case '\b': rep = "\\b"; break;
                    case '\f': rep = "\\f"; break;
                    default:
                        if (c < 0x20) rep = "\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture);
                        break;
                }
                if (rep != null)
                {
                    if (sb == null) { sb = new StringBuilder(s.Length + 8); sb.Append(s, 0, i); }
                    sb.Append(rep);
                }
                else if (sb != null) sb.Append(c);
            }
            return sb == null ? s : sb.ToString();
        }
    }
}
namespace RelayCore
{

    /// <summary>
    /// Eine im Anfragetext erkannte Datei.
    /// </summary>
    public sealed class FilePart
    {
        /// <summary>
        /// The whole request text; Start, End, DataStart, DataEnd and ContentStart are offsets into
        /// it.
        /// </summary>
        private readonly string _text;

        internal FilePart(string text, int start, int end, bool anthropic,
                          int dataStart, int dataEnd, string mediaType, string fileName, bool plainTextSource)
        {
            _text = text;
            Start = start; End = end; IsAnthropic = anthropic;
            DataStart = dataStart; DataEnd = dataEnd;
            // The file name arrives still JSON-escaped and is unescaped once here.
            FileName = fileName == null ? null : FileConversion.JsonUnescape(fileName);

            // Only non-Anthropic parts are read as data URLs: "data:image/png;base64,AAAA" gives
            // media type "image/png", IsBase64 true and content after the comma.
            if (!anthropic && ImagePart.StartsWith(text, dataStart, dataEnd, "data:"))
            {
                // data:-URL: Medientyp vor dem Komma, ";base64" kennzeichnet Base64-Inhalt.
                int comma = text.IndexOf(',', dataStart, dataEnd - dataStart);
                // Without a comma the content is empty, ContentStart equals DataEnd, and media
                // type and Base64 flag stay unset.
                if (comma < 0) { ContentStart = dataEnd; return; }
                // The header lies between "data:" (5 characters) and the comma.
                string header = text.Substring(dataStart + 5, comma - dataStart - 5);
                int semi = header.IndexOf(';');
                MediaType = (semi >= 0 ? header.Substring(0, semi) : header).Trim();
                IsBase64 = header.IndexOf(";base64", StringComparison.OrdinalIgnoreCase) >= 0;
                ContentStart = comma + 1;
            }
            else
            {
                MediaType = mediaType;
                // Anthropic data is Base64 unless it comes from a plain-text source or starts with
                // "http"; IsUrl is set for any part whose data starts with "http".
                IsBase64 = anthropic && !plainTextSource
                           && !ImagePart.StartsWith(text, dataStart, dataEnd, "http");
                IsUrl = ImagePart.StartsWith(text, dataStart, dataEnd, "http");
                ContentStart = dataStart;
            }
        }

        internal string Text { get { return _text; } }

        public int Start { get; private set; }
        public int End { get; private set; }
        public bool IsAnthropic { get; private set; }
        public int DataStart { get; private set; }
        public int DataEnd { get; private set; }
        public int ContentStart { get; private set; }
        public bool IsBase64 { get; private set; }
        public bool IsUrl { get; private set; }
        public string MediaType { get; private set; }

        /// <summary>Dateiname, falls mitgeliefert, sonst null.</summary>
        public string FileName { get; private set; }

        /// <summary>Kleingeschriebene Endung: aus dem Dateinamen, sonst aus dem Medientyp abgeleitet.</summary>
        public string Extension
        {
            get
            {
                // "report.PDF" gives "pdf"; a name without a dot or ending in one falls back to
                // the media type.
                if (!string.IsNullOrEmpty(FileName))
                {
                    int dot = FileName.LastIndexOf('.');
                    if (dot >= 0 && dot < FileName.Length - 1)
                        return FileName.Substring(dot + 1).ToLowerInvariant();
                }
                return FileConversion.ExtensionForMediaType(MediaType);
            }
        }

        /// <summary>Anzeige- und Umwandlungsname mit Endung.</summary>
        public string DisplayName
        {
            get
            {
                // Without a file name the display name is "Anhang" plus the extension, if there is
                // one.
                if (string.IsNullOrEmpty(FileName))
                    return "Anhang" + (Extension.Length > 0 ? "." + Extension : "");
                return FileName;
            }
        }
    }

    /// <summary>
    /// Findet Dateien im Anfragetext.
    /// </summary>
    public static class FileParts
    {
        /// <summary>
        /// Delegates the search to ImageParts.FindFiles; Any runs the full search and only checks
        /// the count.
        /// </summary>
        public static List<FilePart> Find(string text) { return ImageParts.FindFiles(text); }
        public static bool Any(string text) { return Find(text).Count > 0; }
    }
}
