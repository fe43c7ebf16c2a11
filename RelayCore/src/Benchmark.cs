/*
 * Turns timing samples into throughput figures: OutputTokensPerSecond returns NaN for any sample
 * it rejects, and Median sorts a copy, so the caller's list stays unchanged.
 */
using System;
using System.Collections.Generic;

namespace RelayCore
{
    // Pure benchmark arithmetic (no I/O).
    public static class Benchmark
    {
        public const double MinProcSeconds = 0.05;

        public static double OutputTokensPerSecond(long respTokens, double procSeconds, double plausibleMax)
        {
            if (respTokens <= 0) return double.NaN;
            // Exactly 0.05 s is also rejected, so near-zero durations can't inflate the rate.
            if (procSeconds <= MinProcSeconds) return double.NaN;
            double tps = respTokens / procSeconds;
            if (tps > plausibleMax) return double.NaN;
            return tps;
        }

        public static double Median(IList<double> values)
        {
            if (values == null || values.Count == 0) return double.NaN;
            List<double> tmp = new List<double>(values);
            tmp.Sort();
            int n = tmp.Count;
            if (n % 2 == 1) return tmp[n / 2];
            // An even count averages the two middle values, e.g. {4,1,3,2} sorts to {1,2,3,4} and
            // gives (2+3)/2 = 2.5.
            return (tmp[n / 2 - 1] + tmp[n / 2]) / 2.0;
        }
    }
}
