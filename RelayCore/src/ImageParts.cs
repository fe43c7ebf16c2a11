using System;
using System.Collections.Generic;

namespace RelayCore
{
    /// <summary>
    /// One image content block in a serialized request body: an OpenAI
    /// chat-completions <c>image_url</c> part (URL or data URI) or an
    /// Anthropic <c>source</c> (url or base64 data).
    /// </summary>
    public sealed class ImagePart
    {
        private readonly string _text;
        private bool _sizeRead;
        private int _w, _h;

        internal ImagePart(string text, int start, int end, bool anthropic, int dataStart, int dataEnd, string mediaType)
        {
            _text = text;
            Start = start; End = end;
            IsAnthropic = anthropic;
            DataStart = dataStart; DataEnd = dataEnd;
            MediaType = mediaType;
            // The base64 start is computed once here because DataStart and DataEnd never change
            // after construction.
            Base64Start = FindBase64Start();
        }

        internal string Text { get { return _text; } }

        /// <summary>
        /// The picture reference exactly as it appears inside the couriered
        /// JSON string (still escaped). For an Anthropic inline source, which
        /// has no reference of that form, it comes back as the equivalent
        /// <c>data:</c> URI (media type defaulting to <c>image/jpeg</c>).
        /// </summary>
        public string ImageUrlEscaped()
        {
            // An Anthropic inline source holds bare base64 with no data: prefix, so the prefix is
            // rebuilt from the media type.
            if (IsAnthropic && IsInline)
                return "data:" + (string.IsNullOrEmpty(MediaType) ? "image/jpeg" : MediaType) +
                       ";base64," + _text.Substring(Base64Start, DataEnd - Base64Start);
            return _text.Substring(DataStart, DataEnd - DataStart);
        }
        /// <summary>Start of the whole part object (its opening brace).</summary>
        public int Start { get; private set; }
        /// <summary>End of the whole part object (its closing brace).</summary>
        public int End { get; private set; }
        /// <summary>Length of the whole part object, braces included.</summary>
        public int Length { get { return End - Start + 1; } }

        /// <summary>True for an Anthropic content block; URLs then live under <c>source</c>.</summary>
        public bool IsAnthropic { get; private set; }

        /// <summary>Start of the image reference itself (the URL string, or for
        /// an Anthropic base64 source the first character of the data).</summary>
        public int DataStart { get; private set; }
        /// <summary>End of the image reference.</summary>
        public int DataEnd { get; private set; }

        /// <summary>The declared media type of an Anthropic source (null when absent).</summary>
        public string MediaType { get; private set; }

        /// <summary>First base64 character when the image is embedded, -1 for a URL reference.</summary>
        public int Base64Start { get; private set; }
        public bool IsInline { get { return Base64Start >= 0; } }

        /// <summary>Pixel size read from an embedded image's own header; false for URL references or unreadable bytes.</summary>
        public bool TryGetSize(out int width, out int height)
        {
            // The header is read at most once and the result cached, unreadable results included,
            // so repeated token counts cost nothing.
            if (!_sizeRead)
            {
                _sizeRead = true;
                if (!IsInline || !ImageSize.TryFromBase64(_text, Base64Start, DataEnd, out _w, out _h))
                { _w = 0; _h = 0; }
            }
            width = _w; height = _h;
            // A zero width stands for unknown size.
            return _w > 0;
        }

        /// <summary>Token estimate for this part under the given rule (unknown size mapped to its conservative estimate).</summary>
        public int Tokens(VisionCostRule rule)
        {
            int w, h;
            if (!TryGetSize(out w, out h)) return rule.UnknownSizeTokens;
            return rule.Tokens(w, h);
        }

        private int FindBase64Start()
        {
            if (IsAnthropic)
                return StartsWith(_text, DataStart, DataEnd, "http") ? -1 : DataStart;
            if (!StartsWith(_text, DataStart, DataEnd, "data:")) return -1;
            int comma = _text.IndexOf(',', DataStart, DataEnd - DataStart);
            if (comma < 0) return -1;
            // The ";base64" marker is searched only in the header before the comma, so the same
            // text inside the payload is never found.
            bool base64 = _text.IndexOf(";base64", DataStart, comma - DataStart, StringComparison.OrdinalIgnoreCase) >= 0;
            return base64 ? comma + 1 : -1;
        }

        internal static bool StartsWith(string s, int start, int end, string prefix)
        {
            return (end - start) >= prefix.Length &&
                   string.Compare(s, start, prefix, 0, prefix.Length, StringComparison.OrdinalIgnoreCase) == 0;
        }
    }

