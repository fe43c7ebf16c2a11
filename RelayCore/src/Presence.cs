using System;

namespace RelayCore
{
    /// <summary>
    /// Pure presence logic: no calendar time, no Windows API. State: session start,
    /// last poll, cumulative runtime. A gap larger than the threshold
    /// counts as a break: the streak restarts, cumulative stays.
    /// </summary>
    public sealed class PresenceState
    {
        public DateTime SessionStartUtc;   // start of the current streak
        public DateTime LastPollUtc;       // last poll UTC; MinValue = none yet
        public double CumulativeSec;       // accumulated poll gaps
    }

    public static class Presence
    {
        public static PresenceState OnPoll(PresenceState s, DateTime nowUtc, double gapThresholdSec)
        {
            // MinValue (default) marks state that has never been polled, so the first poll starts
            // a streak at zero.
            if (s == null || s.LastPollUtc == default(DateTime))
                return new PresenceState { SessionStartUtc = nowUtc, LastPollUtc = nowUtc, CumulativeSec = 0 };
            double gap = (nowUtc - s.LastPollUtc).TotalSeconds;
            // Clock steps backwards add no time instead of reducing the total.
            if (gap < 0) gap = 0;
            // Gaps up to the threshold, inclusive, count as continuous presence and are added to
            // the cumulative time.
            if (gap <= gapThresholdSec)
                return new PresenceState { SessionStartUtc = s.SessionStartUtc, LastPollUtc = nowUtc, CumulativeSec = s.CumulativeSec + gap };
            // break (user away, service down, long inference...): new streak, totals stay
            return new PresenceState { SessionStartUtc = nowUtc, LastPollUtc = nowUtc, CumulativeSec = s.CumulativeSec };
        }

        public static double CurrentStreakSec(PresenceState s, DateTime nowUtc, double gapThresholdSec)
        {
            if (s == null || s.LastPollUtc == default(DateTime) ||
                (nowUtc - s.LastPollUtc).TotalSeconds > gapThresholdSec) return 0;
            double cur = (nowUtc - s.SessionStartUtc).TotalSeconds;
            return cur < 0 ? 0 : cur;
        }
    }
}
