/*
 * Computes how long a request may run before it counts as runaway, and formats the messages for
 * that case. The expected time is prompt tokens times seconds per token. The allowed time is the
 * largest of a floor, the factor times the expected time and, when a minimum prefill rate is
 * given, tokens divided by that rate. IsRunaway and Explain build the allowed value through the
 * same chain of ExpectedSeconds, UncachedPrefillSeconds and AllowedSeconds, so the logged number
 * matches the decision. Negative or NaN inputs are treated as 0 along the way.
 */
using System.Globalization;

namespace RelayCore {
    /* Laufzeit-Waechter: erwartete vs. erlaubte Laufzeit eines Requests.
       erlaubt = max(Boden, Faktor x erwartet, Einlesezeit ohne Cache). */
    public static class RunawayGuard {
        public static double ExpectedSeconds(long promptTokens, double secPerPromptToken) {
            if (promptTokens < 0L) promptTokens = 0L;
            if (secPerPromptToken < 0d || double.IsNaN(secPerPromptToken)) secPerPromptToken = 0d;
            // Example: 2000 tokens at 0.01 s per token give 20 s expected.
            return promptTokens * secPerPromptToken;
        }

        public static double AllowedSeconds(double expectedSeconds, double factor, double floorSeconds) {
            if (expectedSeconds < 0d || double.IsNaN(expectedSeconds)) expectedSeconds = 0d;
            if (factor < 0d || double.IsNaN(factor)) factor = 0d;
            if (floorSeconds < 0d || double.IsNaN(floorSeconds)) floorSeconds = 0d;
            // With factor 3 and 20 s expected this is 60 s, so a floor of 30 s loses and 60 s is
            // returned.
            double proportional = factor * expectedSeconds;
            return proportional > floorSeconds ? proportional : floorSeconds;   // NaN-safe: NaN > floor is false -> floor wins
        }

        /* Zeit, die ein Prompt dieser Groesse ohne Prefix-Cache mindestens einlesen darf;
           <=0 bei der Rate schaltet diesen Anteil ab. */
        public static double UncachedPrefillSeconds(long promptTokens, double minPrefillTokPerSec) {
            // Zero tokens or a non-positive rate return 0, which can never win the max and so
            // leaves the baseline as it is; otherwise 2000 tokens at 25 tok/s give 80 s, which
            // beats a 60 s baseline.
            if (promptTokens <= 0L || minPrefillTokPerSec <= 0d || double.IsNaN(minPrefillTokPerSec)) return 0d;
            return promptTokens / minPrefillTokPerSec;       // what a fully UNCACHED prompt of that size may take
        }

        public static double AllowedSeconds(double expectedSeconds, double factor, double floorSeconds, double uncachedPrefillSeconds) {
            double baseline = AllowedSeconds(expectedSeconds, factor, floorSeconds);
            if (uncachedPrefillSeconds < 0d || double.IsNaN(uncachedPrefillSeconds)) uncachedPrefillSeconds = 0d;
            return uncachedPrefillSeconds > baseline ? uncachedPrefillSeconds : baseline;
        }   // more generous of the two legs wins (NaN-safe); both >= 0, max stays >= floor

        /* minPrefillTokPerSec <= 0 disables the prefill leg. */
        public static bool IsRunaway(double elapsedSeconds, long promptTokens, double secPerPromptToken, double factor, double floorSeconds) {
            // Passing 0 as the rate makes UncachedPrefillSeconds return 0, so only the floor and
            // the factor decide.
            return IsRunaway(elapsedSeconds, promptTokens, secPerPromptToken, factor, floorSeconds, 0d);
        }   // no prefill leg

        public static bool IsRunaway(double elapsedSeconds, long promptTokens, double secPerPromptToken, double factor, double floorSeconds, double minPrefillTokPerSec) {
            // With 80 s allowed, an elapsed time of 80 s is not runaway while 80.1 s is.
            double allowed = AllowedSeconds(ExpectedSeconds(promptTokens, secPerPromptToken), factor, floorSeconds,
                                              UncachedPrefillSeconds(promptTokens, minPrefillTokPerSec));
            return elapsedSeconds > allowed;                 // strict: the boundary itself is still fine
        }

        public static string Explain(double elapsedSeconds, long promptTokens, double secPerPromptToken, double factor, double floorSeconds) {
            return Explain(elapsedSeconds, promptTokens, secPerPromptToken, factor, floorSeconds, 0d);
        }

        public static string Explain(double elapsedSeconds, long promptTokens, double secPerPromptToken, double factor, double floorSeconds, double minPrefillTokPerSec) {
            double expected = ExpectedSeconds(promptTokens, secPerPromptToken);
            double prefill = UncachedPrefillSeconds(promptTokens, minPrefillTokPerSec);
            double allowed = AllowedSeconds(expected, factor, floorSeconds, prefill);
            CultureInfo inv = CultureInfo.InvariantCulture;
            // The text always puts '>' between elapsed and allowed without evaluating the
            // comparison. It prints the raw floor, factor and rate arguments, not the values
            // clamped to 0 for the calculation.
            return "runaway-kill: Laufzeit=" + elapsedSeconds.ToString("0.#", inv) + "s > erlaubt=" + allowed.ToString("0.#", inv) + "s "
                + " [erlaubt = max(Boden=" + floorSeconds.ToString("0.#", inv) + "s, Faktor=" + factor.ToString("0.#", inv) + " x erwartet=" + expected.ToString("0.#", inv) + "s"
                + (minPrefillTokPerSec > 0d ? ", Einlesen ohne Cache=" + prefill.ToString("0.#", inv) + "s" : "") + ")]"
                + "  (erwartet = " + promptTokens.ToString() + " Prompt-Tok x " + secPerPromptToken.ToString("0.######", inv) + " s/Tok Baseline"
                + (minPrefillTokPerSec > 0d ? "; ohne Cache = " + promptTokens.ToString() + " Tok / " + minPrefillTokPerSec.ToString("0.#", inv) + " tok/s" : "") + ")";
        }

        /* Fehlerantwort an den Client nach einem Abbruch durch den Waechter. */
        public static string ClientErrorJson(double elapsedSeconds, double allowedSeconds) {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Both times are rounded to whole seconds in invariant culture, so 95.6 becomes 96;
            // only these two numbers are inserted into the fixed JSON text.
            return "{\"error\":{\"type\":\"runaway_timeout\",\"code\":\"runaway_timeout\",\"message\":\"Request stopped by the relay runtime guard after "
                + elapsedSeconds.ToString("0", inv) + " s (allowed " + allowedSeconds.ToString("0", inv)
                + " s for this prompt size). The node took far longer than usual; retrying the same request will likely fail again.\"}}";
        }
    }
}