    /// <summary>
    /// Finds image and document content blocks in serialized request bodies
    /// without parsing the whole JSON: an image is {"type":"image_url"} or an
    /// Anthropic {"type":"image"}; a document is {"type":"file"} with file_data
    /// (chat completions) or a document source (Anthropic). A single linear
    /// pass tracks key context; strings are skipped as units, so the word
    /// "type" inside message content cannot fool it.
    /// </summary>
    public static class ImageParts
    {
        /// <summary>All image parts in textual order; empty for trivial input.</summary>
        public static List<ImagePart> Find(string text)
        {
            var found = new List<ImagePart>();
            if (string.IsNullOrEmpty(text)) return found;
            // A body without the word "image" cannot hold an image part, so the scan is skipped.
            if (text.IndexOf("image", StringComparison.OrdinalIgnoreCase) < 0) return found;
            Scan(text, found, null);
            return found;
        }

        /// <summary>All document parts (<c>{"type":"file"}</c>, Anthropic
        /// <c>document</c>) in textual order; empty for trivial input.</summary>
        internal static List<FilePart> FindFiles(string text)
        {
            var found = new List<FilePart>();
            if (string.IsNullOrEmpty(text)) return found;
            if (text.IndexOf("file_data", StringComparison.Ordinal) < 0 &&
                text.IndexOf("\"document\"", StringComparison.OrdinalIgnoreCase) < 0) return found;
            Scan(text, null, found);
            return found;
        }

        private static void Scan(string text, List<ImagePart> imgs, List<FilePart> files)
        {
            var stack = new List<Frame>();
            int n = text.Length;
            for (int i = 0; i < n; i++)
            {
                char c = text[i];
                if (c == '"')
                {
                    int e = i + 1;
                    while (e < n)
                    {
                        char d = text[e];
                        // A backslash skips the next character too, so an escaped quote never ends
                        // the string; at the end of the text this can pass n, which the next line
                        // caps.
                        if (d == '\\') { e += 2; continue; }
                        if (d == '"') break;
                        e++;
                    }
                    if (e > n) e = n;
                    var top = stack.Count > 0 ? stack[stack.Count - 1] : null;
                    if (top != null && top.IsObject)
                    {
                        if (top.ExpectKey)
                        {
                            int klen = e - (i + 1);
                            // Keys longer than 32 characters are stored as empty, since no key
                            // this scanner acts on is that long.
                            top.Key = klen <= 32 ? text.Substring(i + 1, klen) : "";
                            top.ExpectKey = false;
                        }
                        else OnString(text, top, i + 1, e);
                    }
                    // Jumping to the closing quote skips the whole string, so brackets and commas
                    // inside it never touch the stack.
                    i = e;
                }
                else if (c == '{' || c == '[')
                {
                    var parent = stack.Count > 0 ? stack[stack.Count - 1] : null;
                    stack.Add(new Frame
                    {
                        IsObject = (c == '{'),
                        Start = i,
                        ParentKey = parent != null && parent.IsObject ? parent.Key : null,
                        ExpectKey = (c == '{')
                    });
                }
                else if (c == '}' || c == ']')
                {
                    // An unbalanced closing bracket is ignored instead of breaking the scan.
                    if (stack.Count == 0) continue;
                    var f = stack[stack.Count - 1];
                    stack.RemoveAt(stack.Count - 1);
                    if (f.IsObject) OnObjectClosed(text, f,
                           stack.Count > 0 ? stack[stack.Count - 1] : null, i, imgs, files);
                }
                else if (c == ',')
                {
                    var top = stack.Count > 0 ? stack[stack.Count - 1] : null;
                    // A comma in an object means the next string is a key again.
                    if (top != null && top.IsObject) { top.ExpectKey = true; top.Key = null; }
                }
            }
            // Parts are reported when they close, so an inner part would come before its outer
            // one; sorting restores start order.
            if (imgs != null) imgs.Sort(delegate(ImagePart a, ImagePart b) { return a.Start.CompareTo(b.Start); });
            if (files != null) files.Sort(delegate(FilePart a, FilePart b) { return a.Start.CompareTo(b.Start); });
        }

        /// <summary>Whether a body carries any image part.</summary>
        public static bool Any(string text)
        {
            return Find(text).Count > 0;
        }

