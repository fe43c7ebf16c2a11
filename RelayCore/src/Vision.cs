using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RelayCore
{
    /// <summary>
    /// Pure helpers that classify a request for the synthetic "vision" provider. Keeping
    /// them static and free of IIS / Relay state lets them be unit-tested directly.
    /// </summary>
    public static class Vision
    {
        /// <summary>Default capable pattern — edit Config/vision.json to change.</summary>
        public static readonly string[] DefaultCapable = new[] { "*qwen3.6-35b-a3b*" };

        /// <summary>Live capable list. Swapped atomically on Configure(); never
        /// mutated in place, so a concurrent reader can't see a half-built array.</summary>
        private static volatile string[] _capable = DefaultCapable;

        /// <summary>Patterns the capability check runs on. Supports the * wildcard.</summary>
        public static List<string> CapablePatterns() => new List<string>(_capable);

        /// <summary>Replaces the pattern list atomically; null/empty resets to the default.</summary>
        public static void Configure(IList<string> patterns)
        {
            // Patterns are trimmed and deduplicated with exact, case-sensitive comparison, so "A*"
            // and "a*" both stay.
            List<string> pats = new List<string>();
            if (patterns != null)
                foreach (string p in patterns)
                    if (!String.IsNullOrWhiteSpace(p) && !pats.Contains(p.Trim())) pats.Add(p.Trim());
            // Publishing a fresh array in one write is what lets IsCapable read _capable without a
            // lock.
            _capable = pats.Count > 0 ? pats.ToArray() : DefaultCapable;
        }

        /// <summary>Parses {"capable":["pat",...]} from an operator config file. An
        /// absent/empty list means "use the default".</summary>
        public static List<string> ParseConfig(string json)
        {
            List<string> pats = new List<string>();
            if (String.IsNullOrEmpty(json)) return pats;
            // Regex, not a JSON parser: the list ends at the first ']', so a pattern containing
            // ']' truncates it, and escaped quotes inside patterns are not handled.
            Match list = Regex.Match(json, @"""capable""\s*:\s*\[([^\]]*)\]");
            if (!list.Success) return pats;
            // Empty strings "" are matched and skipped, so the next pattern starts at its own quote;
            // Configure later drops whitespace-only entries.
            foreach (Match m in Regex.Matches(list.Groups[1].Value, @"""([^""]*)"""))
                if (m.Groups[1].Length > 0) pats.Add(m.Groups[1].Value);
            return pats;
        }

        /// <summary>
        /// True when the model the image will actually reach sees image input:
        /// auto:vision / auto:image itself, a capable target/pattern, or any resolved
        /// fallback target capable.
        /// </summary>
        public static bool TargetSeesImages(string model, IList<string> resolvedTargets)
        {
            if (String.IsNullOrEmpty(model)) return false;
            // The two synthetic ids are treated as image-capable regardless of the configured
            // patterns.
            if (String.Equals(model, "auto:vision", StringComparison.OrdinalIgnoreCase)
                || String.Equals(model, "auto:image", StringComparison.OrdinalIgnoreCase)) return true;
            if (IsCapable(model)) return true;
            // Null resolvedTargets means only the requested model is checked.
            if (resolvedTargets != null)
                foreach (string t in resolvedTargets)
                    if (IsCapable(t)) return true;
            return false;
        }

        public static bool IsCapable(string model)
        {
            if (String.IsNullOrEmpty(model)) return false;
            // Snapshot the volatile field once so a concurrent Configure cannot swap the list
            // mid-loop.
            string[] caps = _capable;
            foreach (string p in caps)
            {
                // Exact match first; a plain id without '*' only matches this way since the
                // wildcard regex would demand the same string.
                if (String.Equals(p, model, StringComparison.OrdinalIgnoreCase)) return true;
                if (Wildcard.MatchesWildcard(p, model)) return true;
            }
            return false;
        }

        /// <summary>
        /// True when routing is needed: the request carries an image and the explicitly
        /// requested model is not vision-capable. Walking/any state is the caller's job;
        /// this stays pure.
        /// </summary>
        public static bool MustRouteToVision(string body, string model)
            => ImageRequest.HasImage(body) && !IsCapable(model);

        /// <summary>
        /// True when a node refused an image because its Vision arm is turned off (the
        /// "Vision is disabled for this model" body).
        /// </summary>
        public static bool IsVisionDisabled(string body)
        {
            if (String.IsNullOrEmpty(body)) return false;
            // Either the machine-readable code or the human sentence counts, matched anywhere in
            // the body case-insensitively.
            return body.IndexOf("vision_disabled", StringComparison.OrdinalIgnoreCase) >= 0
                || body.IndexOf("Vision is disabled for this", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
