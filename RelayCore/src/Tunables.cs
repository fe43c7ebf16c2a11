/*
 * Holds a fixed catalog of numeric settings that can be changed at run time, each with a key,
 * default, inclusive range, integer flag, label and unit. Find scans the catalog by key, ignoring
 * case. DefaultOf and TryValidate both look their entry up through Find. BuildJson walks the same
 * array in declared order and merges in the caller's current values. Nothing here changes state,
 * so the catalog is the same on every call, and the caller has to store the values it validates
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;

namespace RelayCore {
    /* Parameter-Katalog fuer Live-Tuning: Schluessel, Default, Bereich, Label und Einheit. */
    public sealed class TunableDef {
        /// <summary>
        /// Min and Max are inclusive bounds checked by TryValidate, and IsInt makes TryValidate
        /// round an accepted value to a whole number.
        /// </summary>
        public string Key; public double Default; public double Min; public double Max;
        public bool IsInt; public string Label; public string Unit;
        /// <summary>
        /// Arguments are stored as given, in the order key, default, min, max, so each catalog
        /// entry reads as key, default, then range.
        /// </summary>
        public TunableDef(string k, double def, double min, double max, bool isInt, string label, string unit) {
            Key = k; Default = def; Min = min; Max = max; IsInt = isInt; Label = label; Unit = unit;
        }
    }

    /// <summary>
    /// Every member works against the static _defs array, so lookups, validation and the JSON
    /// export all see the same entries in the same order.
    /// </summary>
    public static class Tunables {
        /// <summary>
        /// Callers get the read-only wrapper rather than the array, so they cannot add, remove or
        /// reorder settings.
        /// </summary>
        public static IList<TunableDef> All { get { return _all; } }

        /// <summary>
        /// The declared order here is the order in which BuildJson lists the settings. Lookup by
        /// key ignores case, so two keys that differ only in case would hide each other.
        /// </summary>
        private static readonly TunableDef[] _defs = new TunableDef[] {
            new TunableDef("MaxInflightPerClient", 50, 1, 100, true,
                "Max. parallele Anfragen je Client (Backpressure)", "Anfragen"),
            new TunableDef("RequireClientIdentification", 0, 0, 1, true,
                "Nur ausgewiesene Clients (Header X-Title oder X-Client) bedienen, sonst 403 (0 = aus)", "0/1"),
            /* Session-Affinitaet */
            new TunableDef("SessionAffinityBonus", 60, 0, 500, false,
                "Score-Bonus: gleiche Session auf denselben Node (KV-Cache warm; 0 = aus)", "Punkte"),
            new TunableDef("StaleStatusMaxSec", 300, 60, 86400, true,
                "Node-Status aelter als das gilt als eingefroren: zaehlt nicht als 'geladen', solange ein Node mit frischem Status das Modell hat", "Sekunden"),
            new TunableDef("SessionAffinityTtlSeconds", 900, 60, 7200, true,
                "Session-Affinitaet: Bindungsdauer, danach gilt der Cache als kalt (keine Bindung mehr)", "Sekunden"),
            new TunableDef("SessionAffinityWaitSeconds", 20, 0, 120, true,
                "Session-Affinitaet: max. Wartezeit auf einen warmen Slot des bevorzugten Nodes, bevor kalt auf einen freien Node ausgewichen wird (0 = sofort ausweichen)", "Sekunden"),
            /* Output-Forecast */
            new TunableDef("OutputForecastAutomaticPct", 0, 0, 100, true,
                "Output-Forecast: Automatik-Grad - 0 = aus (Client-Wert, heutiges Verhalten), 100 = Forecast dominiert (wirkt NUR auf die Routing-Reserve/Node-Wahl)", "%"),
            new TunableDef("OutputForecastPercentile", 85, 50, 99, true,
                "Output-Forecast: Perzentil der bisherigen finalen Chat-Ausgaben", "%"),
            new TunableDef("OutputForecastSafetyPct", 130, 100, 300, true,
                "Output-Forecast: Sicherheitsaufschlag auf das Perzentil (130 = x1,3)", "%"),
            new TunableDef("OutputForecastFloorTokens", 4096, 256, 32768, true,
                "Output-Forecast: Mindest-Reserve (untere Klammer; >=4096 haelt Reasoning-Budget sicher)", "Tokens"),
            new TunableDef("OutputForecastAbsMaxTokens", 65536, 4096, 262144, true,
                "Output-Forecast: Max-Reserve (obere Klammer, KV-Schutz)", "Tokens"),
            new TunableDef("OutputForecastMinSamples", 5, 1, 100, true,
                "Output-Forecast: Mindest-Stichproben je Chat, bevor der Forecast greift", "Anfragen"),
            new TunableDef("OutputForecastFillEnabled", 0, 0, 1, true,
                "Output-Forecast 'fill': 1 = dem Node das Forecast-max_tokens schicken (dynamische OUT-MAX, weniger KV-Reservierung; sonst nur Node-Wahl). Braucht zusaetzlich Automatik>0", "0/1"),
            /* Relay-Response-Cache */
            new TunableDef("ResponseCacheEnabled", 0, 0, 1, true,
                "Relay-Response-Cache: 1 = identische deterministische Anfragen (temperature=0) direkt aus dem Gateway-Cache bedienen (kein Node). 0 = aus", "0/1"),
            new TunableDef("ResponseCacheTtlSeconds", 3600, 30, 604800, true,
                "Relay-Response-Cache: Gueltigkeitsdauer eines Eintrags, danach verworfen", "Sekunden"),
            new TunableDef("ResponseCacheMaxKB", 256, 4, 8192, true,
                "Relay-Response-Cache: max. Antwortgroesse, die gecacht wird (groessere werden nicht abgelegt)", "KB"),
            /* Stale-Kontext-Guard */
            new TunableDef("StaleContextMaxAgeSec", 600, 0, 86400, true,
                "Stale-Kontext-Guard: max. Alter (s) der Node-Statusmeldung, bis zu dem ihr gemeldetes Kontextfenster fuer die 413-Vorababweisung vertraut wird (0 = aus). Aelter -> Fenster ignoriert (fail-open), damit ein eingefrorener Status-Push keine falschen 413 erzeugt", "Sekunden"),
            /* Runaway-Watchdog */
            new TunableDef("RunawayGuardEnabled", 1, 0, 1, true,
                "Runaway-Watchdog: 1 = Anfragen, die VIEL laenger laufen als ueblich, abbrechen (stoppt haengende/abgebrochene-aber-weiterlaufende Generierungen; der echte Node-Stop braucht ein Worker-Update). 0 = aus", "0/1"),
            new TunableDef("RunawayFactor", 10, 2, 100, true,
                "Runaway-Watchdog: erlaubte Laufzeit = Faktor x uebliche Zeit fuer diese Promptlaenge (10 = das Zehnfache des Ueblichen)", "x"),
            new TunableDef("RunawayFloorSeconds", 180, 30, 3600, true,
                "Runaway-Watchdog: Mindest-Laufzeit, die IMMER erlaubt ist, bevor gekillt werden darf (Boden; 180 = 3 min)", "Sekunden"),
            new TunableDef("RunawayMinPrefillTokPerSec", 250, 0, 100000, true,
                "Runaway-Watchdog: angenommene MINIMALE Einlese-Rate ohne Prefix-Cache. Erlaubt ist mindestens Prompt-Tokens / dieser Rate (250 = 100K Tokens dürfen 400 s einlesen). Schützt Anfragen mit neuem Anfang (Zusammenfassen), deren Laufzeit die durch den Cache geschönte Baseline weit übersteigt. 0 = aus", "tok/s"),
            new TunableDef("RunawayMinSamples", 5, 1, 100, true,
                "Runaway-Watchdog: Mindest-Messwerte je Node, bevor die proportionale Baseline greift (sonst zaehlt nur der Boden)", "Anfragen"),
            /* Cloud-Schnellpfad */
            new TunableDef("FastCloudEnabled", 0, 0, 1, true,
                "auto:fast Cloud-Schnellpfad (Cerebras) scharf schalten: 1 = an (Prompts gehen roh an den US-Anbieter, bewusste Entscheidung), 0 = aus", "0/1"),
            new TunableDef("FastCloudTimeoutSec", 60, 5, 600, true,
                "auto:fast: Timeout fuer den Cloud-Call (Cerebras ist meist unter 1s, der Boden faengt Haenger)", "Sekunden"),
        };
        /// <summary>
        /// The read-only wrapper keeps callers from replacing entries, but the fields of each
        /// TunableDef are still writable.
        /// </summary>
        private static readonly ReadOnlyCollection<TunableDef> _all = new ReadOnlyCollection<TunableDef>(_defs);

        /// <summary>
        /// The scan is linear and returns the first match, and the catalog has about two dozen
        /// entries. The result is the shared catalog instance, not a copy.
        /// </summary>
        public static TunableDef Find(string key) {
            // A null key never equals a non-null Key under string.Equals, so Find(null) falls
            // through to null.
            foreach (var d in _defs) if (string.Equals(d.Key, key, StringComparison.OrdinalIgnoreCase)) return d;
            return null;
        }

        /// <summary>
        /// An unknown key returns 0, which cannot be told apart from a real default of 0 such as
        /// RequireClientIdentification.
        /// </summary>
        public static double DefaultOf(string key) { var d = Find(key); return d == null ? 0 : d.Default; }

        /* Validiert Wert gegen Bereich; Ganzzahl-Parameter werden gerundet. error = lesbarer Grund bei false. */
        public static bool TryValidate(string key, double val, out double effective, out string error) {
            // Both out parameters are set before any return, so on failure effective still holds
            // the raw input and error holds the reason.
            effective = val; error = null;
            var d = Find(key);
            // The German message is meant for display, and callers can show it directly.
            if (d == null) { error = "unbekannter Schluessel"; return false; }
            // The range check runs before rounding, so 0.4 for a 1..100 integer setting is
            // rejected rather than rounded. NaN is outside every range.
            if (!(val >= d.Min && val <= d.Max)) { error = "Wert ausserhalb " + d.Min.ToString(CultureInfo.InvariantCulture) + ".." + d.Max.ToString(CultureInfo.InvariantCulture); return false; }
            // Math.Round uses banker's rounding: 2.5 becomes 2 and 3.5 becomes 4.
            if (d.IsInt) val = Math.Round(val);
            // For an integer setting, 7.6 passes the 1..100 range and becomes 8. A value of 99.5
            // also passes and rounds to 100, because 100 is the even neighbour.
            effective = val;
            return true;
        }

        /* JSON mit Katalog und aktuellen Werten (fehlende Werte = Default). */
        public static string BuildJson(IDictionary<string, double> values) {
            // The invariant culture always writes '.' as the decimal separator, so the numbers
            // stay valid JSON on a machine with a comma locale.
            CultureInfo cul = CultureInfo.InvariantCulture;
            // The envelope always starts with "ok":true, because building the list cannot fail for
            // a lookup reason.
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"tunables\":[");
            // The flag puts a comma before every object except the first, so the array has no
            // leading or trailing comma.
            bool first = true;
            foreach (var d in _defs) {
                if (!first) sb.Append(',');
                first = false;
                // v receives either the caller's current value or the catalog default for this
                // entry.
                double v;
                // A key missing from values falls back to the default; values for unknown keys are
                // ignored.
                if (values == null || !values.TryGetValue(d.Key, out v)) v = d.Default;
                // Only the three text fields go through JsonText.EscapeMinimal; numbers and the
                // boolean are written bare. With a null values map, the first object reads key
                // MaxInflightPerClient, value 50, default 50, min 1, max 100, isInt true.
                sb.Append("{\"key\":\"").Append(JsonText.EscapeMinimal(d.Key)).Append("\",")
                  .Append("\"label\":\"").Append(JsonText.EscapeMinimal(d.Label)).Append("\",")
                  .Append("\"unit\":\"").Append(JsonText.EscapeMinimal(d.Unit)).Append("\",")
                  .Append("\"value\":").Append(v.ToString(cul)).Append(',')
                  .Append("\"default\":").Append(d.Default.ToString(cul)).Append(',')
                  .Append("\"min\":").Append(d.Min.ToString(cul)).Append(',')
                  .Append("\"max\":").Append(d.Max.ToString(cul)).Append(',')
                  .Append("\"isInt\":").Append(d.IsInt ? "true" : "false").Append('}');
            }
            // The catalog is never empty, so the closed array always holds at least one object.
            sb.Append("]}");
            // The whole document is built in memory and returned as one string, and the caller's
            // values map is never modified.
            return sb.ToString();
        }
    }
}
