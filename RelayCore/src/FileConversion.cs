using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RelayCore
{
    /// <summary>
    /// Pure decisions for the inbound document converter: given a file
    /// attachment, which lane represents it, how to decode what the client
    /// sent, and which text stands in the couriered body when the file
    /// cannot ride along. No I/O.
    /// </summary>
    public static class FileConversion
    {
        /// <summary>Longest text that replaces one attachment part.</summary>
        public const int MaxTextChars = 40000;

        /// <summary>Target format asked from the converter for every
        /// format it converts.</summary>
        public const string CinfoTarget = "cinfo";

        /// <summary>The extension a media type most plausibly names, <c>txt</c>
        /// for any other <c>text/*</c> type, or "" when the mapping is
        /// unknown.</summary>
        public static string ExtensionForMediaType(string mediaType)
        {
            if (string.IsNullOrEmpty(mediaType)) return "";
            string ext;
            // The lookup trims the media type, but the text/ fallback checks the untrimmed value,
            // so a leading space loses the txt fallback.
            if (_extByMime.TryGetValue(mediaType.Trim(), out ext)) return ext;
            return mediaType.StartsWith("text/", StringComparison.OrdinalIgnoreCase) ? "txt" : "";
        }

        /// <summary>
        /// Which lane to give an attachment. URL references and empty parts
        /// are Unsupported; plain embedded text and text-carrying extensions
        /// are PlainText; extensions the converter handles go to Canvio.
        /// Whatever neither list names is Unsupported, which the gateway
        /// answers with the text fallback.
        /// </summary>
        public static Route RouteFor(FilePart p, out string sourceFormat, out string targetFormat)
        {
            sourceFormat = null;
            targetFormat = null;
            // A part whose content range is empty has nothing to read, so it is treated like a URL
            // reference.
            if (p == null || p.IsUrl || p.ContentStart >= p.DataEnd) return Route.Unsupported;
            // Embedded text is readable whatever its extension, so the extension is checked only
            // for base64 data.
            if (!p.IsBase64) return Route.PlainText;
            string ext = p.Extension;
            // Plain extensions are checked before converter extensions, so an extension on both
            // lists would stay plain text.
            if (_plainExt.Contains(ext)) return Route.PlainText;
            if (_canvioTarget.TryGetValue(ext, out targetFormat))
            {
                // The source format is lower-cased because the lookup ignores case; "PDF" goes out
                // as "pdf".
                sourceFormat = ext.ToLowerInvariant();
                return Route.Canvio;
            }
            return Route.Unsupported;
        }

        /// <summary>A base64 attachment's raw bytes, lenient (backslashes,
        /// CR, LF and spaces dropped, missing padding added, and the url-safe
        /// alphabet accepted). Null when the part is plain embedded text or
        /// the data does not decode.</summary>
        public static byte[] DecodeBytes(FilePart p)
        {
            if (p == null || !p.IsBase64) return null;
            var sb = Base64Letters(p.Text, p.ContentStart, p.DataEnd, int.MaxValue);
            while (sb.Length % 4 != 0) sb.Append('=');
            // Data that is still not base64 after cleanup yields null instead of throwing.
            try { return Convert.FromBase64String(sb.ToString()); }
            catch (FormatException) { return null; }
        }

        /// <summary>The base64 letters of t[start..end) inside a JSON string, at most max of them:
        /// escapes read, CR, LF and spaces dropped, the url-safe alphabet mapped onto the standard
        /// one. DecodeBytes and ImageSize both read base64 through this.</summary>
        internal static StringBuilder Base64Letters(string t, int start, int end, int max)
        {
            // The capacity is an upper bound: dropped backslashes and whitespace only make the
            // stripped text shorter before padding.
            var sb = new StringBuilder(Math.Min(end - start, max));
            for (int i = start; i < end && sb.Length < max; i++)
            {
                char c = t[i];
                // A JSON-escaped '/' or '+' arrives as a backslash pair; dropping the backslash
                // turns both back into base64 characters. \uXXXX stands for its character
                // (System.Text.Json writes '+' as \u002B). An escaped line break or tab (\n, \r,
                // \t) is dropped whole, letter included.
                if (c == '\\')
                {
                    if (i + 5 < end && t[i + 1] == 'u' && int.TryParse(t.AsSpan(i + 2, 4), NumberStyles.HexNumber, null, out int u))
                    {
                        c = (char)u;
                        i += 5;
                    }
                    else
                    {
                        if (i + 1 < end && (t[i + 1] == 'n' || t[i + 1] == 'r' || t[i + 1] == 't')) i++;
                        continue;
                    }
                }
                // The url-safe alphabet maps onto the standard one, so either encoding decodes the
                // same way.
                if (c == '-') c = '+';
                else if (c == '_') c = '/';
                if (c == '\r' || c == '\n' || c == ' ') continue;
                sb.Append(c);
            }
            return sb;
        }

        /// <summary>A plain-embedded part's own text, JSON-unescaped; for
        /// base64 parts the decoded UTF-8 text. Null when undecodable.</summary>
        public static string DecodePlainText(FilePart p)
        {
            if (p == null) return null;
            if (p.IsBase64)
            {
                byte[] b = DecodeBytes(p);
                return b == null ? null : BytesToText(b);
            }
            return JsonUnescape(p.Text.Substring(p.ContentStart, p.DataEnd - p.ContentStart));
        }

        /// <summary>Bytes as couriered text: UTF-8, BOM dropped, CRLF turned
        /// into LF, outer whitespace trimmed.</summary>
        public static string BytesToText(byte[] b)
        {
            if (b == null) return null;
            string s = Encoding.UTF8.GetString(b);
            // The BOM is removed before trimming because Trim does not treat U+FEFF as whitespace.
            if (s.Length > 0 && s[0] == '\uFEFF') s = s.Substring(1);
            // CRLF becomes LF before trimming, so the couriered text carries one line-ending form.
            return s.Replace("\r\n", "\n").Trim();
        }

        /// <summary>The <c>{"type":"text"}</c> part that replaces one
        /// includable file part with <c>rawText</c>. Text past the cap is
        /// shortened and named as such.</summary>
        public static string BuildConvertedTextPart(FilePart p, string rawText)
        {
            return BuildConvertedTextPart(p, new ConvertedText { Text = rawText ?? "" });
        }

        /// <summary>The converted text as its <c>{"type":"text"}</c> part.
        /// When the document did not convert whole, or the text is too big
        /// for the cap, the part says so in plain words, so the model
        /// tells the user instead of answering from a partial file as if
        /// it had seen all of it.</summary>
        public static string BuildConvertedTextPart(FilePart p, ConvertedText c)
        {
            string s = c != null && c.Text != null ? c.Text : "";
            var missing = new List<string>();
            // Missing items reported by the converter come first; the gateway's own truncation
            // note is added after them.
            if (c != null) missing.AddRange(c.Missing);
            // The length check runs on the full text so the note can quote the original length,
            // such as 40000 of 52310 characters.
            if (s.Length > MaxTextChars)
            {
                missing.Add("the gateway shortened the text to the first " +
                            MaxTextChars.ToString() + " of " + s.Length.ToString() + " characters");
                s = s.Substring(0, MaxTextChars);
            }
            // The note is built even when nothing is missing, so the model always learns the
            // file's name and that it was converted.
            string note = "[Attached file \"" + Name(p) + "\"" + Mime(p) +
                          ", converted to text by the conversion service";
            if (missing.Count > 0)
            {
                note += ". INCOMPLETE: only part of this attachment could be read. Missing: " +
                        string.Join("; ", missing.ToArray()) +
                        ". Tell the user clearly in your answer that this attachment was read only in part and what is missing, and do not answer as if you had seen the whole file";
            }
            // The closing bracket sits on its own line so the end of the file's text is visible
            // even when the text ends mid-sentence.
            return TextPart(note + ":\n" + s + "\n]");
        }

        /// <summary>
        /// What a converter returned, rendered as text. Ordinary targets
        /// come back as their own decoded text. The <see cref="CinfoTarget"/>
        /// answer is parsed and rendered by <see cref="Cinfo"/>. Empty
        /// output is null.
        /// </summary>
        public static ConvertedText ResultToText(string targetFormat, byte[] result)
        {
            string s = BytesToText(result);
            // Empty or whitespace-only converter output is null, which lets the caller treat it as
            // a failure.
            if (string.IsNullOrEmpty(s)) return null;
            if (string.Equals(targetFormat, CinfoTarget, StringComparison.OrdinalIgnoreCase))
                return Cinfo.ToText(Cinfo.Parse(s));
            return new ConvertedText { Text = s };
        }

        /// <summary>The text part for an attachment this gateway cannot
        /// convert yet, naming it and what to do instead.</summary>
        public static string BuildUnsupportedTextPart(FilePart p)
        {
            return TextPart("[Attached file \"" + Name(p) + "\"" + Mime(p) +
                " could not be converted to text: this format is not supported yet. If its content matters, ask the user for a PDF, DOCX, XLSX or plain-text version.]");
        }

        /// <summary>The text part for an attachment the converter service
        /// could not convert this time.</summary>
        public static string BuildFailedTextPart(FilePart p)
        {
            return TextPart("[Attached file \"" + Name(p) + "\"" + Mime(p) +
                " could not be converted to text right now. If its content matters, ask the user to send it again or paste the relevant part.]");
        }

        /// <summary>
        /// Replaces every file part in a chat-completions body. Parts are
        /// asked for in textual order, one replacement each (a null or
        /// throwing selector degrades to <see cref="BuildFailedTextPart"/>);
        /// parts overlapping an earlier one are skipped.
        /// </summary>
        public static string ReplaceFileParts(string body, Func<FilePart, string> textPartFor, out int replaced)
        {
            replaced = 0;
            var files = FileParts.Find(body);
            if (files.Count == 0) return body;
            var sb = new StringBuilder(body.Length);
            int cursor = 0;
            foreach (var p in files)
            {
                // A part starting before the cursor lies inside one already replaced; copying it
                // would duplicate text and a negative count would throw.
                if (p.Start < cursor) continue;
                sb.Append(body, cursor, p.Start - cursor);
                string part = null;
                if (textPartFor != null)
                {
                    // Any exception from the selector becomes the failed-text part, so one bad
                    // attachment never fails the whole body.
                    try { part = textPartFor(p); }
                    catch { part = null; }
                }
                sb.Append(string.IsNullOrEmpty(part) ? BuildFailedTextPart(p) : part);
                // The cursor moves past the closing brace because End is inclusive.
                cursor = p.End + 1;
                replaced++;
            }
            // When no part was found the body is returned as is, so this copy runs only after at
            // least one replacement.
            sb.Append(body, cursor, body.Length - cursor);
            return sb.ToString();
        }

        /// <summary>The name a text part gives the model for the file.</summary>
        private static string Name(FilePart p)
        {
            // Fallback name used only when no part is given.
            return p != null ? p.DisplayName : "Anhang";
        }

        private static string Mime(FilePart p)
        {
            return p != null && !string.IsNullOrEmpty(p.MediaType) ? " (" + p.MediaType + ")" : "";
        }

        private static string TextPart(string rawText)
        {
            return "{\"type\":\"text\",\"text\":\"" + JsonEscape(rawText) + "\"}";
        }

        /// <summary>Escapes a string for use inside a JSON string literal.</summary>
        public static string JsonEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 16);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        // U+2028 and U+2029 are escaped as well as control characters because some
                        // JavaScript parsers treat them as line breaks inside strings.
                        if (c < 0x20 || c == 0x2028 || c == 0x2029) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>Undoes JSON escaping; text without a backslash comes back
        /// as it is. Unknown escapes keep their character.</summary>
        public static string JsonUnescape(string s)
        {
            // Null comes back as an empty string, not as null.
            if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0) return s ?? "";
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A lone trailing backslash is kept as it is.
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        int v;
                        // The check i + 4 < s.Length makes sure four characters follow the 'u'; if
                        // they do not parse as hex, only the 'u' is kept and the following
                        // characters are copied as ordinary text.
                        if (i + 4 < s.Length && int.TryParse(s.Substring(i + 1, 4), System.Globalization.NumberStyles.HexNumber, null, out v))
                        {
                            sb.Append((char)v);
                            i += 4;
                        }
                        else sb.Append('u');
                        break;
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>Extension to the target format the converter turns it
        /// into.</summary>
        private static readonly Dictionary<string, string> _canvioTarget = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"pdf", CinfoTarget},
            {"docx", CinfoTarget},
            {"xlsx", CinfoTarget},
        };

        /// <summary>Text-carrying extensions passed through as plain text.</summary>
        private static readonly HashSet<string> _plainExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "txt", "md", "markdown", "csv", "tsv", "json", "xml", "html", "htm", "log", "yaml", "yml", "ini", "sql",
        };

        /// <summary>Media type to extension, for a file part that names its
        /// file only by its media type. Other <c>text/*</c> types fall back
        /// to <c>txt</c> in <see cref="ExtensionForMediaType"/>.</summary>
        private static readonly Dictionary<string, string> _extByMime = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"application/pdf", "pdf"},
            {"application/vnd.openxmlformats-officedocument.wordprocessingml.document", "docx"},
            {"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "xlsx"},
            {"application/vnd.openxmlformats-officedocument.presentationml.presentation", "pptx"},
            {"application/msword", "doc"},
            {"application/vnd.ms-excel", "xls"},
            {"text/plain", "txt"},
            {"text/markdown", "md"},
            {"text/csv", "csv"},
            {"application/json", "json"},
            {"application/xml", "xml"},
            {"text/xml", "xml"},
            {"text/html", "html"},
        };

        /// <summary>How a file part gets represented.</summary>
        public enum Route
        {
            /// <summary>Text or JSON-unescapable plain content: decode and
            /// embed it directly.</summary>
            PlainText,
            /// <summary>Binary with an extension the converter handles
            /// (PDF, DOCX, XLSX): hand the raw bytes to the converter with
            /// the mapped target.</summary>
            Canvio,
            /// <summary>Anything that cannot be turned into text: replace
            /// it with <see cref="BuildUnsupportedTextPart"/> instead of
            /// letting it fail the request.</summary>
            Unsupported,
        }
    }
}
