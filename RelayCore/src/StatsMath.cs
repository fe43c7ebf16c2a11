/*
 * Deterministic statistics helpers that update counters and collections owned by the caller in
 * place; times, hour keys and timestamps are passed in, so nothing here reads the clock.
 * RequestTps derives a throughput figure and ApplyClientStat folds one request into a client
 * record. ThroughputAdd and RankDailyAdd keep hourly and daily buckets and prune them once they
 * grow past a size threshold. ForecastKey and ForecastRingAdd keep a bounded history of token
 * counts per session or model.
 */
using System;
using System.Collections.Generic;
using RelayCore.Dto;

namespace RelayCore {
    /* Statistik-Rechnungen, deterministisch. */
    public static class StatsMath {
        /* Durchsatz eines Requests: Antwort-Tokens / (Abschluss - Uebernahme).
           Liefert tok/s oder 0, wenn kein plausibler Wert vorliegt. */
        public static double RequestTps(DateTime completedUtc, DateTime claimedUtc, DateTime createdUtc, int respTokens, double plausibleMax) {
            double tps = 0d;
            // A value is produced only when created < claimed < completed and there are at least
            // 16 response tokens; the time used is completed minus claimed, and a NaN from
            // Benchmark.OutputTokensPerSecond falls back to 0.
            if (completedUtc > claimedUtc && claimedUtc > createdUtc && respTokens >= 16) {
                double decodeSeconds = (completedUtc - claimedUtc).TotalSeconds;
                double t = Benchmark.OutputTokensPerSecond(respTokens, decodeSeconds, plausibleMax);
                if (!double.IsNaN(t)) tps = t;
            }
            return tps;
        }

        /* UTC-Stundenschluessel fuer die Aktiv-Stunden-Zaehlung. */
        public static string HourKey(DateTime utc) { return utc.ToString("yyyy-MM-ddTHH"); }

        /* Client-Stat-Fortschreibung (ein Durchlauf je Anfrage): Zaehler, Tokens, Tempo-Spanne, Aktiv-Stunden.
           nowIso/hourKey von aussen, damit die Methode deterministisch bleibt. */
        public static void ApplyClientStat(ClientStatRec r, bool ok, long promptTokens, long completionTokens, double tps, string nowIso, string hourKey) {
            r.requests += 1; if (ok) r.ok += 1; else r.failed += 1;
            r.promptTokens += promptTokens; r.completionTokens += completionTokens;
            r.lastSeenUtc = nowIso;
            if (tps > 0) {
                // minTps uses 0 to mean "not set yet", so the first positive rate always becomes
                // the minimum; rates of 0 are never recorded.
                if (r.minTps <= 0 || tps < r.minTps) r.minTps = tps;
                if (tps > r.maxTps) r.maxTps = tps;
            }
            // An active hour is counted whenever the key differs from the previous call's key, so
            // hours A, B, A count as three.
            if (r.lastHourKey != hourKey) { r.activeHours += 1; r.lastHourKey = hourKey; }
        }

        /* Durchsatz-Buckets je Stunde (ms-Schluessel): [0] = ok, [1] = fehlgeschlagen; alte Stunden ausserhalb des Fensters fallen weg. */
        public static void ThroughputAdd(IDictionary<long, long[]> buckets, long nowMs, bool ok, int windowHours) {
            // Floors to the start of the hour: 7,300,000 ms becomes 7,200,000.
            long key = nowMs - (nowMs % 3600000L);
            long[] c;
            if (!buckets.TryGetValue(key, out c)) { c = new long[2]; buckets[key] = c; }
            if (ok) c[0]++; else c[1]++;
            // Pruning runs only above windowHours + 6 buckets, e.g. 31 buckets for a 24-hour
            // window, and then drops keys older than the current hour minus the window.
            if (buckets.Count > windowHours + 6) {
                long cutoff = key - windowHours * 3600000L;
                List<long> drop = null;
                foreach (long k in buckets.Keys) if (k < cutoff) { if (drop == null) drop = new List<long>(); drop.Add(k); }
                if (drop != null) foreach (long k in drop) buckets.Remove(k);
            }
        }

        /* Tages-Rangliste: Tokens je Node, Tag und Kategorie; Tage ausserhalb des Fensters fallen weg. */
        public static void RankDailyAdd(Dictionary<string, Dictionary<string, long>> rankd, DateTime nowUtc, string node, string category, long tokens, int windowDays) {
            if (string.IsNullOrEmpty(node) || tokens <= 0) return;
            string cat = string.IsNullOrEmpty(category) ? "?" : category;
            string key = nowUtc.ToString("yyyy-MM-dd") + "|" + cat;
            Dictionary<string, long> d;
            if (!rankd.TryGetValue(key, out d)) { d = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase); rankd[key] = d; }
            long old; d.TryGetValue(node, out old);
            d[node] = old + tokens;
            // With windowDays 7, pruning runs only above 72 keys; the day prefix is compared
            // ordinally with the cutoff day, which works because zero-padded yyyy-MM-dd strings
            // sort in date order.
            if (rankd.Count > (windowDays + 2) * 8) {
                string cut = nowUtc.AddDays(-windowDays).ToString("yyyy-MM-dd");
                List<string> drop = null;
                foreach (string k in rankd.Keys) {
                    int bar = k.IndexOf('|');
                    if (string.CompareOrdinal(bar > 0 ? k.Substring(0, bar) : k, cut) < 0) { if (drop == null) drop = new List<string>(); drop.Add(k); }
                }
                if (drop != null) foreach (string k in drop) rankd.Remove(k);
            }
        }

        /* Forecast-Schluessel: zuerst die Session, sonst das Modell, sonst null. */
        public static string ForecastKey(string sessionKey, string model) {
            // The prefixes stop a session and a model with the same name from sharing a key.
            if (!string.IsNullOrEmpty(sessionKey)) return "s:" + sessionKey;
            if (!string.IsNullOrEmpty(model)) return "m:" + model;
            return null;
        }

        /* Forecast-Ring: neuen Wert anhaengen, aeltesten verwerfen, wenn das Fenster voll ist. */
        public static void ForecastRingAdd(List<int> vals, int finalTokens, int window) {
            vals.Add(finalTokens);
            // Only one element is removed per call, so the list is held to window entries only if
            // it was no longer than that before.
            if (vals.Count > window) vals.RemoveAt(0);
        }
    }
}
