namespace RelayCore {
    /* Scoring-Kern:

        Score = PerfBeitrag + Geladen + Verfuegbarkeit + Fremdlast + Prioritaet
              + Frische + Affinitaet + Bevorzugt

    Rein/deterministisch: alle Eingaben (Messwerte, Polling-Snapshot) kommen von
    aussen mit, keine Zeit-/Thread-/IO-Aufrufe hier. Die Gewichtungswerte sind
    explizite Parameter.

      · Live-Messung vorhanden (LiveTps):
            PerfBeitrag = min(PerfMax, PerfMax · LiveTps / LivePerfRef)
      · nur DB-Benchmark:
            PerfBeitrag = min(PerfMax, BenchTps · PerfScale)
      · weder noch ⇒ PerfUnknown (Kaltstart-Gleichheit). */
    public static class Scoring {
        public struct Inputs {
            public double LiveTps;       /* NaN ⇒ keine Live-Messung */
            public double BenchTps;      /* NaN ⇒ kein DB-Benchmark-Wert */
            public bool Loaded;
            public int Inflight;
            public bool ForeignBusy;
            public double PriorityRaw;
            public bool HasPoll;         /* Frische nur bewertbar, wenn ein Poll-Zeitpunkt vorliegt */
            public double PollAgeSec;    /* Alter des letzten gelungenen Polls */
            /* Session-Affinitaet: Bonus fuer den Node, auf dem diese Session zuletzt lief (KV-Cache dort warm). */
            public bool IsAffinityNode;
            public double AffinityWarmth;   /* 0..1, skaliert den Affinitaetsbonus */
            public int PreferredRank;       /* 0 ⇒ bevorzugter Node, erhaelt den Bevorzugt-Bonus */
        }
        public struct Weights {
            public double PerfMax;       /* Deckel fuer den PerfBeitrag */
            public double LivePerfRef;   /* Live-tok/s, bei denen der Deckel erreicht wird */
            public double PerfScale;     /* Skalierfaktor BenchTps → Punkte */
            public double PerfUnknown;   /* PerfBeitrag ohne jeden Messwert */
            public double GeladenPts;
            public double AvailIdle;     /* leerer Node bei Inflight=0 */
            public double AvailPerJob;   /* Abzug je laufendem eigenen Job */
            public double ForeignMalus;
            public double PrioFactor;
            public double FreshMax;      /* Frische-Bonus bei Poll-Alter 0 */
            public double FreshDecayPerSec; /* Sekunden Poll-Alter je Punkt Abzug */
            public double AffinityBonus;    /* voller Bonus bei Warmth 1 */
            public double PreferredBonus;   /* Bonus fuer PreferredRank 0 */
        }
        public struct Result {
            public double Perf;
            public double Geladen;
            public double Avail;
            public double Foreign;
            public double Priority;
            public double Fresh;
            public double Affinity;
            public double Preferred;
            public double Total;
        }

        /// <summary>
        /// Total is the plain sum of all parts. Only Perf and Avail are clamped at 0, so Foreign
        /// and Priority may be negative and lower the total.
        /// </summary>
        public static Result Score(Inputs i, Weights w) {
            Result r = new Result();

            // A live measurement takes precedence over the benchmark, even when the benchmark
            // value is higher.
            if (!double.IsNaN(i.LiveTps)) {
                // LivePerfRef is not guarded: 0 gives infinity, which the cap turns into PerfMax.
                // Example: 30 tok/s with reference 60 and PerfMax 40 gives 20.
                double v = w.PerfMax * (i.LiveTps / w.LivePerfRef);
                if (v > w.PerfMax) v = w.PerfMax;
                if (v < 0) v = 0;
                r.Perf = v;
            } else if (!double.IsNaN(i.BenchTps)) {
                double v = i.BenchTps * w.PerfScale;
                if (v > w.PerfMax) v = w.PerfMax;
                if (v < 0) v = 0;
                r.Perf = v;
            } else {
                // With no measurement at all, every node gets the same value, so cold nodes are
                // ranked only by the remaining parts.
                r.Perf = w.PerfUnknown;
            }

            r.Geladen = i.Loaded ? w.GeladenPts : 0.0;

            // A node busy with foreign work gets no availability credit. Example: AvailIdle 30,
            // AvailPerJob 10, 4 jobs gives -10, which is clamped to 0.
            r.Avail = i.ForeignBusy ? 0.0 : w.AvailIdle - w.AvailPerJob * i.Inflight;
            if (r.Avail < 0) r.Avail = 0;

            r.Foreign = i.ForeignBusy ? w.ForeignMalus : 0.0;
            r.Priority = i.PriorityRaw * w.PrioFactor;

            /* Frische: linearer Abzug mit dem Alter des letzten Polls */
            if (i.HasPoll) {
                double age = i.PollAgeSec;
                if (age < 0) age = 0;
                // Example: age 120 s with 60 s per point and FreshMax 10 gives 8. A
                // FreshDecayPerSec of 0 makes the result negative infinity and then 0, except at
                // age 0.
                double fr = w.FreshMax - age / w.FreshDecayPerSec;
                if (fr < 0) fr = 0;
                r.Fresh = fr;
            }

            /* Session-Affinitaet: nur der gebundene Node kriegt den Bonus, skaliert mit der Waerme [0,1]. */
            if (i.IsAffinityNode) {
                // Warmth is clamped to [0,1] here, so the bonus can never exceed AffinityBonus.
                double warmth = i.AffinityWarmth;
                if (warmth < 0) warmth = 0;
                if (warmth > 1) warmth = 1;
                r.Affinity = w.AffinityBonus * warmth;
            }

            /* Bevorzugt-Bonus nur fuer Rang 0 */
            if (i.PreferredRank == 0) r.Preferred = w.PreferredBonus;

            r.Total = r.Perf + r.Geladen + r.Avail + r.Foreign + r.Priority + r.Fresh + r.Affinity + r.Preferred;
            return r;
        }
    }
}
