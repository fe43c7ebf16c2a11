/*
 * Builds the JSON strings for admin and display endpoints by hand with StringBuilder, from
 * snapshots and row objects handed in by callers, and keeps no state between calls. String values
 * are mostly passed through JsonText.EscapeMinimal, and numbers go through the invariant culture,
 * so the output does not depend on the server locale. Lookups such as pinned models, node owners,
 * DNS names and context lengths arrive as delegates, so the caller decides how each one is
 * resolved. The last two functions edit an existing models-list body as text rather than parsing
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using RelayCore.Dto;

namespace RelayCore {
    // Admin-/Anzeige-JSON-Bau. Reine Funktionen (Serialisierung vorhandener Strukturen).
    public static class AdminJson {

        /// <summary>
        /// Plain data carriers that callers fill before serialization; they have no behavior of
        /// their own.
        /// </summary>
        public sealed class PrefillCapRow { public string Key; public int Tokens; public int FailedPrompt; public DateTime Utc; }
        public sealed class PresenceRow { public string Node; public string Owner; public PresenceState State; public long TokensServed; }
        public sealed class ForecastRow { public string Key; public List<int> Vals; public DateTime Utc; }
        public sealed class StatsPortal {
            public long Requests; public long Ok; public long Failed; public long PromptTokens; public long CompletionTokens;
            public string FirstSeenUtc; public string LastSeenUtc;
        }

        /// <summary>
        /// The invariant culture keeps numbers free of group separators and locale-specific signs.
        /// </summary>
        private static string N(long v) { return v.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Null maps to an empty string before escaping, so a missing field shows as "" rather than
        /// being dropped.
        /// </summary>
        private static string E(string s) { return JsonText.EscapeMinimal(s ?? ""); }

        /// <summary>
        /// Returns one object keyed by node. A non-null list from pinnedOf takes precedence over
        /// the bool, and only without a list does the bool choose "loaded" (true) or "installed"
        /// (false). pinnedOf is called once per node.
        /// </summary>
        public static string ModeJson(IEnumerable<KeyValuePair<string, bool>> snap, Func<string, List<string>> pinnedOf) {
            // Je Node: angepinnte Modelle, sonst "loaded"/"installed".
            StringBuilder sb = new StringBuilder("{");
            bool f = true;
            foreach (KeyValuePair<string, bool> kv in snap) {
                // The first-item flag puts a comma before every element except the first, a
                // pattern this class uses throughout.
                if (!f) sb.Append(','); f = false;
                List<string> pin = pinnedOf(kv.Key); // angepinnte Ziele oder null
                string state = pin != null ? PinnedModels.Format(pin) : (kv.Value ? "loaded" : "installed");
                sb.Append('"').Append(JsonText.EscapeMinimal(kv.Key)).Append("\":\"").Append(JsonText.EscapeMinimal(state)).Append('"');
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Writes a flat object of string pairs with both key and value escaped; a duplicate key in
        /// the snapshot would appear twice in the output.
        /// </summary>
        public static string AliasJson(IEnumerable<KeyValuePair<string, string>> snap) {
            StringBuilder sb = new StringBuilder("{");
            bool f = true;
            foreach (KeyValuePair<string, string> kv in snap) {
                if (!f) sb.Append(','); f = false;
                sb.Append('"').Append(JsonText.EscapeMinimal(kv.Key)).Append("\":\"").Append(JsonText.EscapeMinimal(kv.Value)).Append('"');
            }
            sb.Append('}');
            return sb.ToString();
        }

        public static string PriorityJson(IEnumerable<KeyValuePair<string, double>> snap) {
            StringBuilder sb = new StringBuilder("{");
            bool f = true;
            foreach (KeyValuePair<string, double> kv in snap) {
                if (!f) sb.Append(','); f = false;
                // Doubles are written with the invariant culture, so 1.5 stays "1.5" on any server
                // locale.
                sb.Append('"').Append(JsonText.EscapeMinimal(kv.Key)).Append("\":").Append(kv.Value.ToString(CultureInfo.InvariantCulture));
            }
            sb.Append('}');
            return sb.ToString();
        }

        public static string PrefillCapsJson(IEnumerable<PrefillCapRow> rows, DateTime nowUtc) {
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"caps\":[");
            bool f = true;
            foreach (PrefillCapRow cr in rows) {
                // Null rows are skipped before the comma logic runs, so they leave no empty slot.
                if (cr == null) continue;
                if (!f) sb.Append(','); f = false;
                sb.Append("{\"key\":\"").Append(JsonText.EscapeMinimal(cr.Key)).Append("\",\"tokens\":").Append(N(cr.Tokens))
                  .Append(",\"failedPrompt\":").Append(N(cr.FailedPrompt)).Append(",\"ageMin\":").Append(N((int)(nowUtc - cr.Utc).TotalMinutes)).Append('}');
            }
            return sb.Append("]}").ToString();
        }

        public static string RoutesJson(RouteEntry[] snap, DateTime nowUtc, Func<string, string> dnsHost) {
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"nowUtc\":\"" + nowUtc.ToString("o") + "\",\"routes\":[");
            bool f = true;
            // Walks the array backwards, so the last element of snap is written first.
            for (int i = snap.Length - 1; i >= 0; i--) {
                RouteEntry r = snap[i];
                long latencyMs = -1;
                // Latency stays -1 unless completion is later than creation, which also covers
                // routes that have not finished.
                if (r.CompletedUtc > r.CreatedUtc)
                    latencyMs = (long)(r.CompletedUtc - r.CreatedUtc).TotalMilliseconds;
                if (!f) sb.Append(','); f = false;
                sb.Append("{\"requestId\":\"").Append(E(r.RequestId)).Append('"');
                sb.Append(",\"tenant\":\"").Append(E(r.Tenant)).Append('"');
                sb.Append(",\"sourceIP\":\"").Append(E(r.SourceIP)).Append('"');
                sb.Append(",\"caller\":\"").Append(E(r.Caller)).Append('"');
                sb.Append(",\"clientVersion\":\"").Append(E(r.ClientVersion)).Append('"');
                sb.Append(",\"clientOS\":\"").Append(E(r.ClientOS)).Append('"');
                sb.Append(",\"clientHost\":\"").Append(E(r.ClientHost)).Append('"');
                sb.Append(",\"clientSite\":\"").Append(E(r.ClientSite)).Append('"');
                sb.Append(",\"reg\":\"").Append(E(r.RegClient)).Append('"');
                sb.Append(",\"userAgent\":\"").Append(E(r.UserAgent)).Append('"');
                // The host is resolved per entry through the delegate from the source IP.
                sb.Append(",\"host\":\"").Append(JsonText.EscapeMinimal(dnsHost(r.SourceIP))).Append('"');
                sb.Append(",\"model\":\"").Append(E(r.Model)).Append('"');
                sb.Append(",\"origModel\":\"").Append(E(r.OrigModel)).Append('"');
                if (r.VisionPinned) sb.Append(",\"visionPinned\":true");
                sb.Append(",\"nodeId\":\"").Append(E(r.NodeId)).Append('"');
                sb.Append(",\"affinityNode\":\"").Append(E(r.AffinityNode)).Append('"');
                sb.Append(",\"sessionKey\":\"").Append(E(r.SessionKey)).Append('"');
                sb.Append(",\"createdUtc\":\"").Append(r.CreatedUtc.ToString("o")).Append('"');
                sb.Append(",\"status\":").Append(N(r.StatusCode));
                sb.Append(",\"latencyMs\":").Append(N(latencyMs));
                long waitMs = -1, procMs = -1;
                // Waiting runs from creation to claim, and processing from claim to completion,
                // only when the timestamps are in that order. Created at 0 ms, claimed at 200 ms
                // and completed at 1,500 ms gives waitMs 200, procMs 1,300 and latencyMs 1,500.
                if (r.ClaimedUtc > r.CreatedUtc)
                    waitMs = (long)(r.ClaimedUtc - r.CreatedUtc).TotalMilliseconds;
                if (r.CompletedUtc > r.ClaimedUtc && r.ClaimedUtc > r.CreatedUtc)
                    procMs = (long)(r.CompletedUtc - r.ClaimedUtc).TotalMilliseconds;
                sb.Append(",\"waitMs\":").Append(N(waitMs));
                sb.Append(",\"procMs\":").Append(N(procMs));
                // Scoring and, further down, Pipeline are inserted unescaped as JSON fragments, so
                // they must already be valid JSON; an empty value becomes null.
                sb.Append(",\"scoring\":").Append(string.IsNullOrEmpty(r.Scoring) ? "null" : r.Scoring);
                sb.Append(",\"promptChars\":").Append(N(r.PromptChars));
                sb.Append(",\"promptPreview\":\"").Append(E(r.PromptPreview)).Append('"');
                sb.Append(",\"respChars\":").Append(N(r.RespChars));
                sb.Append(",\"respPreview\":\"").Append(E(r.RespPreview)).Append('"');
                sb.Append(",\"maxTokens\":").Append(N(r.MaxTokens));
                sb.Append(",\"promptTokens\":").Append(N(r.PromptTokens));
                sb.Append(",\"respTokens\":").Append(N(r.RespTokens));
                sb.Append(",\"attempt\":").Append(N(r.Attempt));
                sb.Append(",\"finishReason\":\"").Append(E(r.FinishReason)).Append('"');
                sb.Append(",\"cachedTokens\":").Append(N(r.CachedTokens));
                sb.Append(",\"cacheSource\":\"").Append(E(r.CacheSource)).Append('"');
                sb.Append(",\"retryOf\":\"").Append(E(r.RetryOf)).Append('"');
                sb.Append(",\"pipeline\":").Append(string.IsNullOrEmpty(r.Pipeline) ? "null" : r.Pipeline);
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        public static string PresenceJson(IEnumerable<PresenceRow> rows, DateTime nowUtc, double gapSec) {
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"nowUtc\":\"" + nowUtc.ToString("o") + "\",\"nodes\":[");
            bool f2 = true;
            foreach (PresenceRow nr in rows) {
                if (nr == null) continue;
                // The streak length comes from Presence.CurrentStreakSec using the same gap
                // threshold as the online flag.
                double streakSec = Presence.CurrentStreakSec(nr.State, nowUtc, gapSec);
                // A default LastPollUtc means the node never polled; -1 marks that and also makes
                // the node count as offline below.
                double lastSeenSec = (nr.State.LastPollUtc == default(DateTime)) ? -1.0 : (nowUtc - nr.State.LastPollUtc).TotalSeconds;
                // Online includes the boundary: with gapSec 30, a poll 30 s ago counts as online
                // and one 31 s ago does not.
                bool onlineNow = lastSeenSec >= 0 && lastSeenSec <= gapSec;
                if (!f2) sb.Append(',');
                f2 = false;
                sb.Append("{\"node\":\"").Append(JsonText.EscapeMinimal(nr.Node)).Append('"')
                  .Append(",\"ownerRef\":\"").Append(JsonText.EscapeMinimal(nr.Owner ?? "")).Append('"')
                  .Append(",\"online\":").Append(onlineNow ? "true" : "false")
                  .Append(",\"cumulativeOnlineSec\":").Append(N((long)nr.State.CumulativeSec))
                  .Append(",\"currentStreakSec\":").Append(N((long)streakSec))
                  .Append(",\"tokensServedTotal\":").Append(N(nr.TokensServed))
                  .Append(",\"lastSeenSec\":").Append(lastSeenSec < 0 ? "-1" : N((long)lastSeenSec))
                  .Append(",\"sessionStartUtc\":\"").Append(nr.State.SessionStartUtc == default(DateTime) ? "" : nr.State.SessionStartUtc.ToString("o")).Append("\"}");
            }
            sb.Append("]}");
            return sb.ToString();
        }

        public static string GameFeedJson(RouteEntry[] snapG, long sinceMs, Func<string, string> ownerOf) {
            // Job-Event-Feed aus dem Routen-Ring: nach sinceMs abgeschlossene Routen, zeitlich sortiert; nextCursor = groesster Abschluss-Zeitstempel.
            // Der Abschluss zaehlt, nicht die Anlage: eine frueh angelegte, spaet fertige Route kaeme sonst nie an.
            List<RouteEntry> feed = new List<RouteEntry>();
            long maxTs = sinceMs;
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            for (int i = 0; i < snapG.Length; i++) {
                RouteEntry r = snapG[i];
                // A status of zero or less marks a route without a result yet, and it is left out
                // of the feed.
                if (r == null || r.StatusCode <= 0) continue;
                long t = (long)((r.CompletedUtc > r.CreatedUtc ? r.CompletedUtc : r.CreatedUtc) - epoch).TotalMilliseconds;
                // The strict comparison keeps an event already delivered at exactly the cursor
                // from coming back. With sinceMs 1,000 and completions at 900, 1,200 and 1,500,
                // the last two are sent and nextCursor becomes 1,500.
                if (t <= sinceMs) continue;
                if (t > maxTs) maxTs = t;
                feed.Add(r);
            }
            // Routes are selected by completion time but ordered by creation time, and ts below
            // also reports creation.
            feed.Sort((a, b) => a.CreatedUtc.CompareTo(b.CreatedUtc));
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"events\":[");
            for (int i = 0; i < feed.Count; i++) {
                RouteEntry r = feed[i];
                long ts = (long)(r.CreatedUtc - epoch).TotalMilliseconds;
                long procMs = (r.CompletedUtc > r.ClaimedUtc && r.ClaimedUtc > r.CreatedUtc) ? (long)(r.CompletedUtc - r.ClaimedUtc).TotalMilliseconds : -1;
                if (i > 0) sb.Append(',');
                sb.Append("{\"jobId\":\"").Append(JsonText.EscapeMinimal(r.RequestId ?? "")).Append('"')
                  .Append(",\"ts\":").Append(N(ts))
                  .Append(",\"providerRef\":\"").Append(JsonText.EscapeMinimal(ownerOf(r.NodeId))).Append('"')
                  .Append(",\"consumerRef\":\"").Append(JsonText.EscapeMinimal(r.Caller ?? "")).Append('"')
                  .Append(",\"node\":\"").Append(JsonText.EscapeMinimal(r.NodeId ?? "")).Append('"')
                  .Append(",\"model\":\"").Append(JsonText.EscapeMinimal(r.Model ?? "")).Append('"')
                  .Append(",\"promptTok\":").Append(N(r.PromptTokens))
                  .Append(",\"complTok\":").Append(N(r.RespTokens))
                  .Append(",\"procMs\":").Append(N(procMs))
                  .Append(",\"parallelAtDispatch\":").Append(N(r.ParallelAtDispatch))
                  .Append(",\"attempt\":").Append(N(r.Attempt))
                  .Append(",\"cacheSource\":\"").Append(JsonText.EscapeMinimal(r.CacheSource ?? "")).Append('"')
                  .Append(",\"status\":").Append(N(r.StatusCode)).Append('}');
            }
            // With no new events nextCursor equals sinceMs, so the next poll starts again from the
            // same point.
            sb.Append("],\"nextCursor\":").Append(N(maxTs)).Append('}');
            return sb.ToString();
        }

        public static string FrozenAtUtc(string day, string today) {
            // Vergangene Tage: Tagesende (UTC); heute oder unlesbar: leer.
            string frozen = "";
            DateTime tgtFrozen;
            // The ordinal string comparison orders days correctly only when both strings use the
            // same fixed-width year-month-day form. A past day yields midnight UTC of the
            // following day in round-trip format.
            if (string.CompareOrdinal(day, today) < 0 && DateTime.TryParse(day + "T00:00:00Z", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out tgtFrozen))
                frozen = tgtFrozen.AddDays(1.0).ToString("o");
            return frozen;
        }

        public static string RankDailyJson(string day, string frozenAtUtc, int topN, Dictionary<string, List<KeyValuePair<string, long>>> byCat, Func<string, string> ownerOf) {
            // frozenAtUtc is inserted without escaping; FrozenAtUtc produces either an empty
            // string or a round-trip timestamp.
            StringBuilder sbR = new StringBuilder("{\"ok\":true,\"day\":\"" + JsonText.EscapeMinimal(day) + "\",\"frozenAtUtc\":\"" + frozenAtUtc + "\",\"metric\":\"tokensDay\",\"perCategory\":{");
            bool fCat = true;
            foreach (KeyValuePair<string, List<KeyValuePair<string, long>>> kv in byCat) {
                // Sorts the caller's lists in place by tokens, highest first, so byCat is left
                // reordered after the call.
                kv.Value.Sort((a, b) => b.Value.CompareTo(a.Value));
                if (!fCat) sbR.Append(','); fCat = false;
                sbR.Append('"').Append(JsonText.EscapeMinimal(kv.Key)).Append("\":[");
                int rank = 0; bool fIn = true;
                // topN caps each category; zero or less gives empty arrays. Ranks are 1-based
                // positions, so equal token counts still get distinct ranks.
                for (int i = 0; i < kv.Value.Count && rank < topN; i++) {
                    rank++; if (!fIn) sbR.Append(','); fIn = false;
                    sbR.Append("{\"rank\":").Append(N(rank)).Append(",\"node\":\"").Append(JsonText.EscapeMinimal(kv.Value[i].Key)).Append('"')
                       .Append(",\"ownerRef\":\"").Append(JsonText.EscapeMinimal(ownerOf(kv.Value[i].Key))).Append('"')
                       .Append(",\"tokensDay\":").Append(N(kv.Value[i].Value)).Append('}');
                }
                sbR.Append(']');
            }
            sbR.Append("}}");
            return sbR.ToString();
        }

        public static string ForecastJson(int percentile, int automaticPct, IEnumerable<ForecastRow> rows, DateTime nowUtc) {
            // Hoechstens 200 Eintraege; je Schluessel Perzentil, Min, Max und Alter.
            double pFrac = percentile / 100.0;
            StringBuilder sbF = new StringBuilder("{\"ok\":true,\"percentile\":" + N(percentile) + ",\"automaticPct\":" + N(automaticPct) + ",\"chats\":[");
            bool fF = true; int nChats = 0;
            foreach (ForecastRow ent in rows) {
                // Null rows and rows without values are skipped before counting, so they do not
                // use up the limit.
                if (ent == null) continue; List<int> vals = ent.Vals; if (vals == null || vals.Count == 0) continue;
                // The post-increment lets rows 1 through 200 through; the 201st non-empty row
                // stops the loop.
                if (nChats++ >= 200) break;
                int mn = int.MaxValue, mx = 0;
                // Min and max are found in one pass over the values.
                for (int i = 0; i < vals.Count; i++) { if (vals[i] < mn) mn = vals[i]; if (vals[i] > mx) mx = vals[i]; }
                if (!fF) sbF.Append(','); fF = false;
                sbF.Append("{\"key\":\"").Append(JsonText.EscapeMinimal(ent.Key)).Append("\",\"n\":").Append(N(vals.Count))
                   .Append(",\"p\":").Append(N(OutputForecast.Percentile(vals, pFrac)))
                   .Append(",\"min\":").Append(N(mn)).Append(",\"max\":").Append(N(mx))
                   .Append(",\"ageSec\":").Append(N((long)(nowUtc - ent.Utc).TotalSeconds)).Append('}');
            }
            sbF.Append("]}");
            return sbF.ToString();
        }

        public static string StatsJson(ICollection<ClientStatRec> clients, StatsPortal portal, DateTime nowUtc) {
            // Aktiv = zuletzt vor weniger als 5 Minuten gesehen.
            long activeClients = 0;
            foreach (ClientStatRec r in clients) {
                DateTime seen;
                // Clients with an empty or unreadable lastSeenUtc count as inactive rather than
                // causing an error.
                if (string.IsNullOrEmpty(r.lastSeenUtc) || !DateTime.TryParse(r.lastSeenUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out seen)) continue;
                // The parsed time is converted to UTC before subtracting; the limit is strict, so
                // exactly 5 minutes is inactive.
                if ((nowUtc - seen.ToUniversalTime()).TotalMinutes < 5) activeClients++;
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"nowUtc\":\"").Append(nowUtc.ToString("o")).Append('"');
            // distinctClients is simply the collection size. The portal's first and last seen
            // strings are copied unescaped, with null written as "".
            sb.Append(",\"portal\":{\"distinctClients\":").Append(N(clients.Count)).Append(",\"activeClients\":").Append(N(activeClients))
              .Append(",\"requests\":").Append(N(portal.Requests)).Append(",\"ok\":").Append(N(portal.Ok)).Append(",\"failed\":").Append(N(portal.Failed))
              .Append(",\"promptTokens\":").Append(N(portal.PromptTokens)).Append(",\"completionTokens\":").Append(N(portal.CompletionTokens))
              .Append(",\"firstSeenUtc\":\"").Append(portal.FirstSeenUtc ?? "").Append("\",\"lastSeenUtc\":\"").Append(portal.LastSeenUtc ?? "").Append("\"}");
            sb.Append(",\"clients\":[");
            bool f = true;
            foreach (ClientStatRec r in clients) {
                if (!f) sb.Append(',');
                f = false;
                sb.Append("{\"key\":\"").Append(E(r.key)).Append("\",\"name\":\"").Append(E(r.name)).Append("\",\"site\":\"").Append(E(r.site))
                  .Append("\",\"ip\":\"").Append(E(r.ip)).Append("\",\"version\":\"").Append(E(r.version))
                  .Append("\",\"requests\":").Append(N(r.requests)).Append(",\"ok\":").Append(N(r.ok)).Append(",\"failed\":").Append(N(r.failed))
                  .Append(",\"promptTokens\":").Append(N(r.promptTokens)).Append(",\"completionTokens\":").Append(N(r.completionTokens))
                  .Append(",\"minTps\":").Append(r.minTps.ToString("0.##", inv)).Append(",\"maxTps\":").Append(r.maxTps.ToString("0.##", inv))
                  .Append(",\"activeHours\":").Append(N(r.activeHours))
                  .Append(",\"firstSeenUtc\":\"").Append(r.firstSeenUtc ?? "")
                  .Append("\",\"lastSeenUtc\":\"").Append(r.lastSeenUtc ?? "").Append("\"}");
            }
            sb.Append("]}");
            return sb.ToString();
        }

        public static string ModelsCatalogJson(IList<KeyValuePair<string, int>> autoCats, bool visionLive, string fastEntryJson, IList<string> fleetIds) {
            // /v1/models-Katalog: auto:*-Kategorien mit Kontextlaenge, optional Schnell-Eintrag, dann Flottenmodelle.
            StringBuilder sbK = new StringBuilder();
            sbK.Append("{\"object\":\"list\",\"data\":[");
            // Each variant ends with the closing brace of the model object, which is why the
            // category entry below leaves its own object open. With vision live, image input is
            // advertised as well as text.
            string vMeta = visionLive ? ",\"modalities\":{\"input\":[\"text\",\"image\"],\"output\":[\"text\"]}}" : ",\"modalities\":{\"input\":[\"text\"],\"output\":[\"text\"]}}";
            bool fK = true;
            foreach (KeyValuePair<string, int> kv in autoCats) {
                // A category with zero or negative context length is left out of the list.
                int nc = kv.Value; if (nc <= 0) continue;
                if (!fK) sbK.Append(","); fK = false;
                // Category ids are appended without escaping, unlike fleet ids.
                sbK.Append("{\"id\":\"").Append(kv.Key).Append("\",\"object\":\"model\",\"owned_by\":\"auto\",\"loaded_context_length\":").Append(N(nc)).Append(",\"max_context_length\":").Append(N(nc)).Append(",\"meta\":{\"n_ctx\":").Append(N(nc)).Append("}").Append(vMeta);
            }
            // fastEntryJson must be a complete JSON object; it is inserted as-is between the
            // categories and the fleet models.
            if (fastEntryJson != null) { if (!fK) sbK.Append(","); fK = false; sbK.Append(fastEntryJson); }
            foreach (string fid in fleetIds) {
                if (!fK) sbK.Append(","); fK = false;
                // Fleet entries carry no context-length fields.
                sbK.Append("{\"id\":\"").Append(JsonText.EscapeMinimal(fid)).Append("\",\"object\":\"model\",\"owned_by\":\"fleet\"}");
            }
            sbK.Append("]}");
            return sbK.ToString();
        }

        public static string EnsureAutoCategories(string body, Func<string, int> maxCtx) {
            // Fehlende auto:*-Kategorien mit Kontext vorn in die Modell-Liste einfuegen.
            if (string.IsNullOrEmpty(body)) return body;
            // The first '[' in the body is taken as the start of the model array.
            int lb = body.IndexOf('[');
            if (lb < 0) return body;
            StringBuilder extra = new StringBuilder();
            foreach (string ca in Categories.Ids) {
                // A category counts as present if its quoted id appears anywhere in the body,
                // ignoring case. Only categories with a positive context length are added.
                if (body.IndexOf("\"" + ca + "\"", StringComparison.OrdinalIgnoreCase) < 0 && maxCtx(ca) > 0) {
                    if (extra.Length > 0) extra.Append(",");
                    extra.Append("{'id':'").Append(ca).Append("','object':'model','owned_by':'auto'}");
                }
            }
            if (extra.Length == 0) return body;
            // The entries are built with single quotes and turned into double quotes in one step.
            string ins = extra.ToString().Replace("'", "\"");
            string rest = body.Substring(lb + 1);
            // A comma is added only if the array already has elements. For
            // {"object":"list","data":[]} the rest is "]}", so no comma is inserted.
            string sep = (rest.TrimStart().StartsWith("]")) ? "" : ",";
            return body.Substring(0, lb + 1) + ins + sep + rest;
        }

        public static string EnrichAutoCategoriesContext(string body, Func<string, int> maxCtx) {
            // Setzt loaded/max_context_length und meta.n_ctx fuer auto:*-Eintraege, die diese Felder noch nicht haben. No-Op ohne auto-Eintraege.
            if (string.IsNullOrEmpty(body)) return body;
            if (body.IndexOf("\"auto:", StringComparison.OrdinalIgnoreCase) < 0) return body;
            foreach (string catId in Categories.Ids) {
                int nc = maxCtx(catId); if (nc <= 0) continue;
                // The pattern matches only a brace-free object that contains the id, so an entry
                // with a nested object such as meta is not matched and is left unchanged.
                string idPat = "\\{[^{}]*\"id\"\\s*:\\s*\"" + Regex.Escape(catId) + "\"[^{}]*\\}";
                string inject = ",\"loaded_context_length\":" + N(nc) + ",\"max_context_length\":" + N(nc) + ",\"meta\":{\"n_ctx\":" + N(nc) + "}";
                body = Regex.Replace(body, idPat, (Match m) => {
                    string val = m.Value;
                    // Skipping entries that already carry loaded_context_length makes a second
                    // call on the same body change nothing.
                    if (val.IndexOf("loaded_context_length", StringComparison.OrdinalIgnoreCase) >= 0) return val;
                    // The fields are inserted just before the entry's closing brace.
                    return val.Substring(0, val.Length - 1) + inject + "}";
                }, RegexOptions.IgnoreCase);
            }
            return body;
        }
    }
}
