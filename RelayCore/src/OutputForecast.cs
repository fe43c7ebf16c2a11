using System;
using System.Collections.Generic;

namespace RelayCore
{
    /// <summary>
    /// Predicts the output length of a request. Models typically default
    /// to 4096 with no other client value, while the measured distribution sits far
    /// lower - the difference frees real KV-cache capacity per node. Mirrors the
    /// prefill estimator's design: adapted to a high percentile with a safety factor,
    /// used only while a sufficient sample count exists. Below that the client
    /// value stays. ASCII only, .NET 3.5-safe.
    /// </summary>
    public static class OutputForecast
    {
        /// <summary>
        /// Percentile p (0..1) over the sample set, linear interpolation between the
        /// two neighbouring ranks. Empty -> 0; a single sample is its own percentile.
        /// </summary>
        public static int Percentile(IList<int> samples, double p)
        {
            if (samples == null || samples.Count == 0)
            {
                return 0;
            }
            if (p < 0.0)
            {
                p = 0.0;
            }
            if (p > 1.0)
            {
                p = 1.0;
            }
            // Sorts a copy so the caller's list keeps its order.
            List<int> sorted = new List<int>(samples);
            sorted.Sort();
            int n = sorted.Count;
            if (n == 1)
            {
                return sorted[0];
            }
            // For example, p = 0.9 over 11 samples gives pos 9.0, the 10th smallest; over 5
            // samples pos is 3.6, so 60 percent of the way from sorted[3] to sorted[4].
            double pos = p * (n - 1);
            int lo = (int)Math.Floor(pos);
            int hi = (int)Math.Ceiling(pos);
            if (lo < 0)
            {
                lo = 0;
            }
            if (hi > n - 1)
            {
                hi = n - 1;
            }
            double frac = pos - lo;
            // Integer difference: sorted[hi] - sorted[lo] can overflow when the samples span more
            // than the int range.
            return (int)Math.Round(sorted[lo] + frac * (sorted[hi] - sorted[lo]), MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The max_tokens the backend shall actually run with. clientMax == 0 means the client
        /// set no value (the baseline is then absMax). f is the learned blend factor in [0..1]:
        /// 0.0 keeps the baseline (as does a sample count below minSamples), 1.0 runs the learned
        /// cap (percentile times safety factor); values in between blend linearly. The result is
        /// clamped to [absMin, absMax].
        /// </summary>
        public static int EffectiveMaxTokens(int clientMax, IList<int> samples, double percentile,
            double safetyFactor, double f, int minSamples, int absMin, int absMax)
        {
            // An inverted range is collapsed to absMin, so the result is always absMin.
            if (absMax < absMin)
            {
                absMax = absMin;
            }
            int baseline = clientMax > 0 ? clientMax : absMax;
            int cnt = samples == null ? 0 : samples.Count;
            // cnt == 0 also guards minSamples <= 0, which would otherwise pass an empty list to
            // the percentile.
            if (f <= 0.0 || cnt < minSamples || cnt == 0)
            {
                return Clamp(baseline, absMin, absMax);
            }
            if (f > 1.0)
            {
                f = 1.0;
            }
            if (safetyFactor < 0.0)
            {
                safetyFactor = 0.0;
            }
            long cap = (long)Math.Round(Percentile(samples, percentile) * safetyFactor, MidpointRounding.AwayFromZero);
            // Blend example: baseline 4096, cap 1000, f 0.5 gives 2548, which is then clamped to
            // [absMin, absMax].
            return Clamp((int)Math.Round((1d - f) * baseline + f * cap, MidpointRounding.AwayFromZero), absMin, absMax);
        }


        private static int Clamp(int v, int lo, int hi)
        {
            if (v < lo) return lo; if (v > hi) return hi; return v;
        }
    }
}
