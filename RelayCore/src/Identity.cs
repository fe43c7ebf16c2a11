using System;

namespace RelayCore
{
    /// <summary>
    /// The per-client statistics key is a deterministic combination of the
    /// source IP plus the request's app and site values.
    /// </summary>
    public static class Identity
    {
        /// <summary>
        /// Normalizes a client to its statistics key: the source IP, a "|",
        /// the app value, and "|" plus the site value when a site is given,
        /// so two apps behind one NAT get separate rows. When IP, app and
        /// site are all empty the key is "unknown", so such traffic still
        /// surfaces in the statistics.
        /// </summary>
        public static string ClientStatsKey(string ip, string app, string site)
        {
            ip = ip ?? "";
            app = app ?? "";
            site = site ?? "";
            string key = ip + "|" + app + (string.IsNullOrEmpty(site) ? "" : "|" + site);
            // Only separators remain exactly when all three inputs are empty.
            if (key.Replace("|", "").Length == 0) return "unknown";
            return key;
        }
    }
}