        private static void OnString(string t, Frame f, int s, int e)
        {
            switch (f.Key)
            {
                case "type":
                    f.TypeIsImage = (e - s == 5
                                     && string.Compare(t, s, "image", 0, 5, StringComparison.OrdinalIgnoreCase) == 0);
                    f.TypeIsDocument = (e - s == 8
                                     && string.Compare(t, s, "document", 0, 8, StringComparison.OrdinalIgnoreCase) == 0);
                    // The type value is kept only up to 16 characters, enough for the short source
                    // type names compared later.
                    f.TypeValue = e - s <= 16 ? t.Substring(s, e - s) : null;
                    break;
                case "url":
                    f.UrlS = s; f.UrlE = e; break;
                case "data":
                    f.DataS = s; f.DataE = e; break;
                case "media_type":
                    f.MediaType = e - s <= 128 ? t.Substring(s, e - s) : null;
                    break;
                case "image_url":
                    // OpenAI image_url values are {"url":".."} objects, but a
                    // bare string form still counts.
                    if (ImagePart.StartsWith(t, s, e, "data:") || ImagePart.StartsWith(t, s, e, "http"))
                    { f.ImgS = s; f.ImgE = e; }
                    break;
                case "file_data":
                    // Only data URIs count as file data; file IDs and other strings are ignored.
                    if (ImagePart.StartsWith(t, s, e, "data:")) { f.FileDataS = s; f.FileDataE = e; }
                    break;
                case "filename":
                case "title":
                    // OpenAI file objects carry filename, Anthropic document sources
                    // carry either filename or title; both name the file.
                    f.FileName = e - s <= 260 ? t.Substring(s, e - s) : null;
                    break;
            }
        }

        private static void OnObjectClosed(string t, Frame f, Frame parent, int end,
                                           List<ImagePart> imgs, List<FilePart> files)
        {
            if (imgs != null)
            {
                if (f.ImgS >= 0)
                    imgs.Add(new ImagePart(t, f.Start, end, false, f.ImgS, f.ImgE, null));
                else if (f.TypeIsImage && f.SrcS >= 0)
                    imgs.Add(new ImagePart(t, f.Start, end, true, f.SrcS, f.SrcE, f.SrcMediaType));
            }
            if (files != null)
            {
                // A file object nested under "file" takes priority; the check against ParentKey
                // "file" below stops that inner object from being reported a second time.
                if (f.FileS >= 0)
                    files.Add(new FilePart(t, f.Start, end, false, f.FileS, f.FileE, null, f.FileFileName, false));
                else if (f.FileDataS >= 0 && f.ParentKey != "file")
                    files.Add(new FilePart(t, f.Start, end, false, f.FileDataS, f.FileDataE, null, f.FileName, false));
                else if (f.TypeIsDocument && f.SrcS >= 0)
                    files.Add(new FilePart(t, f.Start, end, true, f.SrcS, f.SrcE, f.SrcMediaType, f.FileName,
                              string.Equals(f.SrcType, "text", StringComparison.OrdinalIgnoreCase)));
            }
            // Values are handed up only to an enclosing object; a part directly inside an array
            // has nothing to receive them.
            if (parent == null || !parent.IsObject) return;
            if (f.ParentKey == "image_url" && f.UrlS >= 0)
            {
                parent.ImgS = f.UrlS; parent.ImgE = f.UrlE;
            }
            else if (f.ParentKey == "file" && f.FileDataS >= 0)
            {
                parent.FileS = f.FileDataS; parent.FileE = f.FileDataE;
                parent.FileFileName = f.FileName;
            }
            else if (f.ParentKey == "source")
            {
                // Inline data wins over a URL when a source carries both.
                if (f.DataS >= 0) { parent.SrcS = f.DataS; parent.SrcE = f.DataE; }
                else if (f.UrlS >= 0) { parent.SrcS = f.UrlS; parent.SrcE = f.UrlE; }
                parent.SrcMediaType = f.MediaType;
                parent.SrcType = f.TypeValue;
            }
        }

        private sealed class Frame
        {
            public bool IsObject;
            public int Start;
            public string ParentKey;
            public bool ExpectKey;
            public string Key;
            public bool TypeIsImage;
            /// <summary>
            /// -1 marks a range that was never seen; end indices are read only when the matching
            /// start is set.
            /// </summary>
            public int UrlS = -1, UrlE, DataS = -1, DataE;
            public string MediaType;
            public int ImgS = -1, ImgE;
            public int SrcS = -1, SrcE;
            public string SrcMediaType;
            public string SrcType;
            public bool TypeIsDocument;
            public string TypeValue;
            public int FileDataS = -1, FileDataE;
            public string FileName;
            public int FileS = -1, FileE;
            public string FileFileName;
        }
    }
}
