using System;
using System.Collections.Generic;

namespace RelayCore
{
    /// <summary>
    /// Optional pinned model whitelist for node mode "dedicated". When enabled, the operator pins backend
    /// model families and the relay only serves those models on that node. Pure, backend-free
    /// logic, so it is unit-tested without the server.
    /// </summary>
    public static class PinnedModels
    {
        /// <summary>Mode value prefix marking a dedicated node: "pinned:qwen3.6-27b" or "pinned:a|b".</summary>
        public const string Prefix = "pinned:";

        /// <summary>dedicated models from a mode value, or null if not dedicated: the part after "pinned:", split on '|', trimmed, de-duplicated in order.</summary>
        public static List<string> Parse(string modeValue)
        {
            // Returns null for a non-pinned mode but an empty list for "pinned:" with no entries;
            // callers can tell "not dedicated" from "dedicated to nothing".
            if (modeValue == null || !modeValue.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return null;
            List<string> outp = new List<string>();
            string[] parts = modeValue.Substring(Prefix.Length).Split(new[] { '|' });
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i].Trim();
                if (p.Length == 0) continue;
                bool dup = false;
                // Duplicates are compared case-insensitively and the first spelling is kept.
                for (int j = 0; j < outp.Count; j++) if (string.Equals(outp[j], p, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                if (!dup) outp.Add(p);
            }
            return outp;
        }

        /// <summary>Builds the mode value from a model list: "pinned:" + id1|id2 (order kept), trimmed.</summary>
        public static string Format(IEnumerable<string> models)
        {
            List<string> cleaned = new List<string>();
            if (models != null) foreach (string m in models)
            {
                if (m == null) continue;
                string t = m.Trim();
                if (t.Length == 0) continue;
                // defensive sanitation of a manual menu edit: drop the very characters
                // that can break the set string. Nothing legit in these ids contains them.
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int ci = 0; ci < t.Length; ci++)
                {
                    char ch = t[ci];
                    // Removes '|', because it is the list separator, along with quote, backslash
                    // and control characters, so that Parse splits back into exactly the same
                    // entries.
                    if (ch == '|' || ch == '"' || ch == '\\' || char.IsControl(ch)) continue;
                    sb.Append(ch);
                }
                t = sb.ToString();
                // An entry made only of removed characters is dropped entirely.
                if (t.Length == 0) continue;
                bool dup = false;
                for (int j = 0; j < cleaned.Count; j++) if (string.Equals(cleaned[j], t, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                if (!dup) cleaned.Add(t);
            }
            return Prefix + string.Join("|", cleaned.ToArray());
        }

        /// <summary>True if a model id is exactly a pinned entry, or is that entry with a colon-separated tag appended (backend ids are "name:tag").</summary>
        public static bool IsPinned(IList<string> pinned, string id)
        {
            if (pinned == null || string.IsNullOrEmpty(id)) return false;
            for (int i = 0; i < pinned.Count; i++)
            {
                string p = pinned[i];
                if (string.Equals(p, id, StringComparison.OrdinalIgnoreCase)) return true;
                // The length check requires at least one character after the colon, so "name:"
                // alone is not pinned.
                if (id.Length > p.Length + 1 && id.StartsWith(p + ":", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>The per-node pattern match (containment either way, case-insensitive), as used for loaded-model matching: true if pattern occurs in id or id occurs in pattern.</summary>
        public static bool Matches(string id, string pattern)
        {
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(pattern)) return false;
            string lid = id.ToLowerInvariant();
            string lpat = pattern.ToLowerInvariant();
            return lid.IndexOf(lpat, StringComparison.Ordinal) >= 0 || lpat.IndexOf(lid, StringComparison.Ordinal) >= 0;
        }

        /// <summary>A node is allowed for a pattern if at least one loaded model matches it AND is pinned (whitelist). Pure.</summary>
        public static bool Allows(IList<string> pinned, IEnumerable<string> loadedIds, string pattern)
        {
            // An empty or null whitelist denies everything; a dedicated node with no pins serves
            // nothing.
            if (pinned == null || pinned.Count == 0 || loadedIds == null) return false;
            foreach (string id in loadedIds)
            {
                if (Matches(id, pattern) && IsPinned(pinned, id)) return true;
            }
            return false;
        }

        /// <summary>Admin Pinned models: all pinned entries that are INSTALLED on that node, NOT loaded, and whose warm cooldown has expired -> the list to warm. installedIds/loadedIds are IDs as the backend lists them (exact or name:tag); a pinned entry counts as loaded per IsPinned. lastWarmUtc: per-entry last warm UTC or null.</summary>
        public static List<string> ModelsToWarm(IList<string> pinned, ICollection<string> loadedIds, ICollection<string> installedIds, Func<string, DateTime?> lastWarmUtc, DateTime nowUtc, TimeSpan cooldown)
        {
            List<string> outp = new List<string>();
            if (pinned == null) return outp;
            for (int i = 0; i < pinned.Count; i++)
            {
                string p = pinned[i];
                if (!ContainsId(installedIds, p)) continue; // not installed on this node -> nothing to warm
                bool alreadyLoaded = false;
                // An installed entry counts as loaded when a loaded id equals it or is that entry
                // plus a ":tag".
                if (loadedIds != null) foreach (string l in loadedIds) { if (IsPinned(new[] { p }, l)) { alreadyLoaded = true; break; } }
                if (alreadyLoaded) continue;
                DateTime? last = lastWarmUtc == null ? null : lastWarmUtc(p);
                // A null last-warm time counts as never warmed; an entry still inside its cooldown
                // is skipped.
                if (last.HasValue && (nowUtc - last.Value) < cooldown) continue;
                outp.Add(p);
            }
            return outp;
        }

        private static bool ContainsId(ICollection<string> ids, string id)
        {
            if (ids == null) return false;
            // Installed ids are listed like loaded ones: exact or name:tag.
            foreach (string x in ids) if (IsPinned(new[] { id }, x)) return true;
            return false;
        }
    }
}
