using System;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace RelayCore
{
    /// <summary>
    /// Deterministic replay cache for the HTTP-Proxy: hash over tenant + model + body - two identical deterministic prompts share an answer
    /// computed earlier. Pure helper, so decision logic is testable without the server.
    /// Never state-changing; streaming and non-deterministic requests are never cached.
    /// </summary>
    public static class ResponseCache
    {
        /// <summary>Cache key: SHA256(tenant\n model\n body) hex lowercase - deterministic, exactly 64 hex chars.</summary>
        public static string Key(string tenant, string model, string body)
        {
            // A newline separates the fields so that, for example, tenant "a" with model "bc"
            // hashes differently from tenant "ab" with model "c", as long as neither field
            // contains a newline itself.
            string raw = tenant + "\n" + model + "\n" + body;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                StringBuilder sb = new StringBuilder(h.Length * 2);
                for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>True if an entry stored at storedUtc is still fresh at nowUtc (entries older than ttl are stale; ttl &lt;= 0 = caching off).</summary>
        public static bool IsFresh(DateTime storedUtc, DateTime nowUtc, double ttlSeconds)
        {
            if (ttlSeconds <= 0) return false;
            double age = (nowUtc - storedUtc).TotalSeconds;
            // A negative age (stored in the future) counts as brand new.
            if (age < 0) age = 0;
            return age <= ttlSeconds;
        }

        /// <summary>Only cacheable if the body explicitly requests deterministic generation AND no streaming / tools / functions (those vary per call).</summary>
        public static bool IsCacheableBody(string body)
        {
            if (string.IsNullOrEmpty(body)) return false;
            try
            {
                // temperature: 0 explicit, NOT "temperature": 0.7
                if (!Regex.IsMatch(body, @"""temperature""\s*:\s*0(?:\.0+)?\s*[,}]", RegexOptions.IgnoreCase)) return false;
                if (Regex.IsMatch(body, @"""stream""\s*:\s*true", RegexOptions.IgnoreCase)) return false;
                if (Regex.IsMatch(body, @"""tools""\s*:", RegexOptions.IgnoreCase)) return false;
                if (Regex.IsMatch(body, @"""functions""\s*:", RegexOptions.IgnoreCase)) return false;
            }
            catch { return false; }
            return true;
        }
    }
}
