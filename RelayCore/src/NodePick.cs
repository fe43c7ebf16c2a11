using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RelayCore
{
    /// <summary>
    /// The node-selection endgame -- EVERY bias that was applied by mutating a node's score
    /// before Score (affinity, capacity preference) had the same flaw it kept rediscovering:
    /// boost a busy node and you just deepen its queue. The fix: candidates compete exactly as
    /// before, and ONLY THEN is there one escape -- the chosen winner is busy, a free node is
    /// available, and the affinity holds are exhausted -> take the free node. Choose is that
    /// escape. With nothing busy it returns the scorer's winner untouched; with a null list it
    /// returns null.
    /// </summary>
    public static class NodePick
    {
        /// <summary>
        /// Symmetric containment for the prefill learn-match. Per-node rows
        /// are keyed under the configured node name, while model ids are whatever the backend
        /// serves. The original `loaded.contains(key)` only ever worked for keys that happened to be
        /// literal substrings of the id (e.g. "gemma" because Qwen-GEMMA...). Match tolerates either
        /// direction (key broader or id broader); the comparison is ordinal, so callers pass
        /// lower-cased input.
        /// </summary>
        public static bool ContainsEitherWay(string a, string b)
        {
            // Ordinal and case-sensitive, so "Gemma" and "gemma" do not match here; either
            // argument null throws, and an empty argument matches anything because every string
            // contains "".
            return a.IndexOf(b, StringComparison.Ordinal) >= 0 || b.IndexOf(a, StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Building of the learn key (node|pattern). The hardware name is taken as configured,
        /// the pattern is lower-cased to match ContainsEitherWay's lower-cased input.
        /// This key scopes the ctx.fail learn: it must be the same whether it is formed at the first
        /// failure or computed later at prefill structurization, i.e. hardware and CATEGORY are part.
        /// </summary>
        public static string PrefillKey(string node, string categoryPattern)
        {
            // No separator escaping: a node name that itself holds '|' yields a key that can
            // collide with another node and pattern pair.
            return node + "|" + categoryPattern.ToLowerInvariant();
        }

        /// <summary>
        /// Entries expire. The learn map is in-memory and resets on restart, so the TTL
        /// is about plausible enforcement over a long uptime, not persistence. Hardware that TTL
        /// ago could not absorb more is retried as-is: if the card got a driver update or an
        /// eviction was rebooted, an old cap would otherwise hit the entire category forever.
        /// Strictly "older than", so age == TTL still counts as fresh.
        /// </summary>
        public static bool PrefillExpired(double ageHours, int ttlHours)
        {
            // A ttlHours of 0 expires every entry whose age is above zero, so nothing older than
            // an instant survives.
            return ageHours > ttlHours;
        }

        /// <summary>
        /// The merged learnedCap -- the minimum of the pattern cap from the failed
        /// request and the key-specific old value, with the same 8192 floor the downshift uses,
        /// and only while that old value is still fresh (TTL). A pure function: it receives the
        /// old value and its age, decides nothing itself.
        /// </summary>
        public static int LearnedCap(int failedPromptTokens, bool hasOld, int oldTokens, double oldAgeHours, int ttlHours)
        {
            // 80 percent of the failed prompt with a floor of 8192; for example 20000 failed
            // tokens gives 16000, and 9000 gives 7200, which is raised to 8192. The int cast
            // truncates, so 10001 gives 8000, which is also floored.
            int c = Math.Max(8192, (int)(failedPromptTokens * 0.8));
            // The old value replaces c only when it is not larger and still fresh, so the result
            // is the minimum of the two; a stale or larger old value is ignored.
            if (hasOld && oldTokens <= c && oldAgeHours <= ttlHours)
            {
                c = oldTokens;
            }
            return c;
        }

        /// <summary>
        /// The upward half cares only about GROWTH. The map write has two call sites
        /// (immediate failure and prefill structurization), and the structured call may be
        /// smaller than the failed line that fed it; smaller structured calls MIN below the
        /// aggregate, which would lower the key's learned value and make the next failure cheaper
        /// to "confirm". Only a strictly larger prompt may raise learnedCap.
        /// </summary>
        public static bool ShouldRaise(int promptTokens, int currentTokens)
        {
            return promptTokens > currentTokens;
        }

        /// <summary>The per-component score breakdown for the Glass Panel -- each score term with its
        /// basis, readable without the source.</summary>
        public static string BuildBreakdown(string node, Scoring.Result r, string perfDetail,
            bool loaded, int inflight, bool foreignBusy, string staleDetail,
            bool isAffinityNode, double affinityWarmth, double prioFactor)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder p = new StringBuilder();
            // Values use invariant culture so the decimal point stays "." and the JSON stays valid
            // under any locale; "0.#" keeps at most one decimal, for example 12.34 becomes "12.3".
            p.Append("{\"k\":\"Performance\",\"detail\":\"").Append(JsonText.EscapeMinimal(perfDetail)).Append("\",\"pts\":").Append(r.Perf.ToString("0.#", inv)).Append("}");
            p.Append(",{\"k\":\"Geladen\",\"detail\":\"").Append(loaded ? "ja" : "nein").Append("\",\"pts\":").Append(r.Geladen.ToString("0.#", inv)).Append("}");
            p.Append(",{\"k\":\"Verfuegbarkeit\",\"detail\":\"").Append(inflight <= 0 ? "frei" : (inflight + " laufend")).Append("\",\"pts\":").Append(r.Avail.ToString("0.#", inv)).Append("}");
            if (foreignBusy)
                p.Append(",{\"k\":\"Fremdlast\",\"detail\":\"GPU extern ausgelastet\",\"pts\":").Append(r.Foreign.ToString("0.#", inv)).Append("}");
            // The detail shows raw points divided by prioFactor, for example 6 points with a
            // factor of 2 reads "+3 Pkt"; a prioFactor of 0 would print Infinity or NaN here.
            p.Append(",{\"k\":\"Prioritaet\",\"detail\":\"").Append(r.Priority == 0 ? "neutral" : ((r.Priority > 0 ? "+" : "") + (r.Priority / prioFactor).ToString("0.#", inv) + " Pkt")).Append("\",\"pts\":").Append(r.Priority.ToString("0.#", inv)).Append("}");
            // staleDetail is appended without escaping, unlike perfDetail and node, so it must not
            // contain a quote or a backslash.
            p.Append(",{\"k\":\"Frische\",\"detail\":\"").Append(staleDetail).Append("\",\"pts\":").Append(r.Fresh.ToString("0.#", inv)).Append("}");
            if (isAffinityNode && r.Affinity != 0)
            {
                // Warmth is clamped to [0,1] before it is shown as a percentage, so 1.3 shows
                // "100%".
                double pct = affinityWarmth;
                if (pct < 0) pct = 0; if (pct > 1) pct = 1;
                p.Append(",{\"k\":\"Affinitaet\",\"detail\":\"gleiche Session, Cache-Waerme ").Append(Math.Round(pct * 100).ToString("0", inv)).Append("%\",\"pts\":").Append(r.Affinity.ToString("0.#", inv)).Append("}");
            }
            if (r.Preferred != 0)
                p.Append(",{\"k\":\"Bevorzugt\",\"detail\":\"erste Wahl der Kategorie\",\"pts\":").Append(r.Preferred.ToString("0.#", inv)).Append("}");
            return "{\"node\":\"" + JsonText.EscapeMinimal(node) + "\",\"total\":" + r.Total.ToString("0.#", inv) + ",\"parts\":[" + p.ToString() + "]}";
        }

        /// <summary>
        /// One row per node as the scorer rated it; Cap is the inflight limit that the free
        /// override checks against.
        /// </summary>
        public sealed class Candidate
        {
            public string Node;
            public double Score;
            public int    Inflight;
            public int    Cap;
            public bool   ForeignBusy;
        }

        public static string Choose(IList<Candidate> cands,
            string affinityNode, double affinityWarmth, double jobAgeSeconds, int waitSeconds)
        {
            if (cands == null) return null;
            // scorer's winner = the candidate with the highest score (first max wins ties,
            // consistent with the scorer's best > bestScore rule)
            string topName = null;
            Candidate topCand = null;
            // Starting at negative infinity lets any finite score win; NaN scores never compare
            // greater, so they are never chosen.
            double topScore = double.NegativeInfinity;
            for (int i = 0; i < cands.Count; i++)
            {
                Candidate c = cands[i];
                if (c == null) continue;
                if (c.Score > topScore) { topScore = c.Score; topName = c.Node; topCand = c; }
            }
            // Reached when the list is empty or holds only nulls or NaN scores.
            if (topName == null) return null;

            // with nothing busy there is no decision to revise
            if (topCand.Inflight > 0 || topCand.ForeignBusy)
            {
                // the scorer's winner is the affinity node? hold while the warm-node rule says so
                // (this is the prefix-cache payload). If the winner is not the affinity node, the
                // hold does not apply.
                bool winnerIsAffinity = !string.IsNullOrEmpty(affinityNode)
                    && string.Equals(topName, affinityNode, StringComparison.OrdinalIgnoreCase);
                // While the warm-node hold applies, the busy affinity winner is kept so its prefix
                // cache is reused instead of being moved to a free node.
                if (SessionAffinity.HoldForWarmNode(winnerIsAffinity, affinityWarmth, jobAgeSeconds, waitSeconds))
                    return topName;

                // free override: best-scored candidate that is not busy and has headroom
                string freeName = null;
                double freeScore = double.NegativeInfinity;
                for (int i = 0; i < cands.Count; i++)
                {
                    Candidate c = cands[i];
                    if (c == null) continue;
                    // The winner is skipped by name rather than by reference, so a duplicate entry
                    // for the same node cannot count as the free alternative.
                    if (string.Equals(c.Node, topName, StringComparison.OrdinalIgnoreCase)) continue;
                    // Only nodes with headroom (Inflight strictly below Cap) qualify; a Cap of 0
                    // therefore excludes the node.
                    if (c.ForeignBusy || c.Inflight >= c.Cap) continue;
                    if (c.Score > freeScore) { freeScore = c.Score; freeName = c.Node; }
                }
                // With no free candidate the busy winner still stands, so a request is never left
                // without a node.
                if (freeName != null) return freeName;
            }
            return topName;
        }
    }
}
