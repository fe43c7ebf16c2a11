/*
 * Tests request processing in RelayCore. It covers finding and pricing image parts and routing to
 * vision models, turning file attachments into text, the Canvio conversion client driven through a
 * scripted transport, image-generation modes and validation, and the body edits and readers.
 * Bodies are mostly written as raw JSON strings, and some are produced by System.Text.Json so that
 * its escaping is covered too.
 */
using System.Text;
using System.Text.Json;
using RelayCore;

namespace Tests.RelayCore;

public class RequestTests
{
    /// <summary>The header of a PNG of the given size, as a data URI: enough for the size reader.</summary>
    private static string PngDataUri(int width, int height)
    {
        // Only the first 24 bytes are filled: the fixed header in bytes 0 to 15, then width and
        // height as big-endian 32-bit values in bytes 16 to 19 and 20 to 23.
        var png = new byte[33];
        new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(png, 0);
        png[16] = (byte)(width >> 24); png[17] = (byte)(width >> 16); png[18] = (byte)(width >> 8); png[19] = (byte)width;
        png[20] = (byte)(height >> 24); png[21] = (byte)(height >> 16); png[22] = (byte)(height >> 8); png[23] = (byte)height;
        // A JSON writer may escape the slashes of the base64 text.
        return "data:image/png;base64," + Convert.ToBase64String(png).Replace("/", "\\/");
    }

