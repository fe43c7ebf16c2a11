using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RelayCore
{
    /// <summary>
    /// Aggregated system-channel traffic. Every system line (access, heartbeat, status,
    /// poller) was logged 1:1, hundreds per minute in production. No poller or handler logic
    /// changes: lines that are not noteworthy are counted here and reported afterwards as one
    /// summary line per minute. A line is noteworthy (logged on its own) if it is slower than
    /// SlowMs or the outcome is an error (>= 500); anything else collapses into a per-minute
    /// counter group per action@ip. ASCII only, .NET 3.5-safe.
    /// </summary>
    public sealed class SystemTrafficSummary
    {
        public const double SlowMs = 1000.0;

        private readonly object _lock = new object();
        private DateTime _minute = DateTime.MinValue;

        private sealed class Agg
        {
            public int Count;
            public double MaxMs;
            public double SumMs;
        }

        private readonly Dictionary<string, Agg> _agg = new Dictionary<string, Agg>(StringComparer.OrdinalIgnoreCase);

        /// <summary>True if the request result must be logged on its own (slow, or HTTP status >= 500).</summary>
        public static bool IsNoteworthy(double ms, int status)
        {
            return ms >= SlowMs || status >= 500;
        }

        /// <summary>Register one request line. Returns the previous minute summary text when this line crossed a minute boundary, otherwise null.</summary>
        public string Add(DateTime utc, string action, string ip, double ms)
        {
            // Truncates the time to the minute; this assumes utc really is UTC, since a local time
            // is simply relabelled.
            DateTime bucket = new DateTime(utc.Year, utc.Month, utc.Day, utc.Hour, utc.Minute, 0, DateTimeKind.Utc);
            lock (_lock)
            {
                string rolled = null;
                // A line for a later minute closes the current one; lines for an earlier minute
                // are merged into the open minute rather than rolling back.
                if (_minute != DateTime.MinValue && bucket > _minute)
                {
                    rolled = BuildAndReset();
                }
                if (_minute == DateTime.MinValue || bucket > _minute)
                {
                    _minute = bucket;
                }
                string key = (action ?? "?").ToLowerInvariant() + "@" + (ip ?? "?");
                Agg a;
                if (!_agg.TryGetValue(key, out a)) { a = new Agg(); _agg[key] = a; }
                a.Count++;
                a.SumMs += ms;
                if (ms > a.MaxMs) a.MaxMs = ms;
                return rolled;
            }
        }

        private string BuildAndReset()
        {
            // Returns null for an empty minute, so the caller writes no line.
            if (_agg.Count == 0) return null;
            List<string> keys = new List<string>(_agg.Keys);
            keys.Sort(StringComparer.Ordinal);
            StringBuilder sb = new StringBuilder("SYS-MIN " + _minute.ToString("HH:mm") + ":");
            int total = 0;
            for (int i = 0; i < keys.Count; i++)
            {
                Agg a = _agg[keys[i]];
                total += a.Count;
                // Only count and maximum are reported; SumMs is accumulated but never printed.
                sb.Append(' ').Append(keys[i]).Append('=').Append(a.Count).Append("(max ")
                  .Append(((int)Math.Round(a.MaxMs)).ToString(CultureInfo.InvariantCulture)).Append("ms)");
            }
            sb.Append(" total=").Append(total);
            _agg.Clear();
            return sb.ToString();
        }
    }
}
