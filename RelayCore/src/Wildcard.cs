using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RelayCore
{
    public static class Wildcard
    {
        // True when the stored id carries our wildcard marker ('*'). Plain ids stay
        // exact-match, preserving the previous behaviour for every existing model.
        public static bool IsWildcard(string pattern)
        {
            // Only '*' is a wildcard; '?' and other glob characters are literal.
            return !String.IsNullOrEmpty(pattern) && pattern.IndexOf('*') >= 0;
        }

        // Case-insensitive "*" matching. Everything else is literal.
        public static bool MatchesWildcard(string pattern, string candidate)
        {
            if (String.IsNullOrEmpty(pattern) || candidate == null) return false;
            // Escape everything first, then turn each escaped '*' back into ".*", so dots and
            // brackets in model ids match literally.
            string body = Regex.Escape(pattern).Replace("\\*", ".*");
            // Anchored at both ends: the pattern must cover the whole candidate, e.g. "qwen*" does
            // not match "myqwen".
            return Regex.IsMatch(candidate, "^" + body + "$", RegexOptions.IgnoreCase);
        }

        // First cluster model matching the pattern, in registry order. The first match
        // wins, so listing a family's models most-preferred-first makes that our choice.
        // One implementation, used by /v1/models, the portal and request routing.
        public static string ResolveWildcard(string pattern, IEnumerable<string> candidates)
        {
            // Patterns without '*' resolve to null here even if a candidate equals them; exact ids
            // are handled by the caller.
            if (!IsWildcard(pattern) || candidates == null) return null;
            foreach (string c in candidates)
                if (!String.IsNullOrEmpty(c) && MatchesWildcard(pattern, c)) return c;
            return null;
        }
    }
}