    [Fact]
    public void VisionFindsImagesPricesThemAndRoutes()
    {
        var body = "{\"model\":\"qwen3.8-27b\",\"messages\":[{\"role\":\"user\",\"content\":[{\"type\":\"text\",\"text\":\"was?\"},"
            + "{\"type\":\"image_url\",\"image_url\":{\"url\":\"" + PngDataUri(64, 32) + "\"}},{\"type\":\"image_url\",\"image_url\":{\"url\":\"https://x.example/a.png\"}}]}]}";
        // Both image parts are found: the data URI and the remote URL.
        var parts = ImageParts.Find(body);
        Assert.Equal(2, parts.Count);
        Assert.True(parts[0].TryGetSize(out var w, out var h));
        Assert.Equal((64, 32), (w, h));
        // The six tokens are the QwenVl rule applied to the 64 by 32 size read above.
        Assert.Equal(6, parts[0].Tokens(VisionCostRule.QwenVl));
        // A remote URL offers no bytes to read a size from, so the rule's UnknownSizeTokens price
        // applies.
        Assert.Equal(VisionCostRule.QwenVl.UnknownSizeTokens, parts[1].Tokens(VisionCostRule.QwenVl));

        // The empty pattern is dropped, and the others keep their order.
        Assert.Equal(["*llava*", "gemma-3*"], Vision.ParseConfig("{\"capable\":[\"*llava*\",\"\",\"gemma-3*\"]}"));
        // Routing depends on the requested model as well as on the images: the same body must be
        // rerouted for one model name but not for the other, and a text-only body never is.
        Assert.True(Vision.MustRouteToVision(body, "qwen3.8-27b"));
        Assert.False(Vision.MustRouteToVision(body, "qwen3.6-35b-a3b"));
        Assert.False(Vision.MustRouteToVision("{\"messages\":[{\"content\":\"nur Text\"}]}", "qwen3.8-27b"));

        // A body written by System.Text.Json ('+' as \u002B) and a JPEG whose base64 is wrapped
        // every 76 letters (escaped line breaks): both sizes read as they are, 1000 x 500.
        var jpeg = new byte[107];
        new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 82 }.CopyTo(jpeg, 0);
        new byte[] { 0xFF, 0xC0, 0, 17, 8, 0x01, 0xF4, 0x03, 0xE8 }.CopyTo(jpeg, 86);
        var written = JsonSerializer.Serialize(new[]
        {
            new { type = "image_url", image_url = new { url = PngDataUri(1000, 500).Replace("\\/", "/") } },
            new { type = "image_url", image_url = new { url = "data:image/jpeg;base64," + Convert.ToBase64String(jpeg, Base64FormattingOptions.InsertLineBreaks) } }
        });
        // This confirms the body really contains the escaped plus, so the case is exercised.
        Assert.Contains("\\u002B", written);
        // (0, 0) stands for a size that could not be read, so a failed read shows up as a
        // mismatch.
        Assert.Equal([(1000, 500), (1000, 500)], ImageParts.Find(written).Select(p => p.TryGetSize(out var pw, out var ph) ? (pw, ph) : (0, 0)));
    }

    [Fact]
    public void AttachmentsBecomeText()
    {
        // Base64 whose JSON string carries escaped line breaks, as some clients wrap it.
        var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("Zeile eins\r\nZeile zwei, lang genug für mehrere Base64-Zeilen."));
        // The breaks are inserted as JSON escapes (\n after 20 characters, \r\n after 40), not as
        // real newline characters.
        var wrapped = b64[..20] + "\\n" + b64[20..40] + "\\r\\n" + b64[40..];
        var body = "{\"messages\":[{\"role\":\"user\",\"content\":[{\"type\":\"file\",\"file\":{\"filename\":\"notiz.txt\",\"file_data\":\"data:text/plain;base64," + wrapped + "\"}}]}]}";
        var part = FileParts.Find(body).Single();
        Assert.Equal(("notiz.txt", "txt"), (part.FileName, part.Extension));
        // The decoded text has its CRLF turned into LF, as the expected string shows.
        Assert.Equal("Zeile eins\nZeile zwei, lang genug für mehrere Base64-Zeilen.", FileConversion.DecodePlainText(part));
        // System.Text.Json writes the '+' of base64 as \u002B.
        const string price = "Preis: 5 € + MwSt. (brutto >>> netto)";
        var written = JsonSerializer.Serialize(new { type = "file", file = new { filename = "preis.txt", file_data = "data:text/plain;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(price)) } });
        // The text with the euro sign must come back byte for byte after the round trip through
        // System.Text.Json.
        Assert.Equal(price, FileConversion.DecodePlainText(FileParts.Find(written).Single()));

        // Each file part is replaced by the text part the callback builds, and count reports how
        // many were replaced.
        var replaced = FileConversion.ReplaceFileParts(body, p => FileConversion.BuildConvertedTextPart(p, FileConversion.DecodePlainText(p)), out var count);
        Assert.Equal(1, count);
        Assert.Contains("{\"type\":\"text\",\"text\":\"", replaced);
        Assert.Contains("Zeile eins\\nZeile zwei", replaced);
        // When conversion throws, the file part stays in place, so the file name is still in the
        // body.
        Assert.Contains("notiz.txt", FileConversion.ReplaceFileParts(body, _ => throw new IOException(), out _));

        var doc = Cinfo.Parse("{\"schema_version\":\"1\",\"extraction\":{\"status\":\"partial\"},\"content\":{\"text\":\" Seite 1\\r\\nSeite 2 \"},\"limits\":{\"truncated\":true,\"original_chars\":900,\"max_chars\":500},\"warnings\":[\"Seite 3 unlesbar.\"]}");
        var text = Cinfo.ToText(doc);
        // The content text is trimmed and its CRLF becomes LF.
        Assert.Equal("Seite 1\nSeite 2", text.Text);
        // Each warning loses its final period and gets a prefix naming the service, and the
        // truncation limits become a sentence with 500 of 900 characters.
        Assert.Equal(["conversion service: Seite 3 unlesbar", "the conversion service shortened the text to 500 of 900 characters"], text.Missing);
        // A JSON array is not a document, so Parse returns null.
        Assert.Null(Cinfo.Parse("[1]"));
    }

    [Fact]
    public void CanvioClientUploadsConvertsAndFetches()
    {
        // A small converter service behind the transport the caller hands in.
        var chunks = new Dictionary<int, byte[]>();
        var polls = 0;
        var failedOnce = false;
        // Scripts the service by method and path. An upload of 10 bytes gets a chunk size of 4 and
        // three chunks. The first PUT of chunk 1 fails with 502, because the guard sets failedOnce
        // while it matches, so a retry must follow. The first job poll reports running and the
        // second done. The result returns the stored chunks in order.
        CanvioTransport service = (method, path, body, contentType, timeout) => (method, path) switch
        {
            ("POST", "/uploads") => Json(200, "{\"upload_id\":\"u1\",\"chunk_size\":4,\"total_chunks\":3}"),
            ("PUT", "/uploads/u1/chunks/1") when !failedOnce && (failedOnce = true) => new CanvioResponse { Status = 502 },
            ("PUT", _) when path.StartsWith("/uploads/u1/chunks/") => Store(int.Parse(path[19..]), body),
            ("POST", "/uploads/u1/complete") => Json(200, "{\"status\":\"complete\"}"),
            ("POST", "/jobs") => Json(201, "{\"jobs\":[{\"id\":\"j1\",\"status\":\"queued\"}]}"),
            ("GET", "/jobs/j1") => Json(200, ++polls < 2 ? "{\"id\":\"j1\",\"status\":\"running\"}" : "{\"id\":\"j1\",\"status\":\"done\"}"),
            ("GET", "/jobs/j1/result") => new CanvioResponse { Status = 200, Body = chunks.OrderBy(c => c.Key).SelectMany(c => c.Value).ToArray() },
            _ => Json(404, "{\"error\":\"not_found\"}"),
        };
        CanvioResponse Store(int n, byte[] data) { chunks[n] = data; return new CanvioResponse { Status = 200 }; }
        static CanvioResponse Json(int status, string text) => new() { Status = status, Body = Encoding.UTF8.GetBytes(text) };

        var clock = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Sleeping only moves the fake clock forward, so retries and polling cost no real time and
        // the five-minute deadline is measured on that clock.
        var client = new CanvioClient(service, ms => clock = clock.AddMilliseconds(ms), () => clock);
        var deadline = clock.AddMinutes(5);
        var data = Encoding.UTF8.GetBytes("0123456789");
        Assert.Equal("u1", client.Upload(data, "a.docx", "application/octet-stream", deadline));
        // The count matches total_chunks, even though chunk 1 needed two PUTs.
        Assert.Equal(3, client.LastChunkCount);
        var job = client.CreateJob("u1", "docx", FileConversion.CinfoTarget, "ref", null, deadline);
        Assert.Null(client.GetJob("missing", deadline));
        // An unknown job returns null, and LastError is built from the HTTP status and the
        // service's error field.
        Assert.Equal("Status: HTTP 404 not_found", client.LastError);
        // A wait that succeeds leaves no error of an earlier call behind.
        Assert.Equal("done", client.WaitForJob(job.Id, deadline).Status);
        Assert.Null(client.LastError);
        Assert.Equal(data, client.GetResult(job.Id, deadline));
    }

    [Fact]
    public void ImageLaneDetectsModeAndValidates()
    {
        // A base image together with a mask means inpainting. ModeOf reads the same choice from
        // the JSON, and init_image alone gives image-to-image.
        Assert.Equal(ImageGen.Mode.Inpaint, ImageGen.DetectMode(true, true));
        Assert.Equal(ImageGen.Mode.Img2Img, ImageGen.ModeOf("{\"prompt\":\"p\",\"init_image\":\"data:...\"}"));
        Assert.Equal(ImageGen.Mode.Txt2Img, ImageGen.ModeOf("{\"prompt\":\"image of a cat\"}"));
        // Validate returns null for valid input. Otherwise the message starts with the rule or
        // field that failed: a mask without a base image, a NaN strength, or n set to zero.
        Assert.Null(ImageGen.Validate(true, false, 0.6, 30, 512, 512, 1));
        Assert.StartsWith("A mask requires a base image", ImageGen.Validate(false, true, 0.5, 30, 512, 512, 1));
        Assert.StartsWith("'strength'", ImageGen.Validate(true, false, double.NaN, 30, 512, 512, 1));
        Assert.StartsWith("'n'", ImageGen.Validate(false, false, 0, 30, 512, 512, 0));
        // The model name is matched after trimming and without regard to case, and the shorter
        // "auto:image" does not match.
        Assert.True(ImageGen.IsImageGenModel(" AUTO:imagegen "));
        Assert.False(ImageGen.IsImageGenModel("auto:image"));
    }

    [Fact]
    public void BodyEditsSetLimitsAndReadPrompts()
    {
        // A missing max_tokens is added in front of the other fields.
        Assert.Equal("{\"max_tokens\":512,\"model\":\"m\"}", BodyEdit.SetMaxTokens("{\"model\":\"m\"}", 512));
        // Both existing limits are lowered to 64, and the space after the first colon is kept.
        Assert.Equal("{\"max_tokens\": 64,\"max_completion_tokens\":64}", BodyEdit.SetMaxTokens("{\"max_tokens\": 9000,\"max_completion_tokens\":9000}", 64));

        var prompt = "{\"messages\":[{\"role\":\"system\",\"content\":\"sei kurz\"},{\"role\":\"user\",\"content\":\"Grüezi \\\"Welt\\\"\\n" + new string('x', 2000) + "ENDE\"}]}";
        BodyEdit.ExtractPromptInfo(prompt, out var chars, out var preview);
        // chars counts the whole body as given, not only the user text.
        Assert.Equal(prompt.Length, chars);
        Assert.StartsWith("Grüezi \"Welt\"\n", preview);
        Assert.EndsWith("xENDE", preview);
        // The preview starts with the unescaped user text and ends with its last characters. The
        // head before " ... " stays within 600 UTF-8 bytes.
        Assert.True(Encoding.UTF8.GetByteCount(preview.Split(" ... ")[0]) <= 600);

        BodyEdit.ExtractRespInfo("data: {\"choices\":[{\"delta\":{\"content\":\"Hal\"}}]}\n\ndata: {\"choices\":[{\"delta\":{\"content\":\"lo\"}}]}\n\n", out _, out var answer);
        // The delta contents of the stream events are joined in order.
        Assert.Equal("Hallo", answer);

        Assert.Equal("{\"reasoning_effort\":\"medium\"}", ReasoningEffort.Normalize("{\"reasoning_effort\":\"HIGH\"}", out var from, out var to));
        // "HIGH" is rewritten as "medium", and the original is reported in lower case.
        Assert.Equal(("high", "medium"), (from, to));
        Assert.Equal("{\"reasoning_effort\":\"low\"}", ReasoningEffort.Normalize("{\"reasoning_effort\":\"low\"}", out from, out _));
        // A value that is already accepted is left unchanged, and from stays empty.
        Assert.Equal("", from);
    }
}
