using System;
using System.Collections.Generic;
using System.Text;

namespace RelayCore {
    /* Session-Affinitaet: Sessions mit Identifikations-Header werden best-effort an
       denselben Node gebunden, da dieser dann den KV-Cache fuer Folgeanfragen hat. */
    public static class SessionAffinity {
        /* Max. Laenge eines weitergereichten Header-Werts. */
        public const int MaxForwardLength = 256;
        /* Header, die die Session kennzeichnen und an den Node weitergereicht werden. */
        public static readonly string[] SessionHeaderNames = new string[] { "x-session-affinity", "X-Session-Id" };

        /* Session-Schluessel aus den Request-Headern, oder null. */
        public static string SessionKey(IDictionary<string, string> headers) {
            // x-session-affinity wins over X-Session-Id; an empty value falls through to the next
            // header.
            if (headers == null) return null;
            string v = Lookup(headers, "x-session-affinity");
            if (!string.IsNullOrEmpty(v)) return v;
            v = Lookup(headers, "X-Session-Id");
            if (!string.IsNullOrEmpty(v)) return v;
            return null;
        }

        /* Bindung noch innerhalb der TTL? */
        public static bool IsFresh(DateTime lastSeenUtc, DateTime nowUtc, double ttlSeconds) {
            // A TTL of zero or less turns affinity off entirely, not "expire immediately".
            if (ttlSeconds <= 0) return false;   /* 0 = Affinity OFF (Standard) */
            double age = (nowUtc - lastSeenUtc).TotalSeconds;
            // A last-seen time in the future, such as from clock skew, counts as age 0 and is
            // therefore fresh.
            if (age < 0) age = 0;
            return age <= ttlSeconds;
        }

        /* Waerme der Bindung: 1 - Alter/TTL, geklammert auf [0,1]. */
        public static double Warmth(DateTime lastSeenUtc, DateTime nowUtc, double ttlSeconds) {
            if (ttlSeconds <= 0) return 0;
            double age = (nowUtc - lastSeenUtc).TotalSeconds;
            if (age < 0) age = 0;
            // Example: age 300 s with a TTL of 900 s gives a warmth of 0.667.
            double w = 1 - age / ttlSeconds;
            if (w < 0) return 0;
            if (w > 1) return 1;
            return w;
        }

        /* Auf einen warmen Slot des gebundenen Nodes warten, solange der Job juenger als die Wartezeit ist. */
        public static bool HoldForWarmNode(bool bestIsAffinityNode, double affinityWarmth, double jobAgeSeconds, double waitSeconds) {
            // The wait applies only while the best-scored node is the bound node and the binding
            // is still warm; otherwise the job goes elsewhere at once.
            if (waitSeconds <= 0) return false;              /* 0 = sofort ausweichen */
            if (jobAgeSeconds < 0) return false;
            if (!bestIsAffinityNode) return false;
            if (affinityWarmth <= 0) return false;           /* kalte Bindung ⇒ kein Warten */
            return jobAgeSeconds < waitSeconds;
        }

        /* Bereinigte Session-Header fuer die Weitergabe an den Node. */
        public static List<KeyValuePair<string, string>> ForwardHeaders(IDictionary<string, string> headers) {
            List<KeyValuePair<string,string>> o = new List<KeyValuePair<string,string>>();
            if (headers == null) return o;
            foreach (string name in SessionHeaderNames) {
                // Header values are stripped of control characters before forwarding, which keeps
                // CR/LF out of outgoing headers.
                string v = Clean(Lookup(headers, name));
                if (!string.IsNullOrEmpty(v)) o.Add(new KeyValuePair<string, string>(name, v));
            }
            return o;
        }

        private static string Clean(string v) {
            if (string.IsNullOrEmpty(v)) return null;
            StringBuilder sb = new StringBuilder(Math.Min(v.Length, MaxForwardLength));
            foreach (char c in v) {
                if (char.IsControl(c)) continue;
                // The length limit is checked before appending, so at most MaxForwardLength
                // characters are kept, and the result can be shorter after Trim.
                if (sb.Length >= MaxForwardLength) break;
                sb.Append(c);
            }
            string s = sb.ToString().Trim();
            return s.Length == 0 ? null : s;
        }

        private static string Lookup(IDictionary<string, string> h, string key) {
            string v;
            // The exact-key lookup is tried first; the linear scan covers dictionaries built with
            // a case-sensitive comparer.
            if (h.TryGetValue(key, out v)) return v;
            foreach (KeyValuePair<string, string> kv in h)
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }
    }
}
