namespace RelayCore
{
    /// <summary>
    /// Pure logic for the three-state 503 (ok / staleOk / stale). Kept free of NodeState so it can
    /// be unit-tested directly; NodeState wraps these helpers.
    ///
    /// Pairing strategy (pattern after Ollama's scheduler.go): the server's loaded
    /// context figure is consulted only while it is fresh; beyond the window the per-model
    /// prefillCap provides the static ceiling; if both are unavailable, admission passes through to
    /// the inference backend. A third state, "staleOk", makes this transparent to the client: outside
    /// the window the request is still served via fallback (reason PrefillCap), but the answer says
    /// the view is not fresh and names the backend-protection mode.
    /// </summary>
    public static class NodeStatus
    {
        /// <summary>True as soon as the status snapshot is younger than the maximum age. maxAgeSeconds &lt;= 0 disables the check.</summary>
        public static bool IsContextFresh(double ageSeconds, double maxAgeSeconds)
        {
            // Negative ages count as stale, so a clock running backwards does not make a snapshot
            // fresh; an age exactly equal to the maximum is still fresh.
            return maxAgeSeconds <= 0 || (ageSeconds >= 0 && ageSeconds <= maxAgeSeconds);
        }

        /// <summary>
        /// Capacity for arriving requests. Fresh: the backend's loaded per-slot context window, so the gateway rejects precisely when the backend
        /// would anyway. Stale: the per-model prefillCap as static ceiling. 0 = no limit known, the backend decides.
        /// </summary>
        public static int RejectWindow(bool statusFresh, int loadedContext, int prefillCap)
        {
            // Only one source is consulted: when fresh, a missing loaded context gives 0 (no
            // limit) and never falls back to prefillCap.
            return statusFresh ? (loadedContext > 0 ? loadedContext : 0) : (prefillCap > 0 ? prefillCap : 0);
        }
    }
}
