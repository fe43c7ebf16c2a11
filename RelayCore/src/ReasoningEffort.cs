using System;
using System.Text.RegularExpressions;

namespace RelayCore
{
    /// <summary>
    /// "minimal"/"high" -> "low"/"medium" in the prompt body, before forwarding.
    /// WHY: DecService sends reasoning_effort "minimal"; measured on the backend (llama.cpp):
    /// minimal is interpreted as BUDGET 0 = reasoning off, while low still thinks.
    /// Consequence until now: decision calls without thinking, own messages measurably weaker.
    /// low/medium behave as documented; "high" is capped to "medium".
    /// Pure function: no I/O, no state. ASCII only, .NET 3.5-safe.
    /// </summary>
    public static class ReasoningEffort
    {
        /// <summary>
        /// Only JSON-quoted string values for minimal or high are matched; other values, and a
        /// value given as a non-string, pass through unchanged.
        /// </summary>
        private static readonly Regex _rx = new Regex(
            "(\"reasoning_effort\"\\s*:\\s*\")(minimal|high)(\")",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>Normalizes the JSON body. from/to receive the first replaced value for the JobLog ndjson (empty if none).</summary>
        public static string Normalize(string body, out string from, out string to)
        {
            from = ""; to = "";
            if (string.IsNullOrEmpty(body)) return body;
            // The early return leaves from and to empty, so an unchanged body is recognisable.
            if (!_rx.IsMatch(body)) return body;
            // per match: high -> medium, otherwise low; first value recorded for the JobLog.
            string capturedFrom = "";
            string capturedTo = "";
            string result = _rx.Replace(body, delegate(Match m)
            {
                string val = m.Groups[2].Value.ToLowerInvariant();
                // Any match other than high is minimal, which maps to low; IgnoreCase plus
                // lowering handles "HIGH".
                string newVal = (val == "high") ? "medium" : "low";
                if (capturedFrom.Length == 0) { capturedFrom = val; capturedTo = newVal; }
                return m.Groups[1].Value + newVal + m.Groups[3].Value;
            });
            from = capturedFrom;
            to = capturedTo;
            return result;
        }
    }
}
