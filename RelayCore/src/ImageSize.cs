using System;
using System.Text;

namespace RelayCore
{
    /// <summary>Pixel size of an inline base64 image, read from its own header (PNG, GIF, JPEG, WebP).</summary>
    public static class ImageSize
    {
        // JPEG keeps its size behind the EXIF and ICC segments, so more than a fixed header is read.
        private const int MaxHeaderChars = 65536;

        public static bool TryFromBase64(string text, int start, int end, out int w, out int h)
        {
            w = 0; h = 0;
            if (text == null || start < 0 || end > text.Length || start >= end) return false;
            // Read the way attachments are (escapes of the JSON string, url-safe alphabet); a cut
            // header keeps whole base64 quads only.
            var sb = FileConversion.Base64Letters(text, start, end, MaxHeaderChars);
            sb.Length -= sb.Length % 4;
            byte[] b;
            try { b = Convert.FromBase64String(sb.ToString()); }
            catch (FormatException) { return false; }
            return Read(b, out w, out h) && w > 0 && h > 0;
        }

        private static bool Read(byte[] b, out int w, out int h)
        {
            w = 0; h = 0;
            if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
            {
                w = Be32(b, 16); h = Be32(b, 20);
                return true;
            }
            if (b.Length >= 10 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F')
            {
                w = b[6] | b[7] << 8; h = b[8] | b[9] << 8;
                return true;
            }
            if (b.Length >= 30 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P')
            {
                string kind = Encoding.ASCII.GetString(b, 12, 4);
                if (kind == "VP8 ") { w = (b[26] | b[27] << 8) & 0x3FFF; h = (b[28] | b[29] << 8) & 0x3FFF; return true; }
                if (kind == "VP8L") { w = 1 + (b[21] | (b[22] & 0x3F) << 8); h = 1 + (b[22] >> 6 | b[23] << 2 | (b[24] & 0x0F) << 10); return true; }
                if (kind == "VP8X") { w = 1 + (b[24] | b[25] << 8 | b[26] << 16); h = 1 + (b[27] | b[28] << 8 | b[29] << 16); return true; }
                return false;
            }
            if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < b.Length)
                {
                    if (b[i] != 0xFF) return false;
                    byte marker = b[i + 1];
                    int len = b[i + 2] << 8 | b[i + 3];
                    // SOF0..SOF15 carry the frame size; C4 (DHT), C8 and CC (DAC) do not.
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        h = b[i + 5] << 8 | b[i + 6]; w = b[i + 7] << 8 | b[i + 8];
                        return true;
                    }
                    i += 2 + len;
                }
            }
            return false;
        }

        private static int Be32(byte[] b, int i)
        {
            return b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];
        }
    }

    /// <summary>Whether a request body carries an image; the scan is <see cref="ImageParts"/>'.</summary>
    public static class ImageRequest
    {
        public static bool HasImage(string body)
        {
            return ImageParts.Any(body);
        }
    }
}
