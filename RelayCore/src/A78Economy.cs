/*
 * Prices a node marketplace in points, turning token counts into consumer spend, provider earnings
 * and priority values. A78EconomyConfig holds the rates, the per-model multipliers and the
 * reliability bounds, and A78Economy's static functions read them. FromDict starts from the
 * defaults and overwrites only the keys that are present. WertFor supplies the multiplier that
 * every price function multiplies in. Spend uses the earn rate times a flat consumption factor, so
 * a consumer pays a fixed multiple of what a provider earns for the same tokens, and results are
 * rounded half away from zero and clamped at zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RelayCore {
    // Parameter des Node-Marktplatzes (Punkte [AP]). Nur Zahlen.
    public class A78EconomyConfig {
        public int RateVerdienst = 25;        // AP je 1'000 Tokens (Verdienst), x Modell-/Kategorie-Wert
        public double VerbrauchsFaktor = 3.0; // Nutzung = Verdienst x Faktor (flach)
        public int PrioMax = 50;              // Prio-Punkte, maximal
        public int PrioFaktor = 3;            // Prioritaetsmatrix = Punkte x Faktor
        public double ChfPer1000Ap = 1.0;     // Anzeigekurs AP -> CHF
        // Modell-/Kategorie-Multiplikator je Token. Unbekannt -> 1.0.
        public Dictionary<string, double> ModellWert = DefaultWerte();
        // Zuverlaessigkeit: Faktor 0.8..1.0, erreicht den Maximalfaktor nach 50 gelieferten Requests.
        public double ReliabilityStart = 0.8;
        public double ReliabilityMax = 1.0;
        public double ReliabilityStepPerJob = 0.004;

        // Nutzungsrate = RateVerdienst x VerbrauchsFaktor.
        public double RateNutzung {
            // With the defaults this is 25 x 3.0 = 75 AP per 1,000 tokens, three times the earn
            // rate.
            get { return RateVerdienst * VerbrauchsFaktor; }
        }

        // Modell/Kategorie-Wert; unbekannt -> 1.
        public double WertFor(string modelOrCategory) {
            // A null or empty key, a null table or a missing entry all give 1.0. Lookup ignores
            // case only when the table uses an ignore-case comparer, as DefaultWerte and FromDict
            // build it; a dictionary assigned directly keeps its own comparer.
            if (!String.IsNullOrEmpty(modelOrCategory) && ModellWert != null) {
                double w;
                if (ModellWert.TryGetValue(modelOrCategory, out w)) return w;
            }
            return 1.0;
        }
        // Standard-Multiplikatoren je Kategorie.
        private static Dictionary<string, double> DefaultWerte() {
            // OrdinalIgnoreCase lets "AUTO:Chat" find the "auto:chat" entry.
            return new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) {
                { "auto:code", 1.0 }, { "auto:vision", 0.9 }, { "auto:chat", 0.7 }, { "auto:chat-light", 0.4 },
            };
        }
        public static A78EconomyConfig Defaults() { return new A78EconomyConfig(); }
        // Werte aus einem Konfigurations-Dictionary (nur vorhandene Schluessel ueberschreiben).
        public static A78EconomyConfig FromDict(IDictionary<string, object> d) {
            A78EconomyConfig c = new A78EconomyConfig();
            if (d == null) return c;
            // Values are converted with the invariant culture and then cast, and the cast
            // truncates, so a configured 25.9 becomes 25. A value that cannot be converted leaves
            // the default in place.
            c.RateVerdienst = (int)GetD(d, "rateVerdienst", c.RateVerdienst);
            c.VerbrauchsFaktor = GetD(d, "verbrauchsFaktor", c.VerbrauchsFaktor);
            c.PrioMax = (int)GetD(d, "prioMax", c.PrioMax);
            c.PrioFaktor = (int)GetD(d, "prioFaktor", c.PrioFaktor);
            c.ChfPer1000Ap = GetD(d, "chfPer1000AP", c.ChfPer1000Ap);
            object mw;
            // A "modellWert" that is not a string-keyed object is ignored, and the default table
            // stays.
            if (d.TryGetValue("modellWert", out mw) && mw is IDictionary<string, object>) {
                Dictionary<string, double> ov = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, object> kv in (IDictionary<string, object>)mw)
                    ov[kv.Key] = ToDouble(kv.Value, 1.0);
                // A non-empty map replaces the whole default table rather than merging into it, so
                // a category left out of it then prices at 1.0. An empty map keeps the defaults.
                // Entries that cannot be converted become 1.0.
                if (ov.Count > 0) c.ModellWert = ov;
            }
            object ro;
            // The reliability bounds come only from a nested object with the keys "start", "max"
            // and "stepPerJob".
            if (d.TryGetValue("reliability", out ro) && ro is IDictionary<string, object>) {
                IDictionary<string, object> r = (IDictionary<string, object>)ro;
                c.ReliabilityStart = GetD(r, "start", c.ReliabilityStart);
                c.ReliabilityMax = GetD(r, "max", c.ReliabilityMax);
                c.ReliabilityStepPerJob = GetD(r, "stepPerJob", c.ReliabilityStepPerJob);
            }
            return c;
        }
        private static double GetD(IDictionary<string, object> d, string k, double def) {
            object o;
            if (d == null || !d.TryGetValue(k, out o)) return def;
            return ToDouble(o, def);
        }
        private static double ToDouble(object v, double def) {
            if (v == null) return def;
            // A conversion failure, such as a non-numeric string, returns the default instead of
            // throwing.
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return def; }
        }
    }

    public static class A78Economy {
        // Geschaetzte Kosten (Konsumenten-Request).
        // Schaetzung: (promptTokens+max_tokens)/1000 x RateNutzung x Wert (siehe ModellWert).
        public static long EstimateSpend(A78EconomyConfig cfg, int promptTokens, int maxTokens, string modelOrCategory) {
            if (cfg == null) return 0;
            // Reserves for the full possible output: 1,200 prompt + 800 max tokens = 2.0 thousand,
            // x 75 x 0.7 for "auto:chat" = 105 AP.
            double t = (promptTokens + maxTokens) / 1000.0;
            return Max0(R(t * cfg.RateNutzung * cfg.WertFor(modelOrCategory)));
        }
        // Kosten: totalTokens/1000 x RateNutzung x Wert.
        public static long Spend(A78EconomyConfig cfg, int totalTokens, string modelOrCategory) {
            if (cfg == null) return 0;
            // Bills the actual total: 4,000 tokens on "auto:code" = 4.0 x 75 x 1.0 = 300 AP.
            double t = totalTokens / 1000.0;
            return Max0(R(t * cfg.RateNutzung * cfg.WertFor(modelOrCategory)));
        }
        // Verdienst: Tokens/1000 x RateVerdienst x Wert x Zuverlaessigkeit, auf ganze Punkte gerundet.
        // Zuverlaessigkeit <= 0 -> Startwert.
        public static long Earn(A78EconomyConfig cfg, int totalTokens, string modelOrCategory, double reliability) {
            if (cfg == null) return 0;
            // A zero or negative reliability falls back to the start value; there is no upper
            // clamp here, so callers pass a value already within the bounds.
            if (reliability <= 0) reliability = cfg.ReliabilityStart;
            double t = totalTokens / 1000.0;
            // Example: 2,000 tokens, multiplier 1.0, reliability 0.8 gives 2.0 x 25 x 1.0 x 0.8 =
            // 40 AP.
            return Max0(R(t * cfg.RateVerdienst * cfg.WertFor(modelOrCategory) * reliability));
        }
        // Anrufer = Owner des Nodes (ohne Gross-/Kleinschreibung); leere Werte gelten nie als eigen.
        public static bool IsOwnNode(string nodeOwnerRef, string consumerRef) {
            return !String.IsNullOrEmpty(nodeOwnerRef) && !String.IsNullOrEmpty(consumerRef)
                && String.Equals(nodeOwnerRef, consumerRef, StringComparison.OrdinalIgnoreCase);
        }
        // Prio-Punkte (0..prioMax) = Budget / Fensterminuten, gerundet.
        // Prioritaetsmatrix = Punkte x prioFaktor.
        public static int PrioPoints(A78EconomyConfig cfg, int budgetAp, int windowMin) {
            if (cfg == null || budgetAp <= 0) return 0;
            // A window of zero or less counts as one minute. 300 AP over 60 minutes gives 5
            // points, and 3,000 AP over 10 minutes gives 300, which the cap below cuts to PrioMax.
            long p = R(budgetAp / (double)Math.Max(windowMin, 1));
            if (p < 0) p = 0;
            if (p > cfg.PrioMax) p = cfg.PrioMax;
            return (int)p;
        }
        public static int PrioMatrix(A78EconomyConfig cfg, int budgetAp, int windowMin) {
            if (cfg == null) return 0;
            // With the defaults the matrix value ranges from 0 to 50 x 3 = 150.
            return PrioPoints(cfg, budgetAp, windowMin) * cfg.PrioFaktor;
        }
        /// <summary>
        /// Rounds half away from zero, so 2.5 becomes 3 and 104.5 becomes 105.
        /// </summary>
        private static long R(double x) { return (long)Math.Round(x, MidpointRounding.AwayFromZero); }
        private static long Max0(long v) { return v < 0 ? 0L : v; }
    }
}
