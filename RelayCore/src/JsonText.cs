using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace RelayCore
{
    /// <summary>
    /// String helpers for JSON that the relay writes by hand. Escaping and unescaping are the
    /// converter's own (<see cref="FileConversion"/>), so every writer escapes the same way.
    /// </summary>
    public static class JsonText
    {
        /// <summary>Inside of a JSON string literal; null gives "".</summary>
        public static string EscapeMinimal(string s)
        {
            return FileConversion.JsonEscape(s);
        }

        /// <summary>Undoes JSON escaping of a string literal's inside.</summary>
        public static string UnescapeJsonStr(string s)
        {
            return FileConversion.JsonUnescape(s);
        }

        /// <summary>
        /// First n and last n characters of a long text; the head is backed off until it fits
        /// n bytes of UTF-8, so a preview of non-ASCII text stays within the log budget.
        /// </summary>
        public static string TruncPreview(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (s.Length <= 2 * n) return s;
            int head = n;
            while (head > 0 && Encoding.UTF8.GetByteCount(s.Substring(0, head)) > n) head--;
            // A surrogate pair is never split in half.
            if (head > 0 && char.IsHighSurrogate(s[head - 1])) head--;
            int tail = s.Length - n;
            if (char.IsLowSurrogate(s[tail])) tail++;
            return s.Substring(0, head) + " ... " + s.Substring(tail);
        }
    }

    /// <summary>
    /// JSON through the DataContract serializer: [DataMember(Name = ...)] names are honoured and
    /// string dictionaries are written as plain JSON objects. Errors throw; callers catch.
    /// </summary>
    public static class Json
    {
        private static DataContractJsonSerializer For(Type t)
        {
            return new DataContractJsonSerializer(t, new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
        }

        public static T Deserialize<T>(string json)
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (T)For(typeof(T)).ReadObject(ms);
        }

        public static string Serialize(object value)
        {
            using (var ms = new MemoryStream())
            {
                For(value.GetType()).WriteObject(ms, value);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }
}
