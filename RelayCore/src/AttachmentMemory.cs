using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace RelayCore
{
    // Memory of image captions by content hash - identical attachments are described once
    // and delivered as (cached) text from then on, saving the vision call every turn. Keyed on the
    // SHA-256 of the UTF-8 bytes of the attachment's data region in the body text.
    public static class AttachmentMemory
    {
        public const int Capacity = 1000;
        public static readonly TimeSpan MaxIdle = TimeSpan.FromHours(48);

        private sealed class Entry
        {
            public string Caption;
            public DateTime LastUsedUtc;
        }

        private static readonly ConcurrentDictionary<string, Entry> _map =
            new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal);

        public static int Count { get { return _map.Count; } }

        // ------------------------------------------------------------------
        // Keys
        // ------------------------------------------------------------------

        public static string Key(ImagePart part)
        {
            // Null or empty data regions get no key, so nothing is remembered or looked up for
            // them.
            if (part == null || part.DataEnd <= part.DataStart) return null;
            // Inline parts hash from the base64 payload start rather than the data start, so the
            // key covers only the payload bytes.
            int start = part.IsInline ? part.Base64Start : part.DataStart;
            return Hash(part.Text, start, part.DataEnd);
        }

        public static string Key(FilePart part)
        {
            if (part == null || part.DataEnd <= part.DataStart) return null;
            string h = Hash(part.Text, part.ContentStart, part.DataEnd);
            // The "file:" prefix keeps file keys apart from image keys even when the hashed bytes
            // are the same.
            return h == null ? null : "file:" + h;
        }

        private static string Hash(string body, int start, int end)
        {
            if (string.IsNullOrEmpty(body)) return null;
            int len = end - start;
            // Out-of-range spans return null instead of letting GetBytes throw.
            if (start < 0 || len <= 0 || start + len > body.Length) return null;
            // UTF-8 of the whole region, hashed in one go.
            byte[] tmp = new byte[Encoding.UTF8.GetMaxByteCount(len)];
            // GetBytes may write fewer bytes than the buffer holds, so only the first n bytes are
            // hashed.
            int n = Encoding.UTF8.GetBytes(body, start, len, tmp, 0);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(tmp, 0, n);
                StringBuilder sb = new StringBuilder(h.Length * 2);
                // Lower-case hex, 64 characters for the 32-byte digest.
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // ------------------------------------------------------------------
        // Map
        // ------------------------------------------------------------------

        public static void Remember(string key, string captionEscaped)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(captionEscaped)) return;
            // Re-remembering a key overwrites its caption and resets its idle clock.
            _map[key] = new Entry { Caption = captionEscaped, LastUsedUtc = DateTime.UtcNow };
            // The trim runs only after an insert pushes the count past Capacity, so the map can
            // briefly hold Capacity + 1 entries.
            if (_map.Count > Capacity) Trim();
        }

        // A hit refreshes the idle clock (cheap LRU without linked lists).
        // TryGet treats entries idle past MaxIdle as misses.
        public static bool TryGet(string key, out string captionEscaped)
        {
            captionEscaped = null;
            if (string.IsNullOrEmpty(key)) return false;
            Entry e;
            if (!_map.TryGetValue(key, out e)) return false;
            DateTime now = DateTime.UtcNow;
            // An expired entry is evicted on the spot, so a stale caption is never returned.
            if (now - e.LastUsedUtc > MaxIdle) { _map.TryRemove(key, out e); return false; }
            // This write is not synchronized; when two hits race, either timestamp may win, which
            // is fine for ordering by age.
            e.LastUsedUtc = now;
            captionEscaped = e.Caption;
            return true;
        }

        public static void Clear() { _map.Clear(); }

        private static void Trim()
        {
            DateTime now = DateTime.UtcNow;
            // Sweep idle ones first.
            foreach (var kv in new System.Collections.Generic.List<
                         System.Collections.Generic.KeyValuePair<string, Entry>>(_map))
                if (now - kv.Value.LastUsedUtc > MaxIdle)
                { Entry gone; _map.TryRemove(kv.Key, out gone); }

            // Then drop the oldest until comfortably under the cap - in one pass.
            if (_map.Count <= Capacity) return;
            // Snapshot copies let entries be removed without changing the collection being
            // iterated.
            var snapshot = new System.Collections.Generic.List<
                System.Collections.Generic.KeyValuePair<string, Entry>>(_map);
            snapshot.Sort((a, b) => a.Value.LastUsedUtc.CompareTo(b.Value.LastUsedUtc));
            // Drops an extra 100 below the cap so that the next few inserts do not each trigger a
            // sort. For example, with 1001 entries, 101 are removed, leaving 900.
            int drop = snapshot.Count - Capacity + 100;
            for (int i = 0; i < drop && i < snapshot.Count; i++)
            { Entry gone; _map.TryRemove(snapshot[i].Key, out gone); }
        }
    }
}
