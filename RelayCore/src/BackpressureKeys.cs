using System;
using System.Collections.Generic;

namespace RelayCore
{
    // Fairness keys for the backpressure gate. The key is the stable client instance header when
    // present, so each running client process counts as its own consumer; otherwise it falls back
    // to client IP plus client name, version and site.
    public static class BackpressureKeys
    {
        public static string ConsumerKey(IDictionary<string, string> headers, string clientIP)
        {
            // If a header name appears twice under different casing, the last one enumerated wins.
            string instance = null, client = null, ver = null, site = null;
            if (headers != null)
                foreach (var kv in headers)
                {
                    string k = kv.Key;
                    if (string.Equals(k, "X-Client-Instance", StringComparison.OrdinalIgnoreCase)) instance = kv.Value;
                    else if (string.Equals(k, "X-Client", StringComparison.OrdinalIgnoreCase)) client = kv.Value;
                    else if (string.Equals(k, "X-Client-Version", StringComparison.OrdinalIgnoreCase)) ver = kv.Value;
                    else if (string.Equals(k, "X-Client-Site", StringComparison.OrdinalIgnoreCase)) site = kv.Value;
                }
            // Preferred identity: one per running client instance. Fallback key combines
            // ip + client name + version + site.
            if (!string.IsNullOrEmpty(instance)) return "inst:" + instance;
            return (clientIP ?? "?") + "|" + (client ?? "") + "|" + (ver ?? "") + "|" + (site ?? "");
        }
    }
}
