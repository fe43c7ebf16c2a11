// Stand-in for an InvokeAI server (an image-generation engine), for runs and tests on this machine
// (127.0.0.1 only). It lists one installed main model (INVOKEAI_MODEL, "name:base"), takes image
// uploads (PNG or JPEG; anything else is refused with 415), and for each enqueued graph "renders"
// a blank PNG of the size its noise node asks for; the queue item completes on its second poll.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls(Environment.GetEnvironmentVariable("INVOKEAI_URL") ?? "http://127.0.0.1:9090");
builder.Logging.ClearProviders();
var app = builder.Build();
var model = (Environment.GetEnvironmentVariable("INVOKEAI_MODEL") ?? "SDXL Test:sdxl").Split(':');
var images = new ConcurrentDictionary<string, byte[]>();
var items = new ConcurrentDictionary<long, (string Image, int Polls)>();
long next = 0;

app.MapGet("/api/v2/models/", () => Results.Json(new { models = new[] { new { key = "main-1", hash = "blake3:1", name = model[0], @base = model[1], type = "main" } } }));
app.MapPost("/api/v1/images/upload", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    using var data = new MemoryStream();
    await form.Files[0].CopyToAsync(data);
    var bytes = data.ToArray();
    // Like InvokeAI, it takes only what opens as an image (PNG or JPEG here).
    if (!bytes.AsSpan().StartsWith((byte[])[0x89, (byte)'P', (byte)'N', (byte)'G']) && !bytes.AsSpan().StartsWith((byte[])[0xFF, 0xD8]))
        return Results.Json(new { detail = "Failed to create image" }, statusCode: 415);
    var name = $"upload-{Interlocked.Increment(ref next)}.png";
    images[name] = bytes;
    return Results.Json(new { image_name = name });
});
app.MapPost("/api/v1/queue/default/enqueue_batch", async (HttpRequest request) =>
{
    var graph = (await JsonNode.ParseAsync(request.Body))?["batch"]?["graph"]?["nodes"]?.AsObject();
    var size = graph?.Select(n => n.Value).FirstOrDefault(n => n?["width"] is not null && n?["height"] is not null);
    if (size is null) return Results.UnprocessableEntity(new { detail = "graph without a size" });
    var id = Interlocked.Increment(ref next);
    var name = $"image-{id}.png";
    images[name] = BlankPng(size["width"]!.GetValue<int>(), size["height"]!.GetValue<int>());
    items[id] = (name, 0);
    return Results.Json(new { item_ids = new[] { id } });
});
app.MapGet("/api/v1/queue/default/i/{id:long}", (long id) =>
{
    if (!items.TryGetValue(id, out var item)) return Results.NotFound();
    items[id] = item with { Polls = item.Polls + 1 };
    return item.Polls == 0
        ? Results.Json(new { item_id = id, status = "in_progress" })
        : Results.Json(new { item_id = id, status = "completed", session = new { results = new Dictionary<string, object> { ["l2i"] = new { image = new { image_name = item.Image } } } } });
});
app.MapGet("/api/v1/images/i/{name}/full", (string name) => images.TryGetValue(name, out var png) ? Results.File(png, "image/png") : Results.NotFound());
app.Run();

// A transparent RGBA PNG of the given size.
static byte[] BlankPng(int width, int height)
{
    using var png = new MemoryStream();
    png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
    var header = new byte[13];
    BinaryPrimitives.WriteInt32BigEndian(header, width);
    BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
    header[8] = 8; header[9] = 6;
    Chunk("IHDR", header);
    using (var raw = new MemoryStream())
    {
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
            for (var y = 0; y < height; y++) z.Write(new byte[1 + width * 4]);
        Chunk("IDAT", raw.ToArray());
    }
    Chunk("IEND", []);
    return png.ToArray();

    void Chunk(string type, byte[] data)
    {
        var head = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
        System.Text.Encoding.ASCII.GetBytes(type, head.AsSpan(4));
        png.Write(head);
        png.Write(data);
        var crc = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32([.. head[4..], .. data]));
        png.Write(crc);
    }
}

// PNG's CRC-32 (polynomial 0xEDB88320), bit by bit: the images are small.
static uint Crc32(byte[] data)
{
    var crc = 0xFFFFFFFFu;
    foreach (var b in data)
    {
        crc ^= b;
        for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
    }
    return ~crc;
}
