/*
 * Translates an OpenAI-style image-generation request into jobs on an InvokeAI server and returns
 * the finished images as an OpenAI-style JSON body. GenerateAsync drives the flow: it parses the
 * body into an ImageGenRequest, reads the server's model list, picks a main model, uploads any
 * input, mask, control and IP-adapter images, then for each requested image builds a node graph
 * (SDXL/SD or FLUX), enqueues it, polls the queue item until it completes and downloads the PNG.
 * Uploads must happen before graph building because the graphs refer to the returned server-side
 * image names. Failures are returned as OpenAI-style error responses with an HTTP status instead
 * of being thrown to the caller.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LLMProxy2.Services;

/// <summary>
/// OpenAI-Bildprotokoll fuer einen *nativen* InvokeAI-Server.
///
/// Wird hier gebraucht, weil InvokeAI keinen OpenAI-Images-Endpunkt hat. Der Adapter
/// uebersetzt POST /v1/images/generations (OpenAI-Format, inkl. input_image = img2img und
/// mask_image = Inpainting) in InvokeAIs Queue-API
/// (v1 fuer Jobs/Bilder, v2 fuer den Modell-Scan) und liest das fertige Bild als
/// base64 zurueck:
///
///   GET  /api/v2/models/                       -> installierte Modelle (Scan)
///   POST /api/v1/images/upload                 -> input_image/mask_image als Image hochladen
///   POST /api/v1/queue/default/enqueue_batch   -> Graph einreihen
///   GET  /api/v1/queue/default/i/{item_id}     -> warten auf status completed
///   GET  /api/v1/images/i/{image_name}/full    -> PNG holen -> base64
///
/// Payload-Konvention: Felder duerfen top-level, unter extra_body oder unter extra_body.invoke liegen
/// (steps, sampler, strength, mask_image, controlnet, ip_adapter, loras, ...).
/// Das Haupt-Modell kommt per Namens-Match aus dem Scan (sonst bevorzugt SDXL).
///
/// Bildmodus: txt2img; mit input_image -> img2img (denoise_latents); mit input_image +
/// mask_image -> SDXL-Inpainting (INPAINT); FLUX-Inpaint (Fill) ist nicht angebunden.
/// Aktiv fuer SDXL (sdxl_model_loader) und FLUX (flux_model_loader).
/// </summary>
public sealed class InvokeAiAdapter
{
    /// <summary>
    /// Every backend call goes through this client; each request and response message is created
    /// and disposed per call, while the client itself is only held.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// The constructor substitutes a no-op delegate for null, so every method can log without a
    /// null check.
    /// </summary>
    private readonly Action<string> _log;

    /// <summary>Modi (RelayCore.ImageGen.Mode) kommen aus dem freigegebenen RelayCore.</summary>
    internal sealed class ImageGenRequest
    {
        /// <summary>
        /// Model is matched against installed main models by name or key; empty prompts are still
        /// sent to the conditioning nodes as empty strings.
        /// </summary>
        public string Model = "", Prompt = "", NegativePrompt = "";
        /// <summary>
        /// Defaults apply when the body omits size or n; the parser later clamps Width and Height
        /// to 64..4096 and raises N to at least 1.
        /// </summary>
        public int Width = 1024, Height = 1024, N = 1;
        public int Steps = 30;
        public double Cfg = 7.0;           // SDXL/SD: cfg_scale (aus cfg, cfg_scale oder guidance_scale)
        public double Guidance = 3.5;      // FLUX: guidance (distilliert; separat von guidance_scale)
        /// <summary>
        /// Passed verbatim as the scheduler of denoise_latents in the SDXL/SD graph; the FLUX graph
        /// never reads it.
        /// </summary>
        public string Scheduler = "euler_a";
        /// <summary>
        /// A negative seed means random: each image then draws its own seed, while a seed of 0 or
        /// more yields seed, seed+1, ... for images 0..N-1.
        /// </summary>
        public long Seed = -1;
        /// <summary>
        /// Both graphs use denoising_start = 1 - Strength when an init image exists, e.g. 0.75
        /// gives 0.25, so the last 75% of the schedule reworks the image; without an init image the
        /// start is 0.
        /// </summary>
        public double Strength = 0.75;     // v5: denoising_start/end im denoise_latents-Knoten (nicht im Model-Loader)
        public string InitImageB64 = "";   // init_image/image -> hochgeladenes Eingabebild
        public string MaskB64 = "";        // mask/mask_image -> hochgeladene Maske
        // ControlNet/IP-Adapter sind eigene Knoten (controlnet, ip_adapter). Eintraege kommen aus dem Body
        // (controlnet/control, ip_adapter, loras).
        public List<ImageRef> ControlNets = new();
        public List<ImageRef> IpAdapters = new();
        public List<string> Loras = new();
        /// <summary>
        /// Init and mask presence is decided only by a non-empty base64 string; the data itself is
        /// first checked when it is decoded for upload.
        /// </summary>
        public bool HasInit => !string.IsNullOrEmpty(InitImageB64);
        public bool HasMask => !string.IsNullOrEmpty(MaskB64);
        /// <summary>
        /// Recomputed on every read from HasInit and HasMask; in this class it only feeds the
        /// summary log line.
        /// </summary>
        public RelayCore.ImageGen.Mode Mode => RelayCore.ImageGen.DetectMode(HasInit, HasMask);
    }

    /// <summary>
    /// One control or IP-adapter entry; its uploaded name is stored separately in UploadedImages at
    /// the same list index, so order must be kept.
    /// </summary>
    internal sealed class ImageRef
    {
        public string ImageB64 = "";       // base64, data-URI-Prefix evtl. schon entfernt
        public string Model = "";          // Modellname/Key (ControlNet bzw. IP-Adapter)
        /// <summary>
        /// Defaults to 1.0 when the entry gives no weight or is a bare string; sent as
        /// control_weight for ControlNet and weight for IP-Adapter.
        /// </summary>
        public double Weight = 1.0;        // Gewichtung (control_weight bzw. weight)
    }

    /// <summary>
    /// Subset of one record from the v2 model list; missing or non-string fields become empty
    /// strings, and Key is the one field ModelIdentifier always sends.
    /// </summary>
    internal sealed class InvokeModel
    {
        public string Key = "", Hash = "", Name = "", Base = "", Type = "";
    }

    /// <summary>
    /// ControlNames and IpNames are filled in request order; ReadImageRefs keeps only refs that
    /// carry an image, so index i here pairs with index i in the request lists.
    /// </summary>
    internal sealed class UploadedImages
    {
        public string InitName = "", MaskName = "";
        public List<string> ControlNames = new();
        public List<string> IpNames = new();
    }

    /// <summary>
    /// Paths are appended to the backend base with its trailing slashes removed; QueueItem and
    /// ImageFull still need the item id or image name appended.
    /// </summary>
    internal static class Schema
    {
        public const string QueueId = "default";
        public const string ModelsList = "/api/v2/models/";
        public const string ImageUpload = "/api/v1/images/upload";
        public const string EnqueueBatch = "/api/v1/queue/default/enqueue_batch";
        public const string QueueItem = "/api/v1/queue/default/i/";
        public const string ImageFull = "/api/v1/images/i/";
        public const string SdxlModelLoader = "sdxl_model_loader";
        public const string MainModelLoader = "main_model_loader";
        public const string SdxlCompel = "sdxl_compel_prompt";
        public const string Compel = "compel";
        public const string Noise = "noise";
        public const string DenoiseLatents = "denoise_latents";
        public const string L2i = "l2i";
        public const string I2l = "i2l";
        public const string CreateDenoiseMask = "create_denoise_mask";
        public const string ImageToLatentsVae = "vae";           // vae_encode nimmt den VAE als "vae"
        public const string FluxModelLoader = "flux_model_loader";   // model + t5_encoder + clip_embed + vae
        public const string FluxTextEncoder = "flux_text_encoder";   // CLIP + T5 (t5_max_seq_len kommt vom Loader)
        public const string FluxDenoise = "flux_denoise";
        public const string FluxVaeDecode = "flux_vae_decode";
        public const string FluxVaeEncode = "flux_vae_encode";
    }

    public InvokeAiAdapter(HttpClient http, Action<string> log)
    {
        _http = http;
        _log = log ?? delegate { };
    }

    /// <summary>
    /// OpenAI-Images-Request -> N InvokeAI-Jobs (Seed +i) -> N base64 in `data`.
    /// Bildmodus txt2img/img2img (SDXL+FLUX), INPAINT (SDXL); FLUX-Inpaint (Fill) -> 501.
    /// </summary>
    public async Task<HttpResponseMessage> GenerateAsync(string backendBase, string backendKey, string path,
                                                         string? body, CancellationToken ct)
    {
        // Every outcome is an HTTP response: cancellation maps to 499 and anything else thrown
        // (bad JSON, bad base64, upload, enqueue, job failure, timeout) maps to 502 with the
        // exception message.
        try
        {
            var r = ParseOpenAiImageRequest(body ?? "");
            // Validation sees the already clamped steps, size and strength; a non-null message
            // rejects the request with 400 before any backend call.
            var ge = RelayCore.ImageGen.Validate(r.HasInit, r.HasMask, r.Strength, r.Steps, r.Width, r.Height, r.N);
            if (ge is not null) return Error(400, "invalid_request_error", ge);
            // Trimming trailing slashes keeps the Schema paths, which start with '/', from
            // producing double slashes.
            backendBase = (backendBase ?? "").TrimEnd('/');

            // ListModelsAsync swallows its own errors and returns an empty list, which then
            // surfaces below as no main model and a 503.
            var models = await ListModelsAsync(backendBase, backendKey, ct);
            var main = PickMainModel(models, r.Model);
            if (main is null)
                return Error(503, "model_not_available",
                             "InvokeAI meldet kein installiertes Haupt-Bildmodell (type=main). " +
                             "Lade im Model Manager ein SDXL-/SD-/FLUX-Modell.");

            // The base of the chosen main model decides the graph family; FLUX additionally needs
            // three submodels picked from the same scan.
            var flux = IsFluxBase(main.Base);
            InvokeModel? fxT5 = null, fxClip = null, fxVae = null;
            if (flux)
            {
                fxT5 = PickByType(models, "t5_encoder");
                fxClip = PickByType(models, "clip_embed");
                // Prefers a VAE whose base contains 'flux' and otherwise takes the first VAE of
                // any base in scan order.
                fxVae = models.Find(m => string.Equals(m.Type, "vae", StringComparison.OrdinalIgnoreCase) && IsFluxBase(m.Base))
                        ?? PickByType(models, "vae");
                if (fxT5 is null || fxClip is null || fxVae is null)
                    return Error(503, "model_not_available",
                                 "FLUX braucht T5-Encoder-, CLIP-Embed- und VAE-Submodelle in InvokeAI " +
                                 "(Model Manager -> FLUX-Bundle installieren). Fehlt: " +
                                 $"{(fxT5 is null ? "t5_encoder " : "")}{(fxClip is null ? "clip_embed " : "")}{(fxVae is null ? "vae" : "")}");
                // The mask check comes after the submodel check, so a FLUX request lacking
                // submodels reports 503 before a masked one would get 501.
                if (r.HasMask)
                    return Error(501, "not_implemented",
                                 "FLUX-Inpaint (Fill) ist noch nicht angebunden; nutze txt2img/img2img oder ein SDXL-Modell.");
            }

            // 1) Bilder sequentiell hochladen (Reihenfolge: init, mask, controlnet, ip_adapter).
            var up = new UploadedImages();
            // Uploads run once before the loop and are shared by all N graphs; an empty image_name
            // from the server is stored as is, and the graph builders then leave out the init and
            // mask nodes.
            if (r.HasInit) up.InitName = await UploadImageAsync(backendBase, backendKey, r.InitImageB64, ct);
            if (r.HasMask) up.MaskName = await UploadImageAsync(backendBase, backendKey, r.MaskB64, ct);
            foreach (var c in r.ControlNets)
                if (!string.IsNullOrEmpty(c.ImageB64))
                    up.ControlNames.Add(await UploadImageAsync(backendBase, backendKey, c.ImageB64, ct));
            foreach (var ip in r.IpAdapters)
                if (!string.IsNullOrEmpty(ip.ImageB64))
                    up.IpNames.Add(await UploadImageAsync(backendBase, backendKey, ip.ImageB64, ct));

            // 2) je Bild ein Graph -> einreihen -> warten -> Bild lesen.
            var b64 = new List<string>();
            var baseSeed = r.Seed;
            for (var i = 0; i < r.N; i++)
            {
                // With Seed 42 and N 3 the graphs get 42, 43 and 44; with a negative seed each
                // image gets an independent random value.
                var seed = baseSeed >= 0 ? baseSeed + i : RandomSeed();
                var graph = flux ? BuildFluxGraph(r, main, fxT5!, fxClip!, fxVae!, up, seed)
                                 : BuildGraph(r, main, up, seed, models);
                // Jobs run strictly one after another: the next graph is enqueued only after the
                // previous image was downloaded.
                var itemId = await EnqueueAsync(backendBase, backendKey, graph, ct);
                var imageName = await WaitForImageNameAsync(backendBase, backendKey, itemId, ct);
                var bytes = await FetchImageAsync(backendBase, backendKey, imageName, ct);
                b64.Add(Convert.ToBase64String(bytes));
            }
            // Images appear in data in generation order.
            var json = BuildOpenAiImageResponse(b64);
            _log($"[invokeai] {RelayCore.ImageGen.DescribeMode(r.Mode)} model='{main.Name}' base={main.Base} n={r.N} -> {b64.Count} Bild(er)");
            return Ok(json);
        }
        catch (OperationCanceledException)
        {
            // This also catches TaskCanceledException, which HttpClient raises on its own timeout,
            // so such timeouts map to 499 as well.
            return Error(499, "cancelled", "Request abgebrochen.");
        }
        catch (Exception ex)
        {
            _log("[invokeai] Fehler: " + ex.Message);
            return Error(502, "image_generation_error", "InvokeAI-Bildgenerierung fehlgeschlagen: " + ex.Message);
        }
    }

    // ---------------------------------------------------------------- OpenAI-Body lesen
    internal static ImageGenRequest ParseOpenAiImageRequest(string body)
    {
        // An empty or whitespace body yields all defaults; malformed JSON throws JsonException,
        // which GenerateAsync turns into a 502.
        var r = new ImageGenRequest();
        if (string.IsNullOrWhiteSpace(body)) return r;
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        r.Model = Str(root, "model", "");
        r.Prompt = Str(root, "prompt", "");
        r.NegativePrompt = Str(root, "negative_prompt", "");
        var size = Str(root, "size", "");
        // size is 'WxH': '512x768' gives Width 512 and Height 768. IndexOf > 0 rejects a leading
        // 'x', a third part as in '1x2x3' is ignored, and a non-numeric part keeps both defaults;
        // an uppercase 'X' is not recognised.
        if (!string.IsNullOrEmpty(size) && size.IndexOf('x') > 0)
        {
            var parts = size.Split('x');
            if (int.TryParse(parts[0].Trim(), out var w) && int.TryParse(parts[1].Trim(), out var h)) { r.Width = w; r.Height = h; }
        }
        // n of 0 or below becomes 1; no upper bound is applied in this method.
        r.N = Math.Max(1, Int(root, "n", r.N));

        // Felder koennen direkt, unter extra_body, unter extra_body.invoke oder unter invoke liegen (InvokeAI-Feldnamen).
        var scopes = new List<JsonElement> { root };
        // Scopes are read in the order root, extra_body, extra_body.invoke, invoke, and each read
        // uses the current value as default, so later scopes win: steps 20 at top level and 40 in
        // extra_body.invoke yields 40.
        if (root.TryGetProperty("extra_body", out var eb) && eb.ValueKind == JsonValueKind.Object)
        {
            scopes.Add(eb);
            if (eb.TryGetProperty("invoke", out var inv) && inv.ValueKind == JsonValueKind.Object) scopes.Add(inv);
        }
        if (root.TryGetProperty("invoke", out var rootInv) && rootInv.ValueKind == JsonValueKind.Object) scopes.Add(rootInv);
        foreach (var s in scopes)
        {
            r.Steps = Int(s, "steps", r.Steps);
            // Within one scope cfg beats cfg_scale, which beats guidance_scale; the FLUX guidance
            // is read only from 'guidance', so guidance_scale never sets it.
            r.Cfg = Dbl(s, "cfg", Dbl(s, "cfg_scale", Dbl(s, "guidance_scale", r.Cfg)));
            r.Guidance = Dbl(s, "guidance", r.Guidance);
            // sampler beats scheduler within a scope.
            r.Scheduler = Str(s, "sampler", Str(s, "scheduler", r.Scheduler));
            r.Seed = Long(s, "seed", r.Seed);
            r.Strength = Dbl(s, "strength", r.Strength);
            // init_image beats image; only a non-empty value overrides, so an empty string in a
            // later scope doesn't clear an earlier image.
            var initImg = Str(s, "init_image", Str(s, "image", ""));
            if (!string.IsNullOrEmpty(initImg)) r.InitImageB64 = StripDataUri(initImg);
            var maskImg = Str(s, "mask", Str(s, "mask_image", ""));
            if (!string.IsNullOrEmpty(maskImg)) r.MaskB64 = StripDataUri(maskImg);
            // Eigene Felder je Knotentyp: ControlNets, IP-Adapter, LoRAs.
            ReadImageRefs(s, "controlnet", r.ControlNets);
            ReadImageRefs(s, "control", r.ControlNets);
            ReadImageRefs(s, "ip_adapter", r.IpAdapters);
            // A loras array in a later scope replaces the whole list; only non-blank strings are
            // kept, trimmed.
            if (s.TryGetProperty("loras", out var ls) && ls.ValueKind == JsonValueKind.Array)
            {
                r.Loras.Clear();
                foreach (var x in ls.EnumerateArray())
                    if (x.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(x.GetString()))
                        r.Loras.Add(x.GetString()!.Trim());
            }
        }

        // Werte auf zulaessige Bereiche begrenzen (Steps 1..150, Groesse 64..4096).
        r.Strength = RelayCore.ImageGen.ClampStrength(r.Strength);
        // Clamping runs once after all scopes are merged, so out-of-range values from any scope
        // are caught.
        r.Steps = RelayCore.ImageGen.ClampInt(r.Steps, 30, 1, 150);
        r.Width = RelayCore.ImageGen.ClampInt(r.Width, 1024, 64, 4096);
        r.Height = RelayCore.ImageGen.ClampInt(r.Height, 1024, 64, 4096);
        return r;
    }

    // Liest Bild-Refs eines Feldes: Array aus {"image":"<b64>","model":...,"weight":...} oder Strings,
    // bzw. ein einzelner String.
    private static void ReadImageRefs(JsonElement scope, string field, List<ImageRef> into)
    {
        // An absent field leaves the list untouched; an array or a non-blank string replaces it,
        // and any other kind (number, null, object, blank string) leaves it unchanged.
        if (!scope.TryGetProperty(field, out var v)) return;
        if (v.ValueKind == JsonValueKind.Array)
        {
            // Clearing first means an array in which no entry carries an image empties the list.
            into.Clear();
            foreach (var x in v.EnumerateArray())
            {
                if (x.ValueKind == JsonValueKind.Object)
                {
                    var ir = new ImageRef
                    {
                        ImageB64 = StripDataUri(Str(x, "image", "")),
                        Model = Str(x, "model", ""),
                        Weight = Dbl(x, "weight", 1.0)
                    };
                    // Object entries without an image are dropped, so every stored ref has image
                    // data; bare string entries get an empty Model and weight 1.0.
                    if (!string.IsNullOrEmpty(ir.ImageB64)) into.Add(ir);
                }
                else if (x.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(x.GetString()))
                    into.Add(new ImageRef { ImageB64 = StripDataUri(x.GetString()!) });
            }
        }
        else if (v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()))
        {
            into.Clear();
            into.Add(new ImageRef { ImageB64 = StripDataUri(v.GetString()!) });
        }
    }

    // ---------------------------------------------------------------- Graph bauen (InvokeAI-Node-Tree)
    // model_loader -> compel (pos/neg) + noise -> denoise_latents [+ i2l bei img2img, + create_denoise_mask
    // bei Inpaint, + controlnet/ip_adapter] -> l2i. denoise_latents bekommt steps/cfg_scale/scheduler selbst,
    // der Loader liefert nur unet/vae/clip(2). SDXL-Text geht durch sdxl_compel_prompt, SD1/2 durch compel.
    internal static JsonObject BuildGraph(ImageGenRequest r, InvokeModel main, UploadedImages up, long seed,
                                           List<InvokeModel>? models = null)
    {
        // Any base containing 'sdxl' uses the SDXL loader and sdxl_compel_prompt with extra clip2
        // edges; every other base gets main_model_loader and compel.
        var sdxl = IsSdxlBase(main.Base);
        var loaderType = sdxl ? Schema.SdxlModelLoader : Schema.MainModelLoader;
        var condType = sdxl ? Schema.SdxlCompel : Schema.Compel;
        var nodes = new JsonObject();
        var edges = new JsonArray();

        // Edges refer to nodes by these fixed ids, so renaming a node means renaming every edge
        // that names it.
        nodes["loader"] = new JsonObject
            { ["id"] = "loader", ["type"] = loaderType, ["is_intermediate"] = true, ["model"] = ModelIdentifier(main) };
        nodes["pos"] = new JsonObject
            { ["id"] = "pos", ["type"] = condType, ["is_intermediate"] = true, ["prompt"] = r.Prompt };
        nodes["neg"] = new JsonObject
            { ["id"] = "neg", ["type"] = condType, ["is_intermediate"] = true, ["prompt"] = r.NegativePrompt };
        AddEdge(edges, "loader", "clip", "pos", "clip");
        AddEdge(edges, "loader", "clip", "neg", "clip");
        if (sdxl) { AddEdge(edges, "loader", "clip2", "pos", "clip2"); AddEdge(edges, "loader", "clip2", "neg", "clip2"); }

        // Noise is seeded here rather than in the denoiser and sized to the clamped width and
        // height; use_cpu is fixed to true.
        nodes["noise"] = new JsonObject
            { ["id"] = "noise", ["type"] = Schema.Noise, ["is_intermediate"] = true,
              ["seed"] = seed, ["width"] = r.Width, ["height"] = r.Height, ["use_cpu"] = true };

        // v5-denoise_latents: steps/cfg_scale/scheduler liegen am Denoise-Knoten, nicht am Modell-Loader.
        // denoising_start/end steuern den img2img-Anteil.
        var denoiseStart = r.HasInit ? 1.0 - r.Strength : 0.0;
        // For img2img with Strength 0.4, denoising_start is 0.6, so only the last 40% of the
        // schedule runs on the encoded init image.
        nodes["denoise"] = new JsonObject
        {
            ["id"] = "denoise", ["type"] = Schema.DenoiseLatents, ["is_intermediate"] = true,
            ["steps"] = r.Steps, ["cfg_scale"] = r.Cfg, ["scheduler"] = r.Scheduler,
            ["denoising_start"] = denoiseStart, ["denoising_end"] = 1.0, ["cfg_rescale_multiplier"] = 0.0
        };
        AddEdge(edges, "loader", "unet", "denoise", "unet");
        AddEdge(edges, "pos", "conditioning", "denoise", "positive_conditioning");
        AddEdge(edges, "neg", "conditioning", "denoise", "negative_conditioning");
        AddEdge(edges, "noise", "noise", "denoise", "noise");

        // The uploaded name must be non-empty as well; otherwise no i2l node is added, denoise
        // gets no latents edge and the job runs as txt2img.
        if (r.HasInit && !string.IsNullOrEmpty(up.InitName))
        {
            nodes["i2l"] = new JsonObject
                { ["id"] = "i2l", ["type"] = Schema.I2l, ["is_intermediate"] = true, ["image"] = ImageField(up.InitName) };
            AddEdge(edges, "loader", "vae", "i2l", "vae");
            AddEdge(edges, "i2l", "latents", "denoise", "latents");

            // A mask only takes effect together with an init image: create_denoise_mask needs
            // both, and its output reaches denoise through denoise_mask.
            if (r.HasMask && !string.IsNullOrEmpty(up.MaskName))
            {
                // v5 SDXL-Inpaint: create_denoise_mask, denoising_start wie bei img2img
                nodes["dmask"] = new JsonObject
                {
                    ["id"] = "dmask", ["type"] = Schema.CreateDenoiseMask, ["is_intermediate"] = true,
                    ["image"] = ImageField(up.InitName), ["mask"] = ImageField(up.MaskName)
                };
                AddEdge(edges, "loader", "vae", "dmask", "vae");
                AddEdge(edges, "dmask", "denoise_mask", "denoise", "denoise_mask");
            }
        }

        // Bounded by both counts so the loop can never index past the uploaded names.
        for (var i = 0; i < r.ControlNets.Count && i < up.ControlNames.Count; i++)
        {
            // PickByName falls back to the first installed controlnet when the requested name
            // isn't found, so an entry is dropped only when none is installed; ids keep the
            // request index, so cn0 and cn2 can exist without cn1.
            var pick = PickByName(models, "controlnet", r.ControlNets[i].Model);
            if (pick is null) continue;   // kein passendes Modell installiert -> weglassen
            var nodeId = "cn" + i;
            nodes[nodeId] = new JsonObject
            {
                ["id"] = nodeId, ["type"] = "controlnet", ["is_intermediate"] = true,
                ["image"] = ImageField(up.ControlNames[i]),
                ["control_model"] = ModelIdentifier(pick),
                ["control_weight"] = r.ControlNets[i].Weight
            };
            // All control nodes connect to the same control input of denoise.
            AddEdge(edges, nodeId, "control", "denoise", "control");
        }

        // Same pattern as ControlNet: fallback to the first installed ip_adapter, ids ip0, ip1,
        // ..., all feeding the ip_adapter input of denoise.
        for (var i = 0; i < r.IpAdapters.Count && i < up.IpNames.Count; i++)
        {
            var pick = PickByName(models, "ip_adapter", r.IpAdapters[i].Model);
            if (pick is null) continue;
            var nodeId = "ip" + i;
            nodes[nodeId] = new JsonObject
            {
                ["id"] = nodeId, ["type"] = "ip_adapter", ["is_intermediate"] = true,
                ["image"] = ImageField(up.IpNames[i]),
                ["ip_adapter_model"] = ModelIdentifier(pick),
                ["weight"] = r.IpAdapters[i].Weight
            };
            AddEdge(edges, nodeId, "ip_adapter", "denoise", "ip_adapter");
        }

        // This is the only node not marked intermediate; the decoded image is later looked up in
        // the session results by FindImageNameInResults.
        nodes["l2i"] = new JsonObject
            { ["id"] = "l2i", ["type"] = Schema.L2i, ["is_intermediate"] = false, ["fp32"] = false };
        AddEdge(edges, "denoise", "latents", "l2i", "latents");
        AddEdge(edges, "loader", "vae", "l2i", "vae");

        // The graph is sent as {id, nodes, edges}, with nodes keyed by node id and edges as
        // source/destination pairs.
        return new JsonObject { ["id"] = "elmevex-imagegen", ["nodes"] = nodes, ["edges"] = edges };
    }

    // ---------------------------------------------------------------- FLUX-Graph (eigener Node-Baum)
    // flux_model_loader -> flux_text_encoder (CLIP/T5) -> flux_denoise -> flux_vae_decode; img2img ueber
    // flux_vae_encode (-> latents von flux_denoise). FLUX ist distilliert: `guidance` steuert,
    // kein Negativ-Prompt (flux_denoise hat kein negative_text_conditioning) -> NegativePrompt wird ignoriert.
    internal static JsonObject BuildFluxGraph(ImageGenRequest r, InvokeModel main,
                                               InvokeModel t5, InvokeModel clip, InvokeModel vae,
                                               UploadedImages up, long seed)
    {
        // Unlike the SDXL graph, seed, width and height go straight onto flux_denoise; there is no
        // noise node, no negative prompt and no ControlNet or IP-Adapter node, so those request
        // fields have no effect here.
        var nodes = new JsonObject();
        var edges = new JsonArray();

        // The loader takes all four model identifiers and hands out transformer, clip, t5_encoder,
        // max_seq_len and vae to the other nodes through edges.
        nodes["loader"] = new JsonObject
        {
            ["id"] = "loader", ["type"] = Schema.FluxModelLoader, ["is_intermediate"] = true,
            ["model"] = ModelIdentifier(main), ["t5_encoder_model"] = ModelIdentifier(t5),
            ["clip_embed_model"] = ModelIdentifier(clip), ["vae_model"] = ModelIdentifier(vae)
        };
        nodes["pos"] = new JsonObject
            { ["id"] = "pos", ["type"] = Schema.FluxTextEncoder, ["is_intermediate"] = true, ["prompt"] = r.Prompt };
        AddEdge(edges, "loader", "clip", "pos", "clip");
        AddEdge(edges, "loader", "t5_encoder", "pos", "t5_encoder");
        // The T5 sequence length comes from the loader's max_seq_len output, not from a value in
        // the request.
        AddEdge(edges, "loader", "max_seq_len", "pos", "t5_max_seq_len");

        // Same formula as the SDXL graph: Strength 0.6 with an init image gives start 0.4; txt2img
        // starts at 0.
        var denoiseStart = r.HasInit ? 1.0 - r.Strength : 0.0;
        nodes["denoise"] = new JsonObject
        {
            ["id"] = "denoise", ["type"] = Schema.FluxDenoise, ["is_intermediate"] = true,
            ["width"] = r.Width, ["height"] = r.Height,
            ["num_steps"] = r.Steps, ["guidance"] = r.Guidance, ["seed"] = seed,
            ["denoising_start"] = denoiseStart, ["denoising_end"] = 1.0
        };
        AddEdge(edges, "loader", "transformer", "denoise", "transformer");
        AddEdge(edges, "pos", "conditioning", "denoise", "positive_text_conditioning");

        // img2img encodes the uploaded init image with the loader's VAE; a mask never reaches this
        // builder because GenerateAsync rejects FLUX with a mask.
        if (r.HasInit && !string.IsNullOrEmpty(up.InitName))
        {
            nodes["i2l"] = new JsonObject
                { ["id"] = "i2l", ["type"] = Schema.FluxVaeEncode, ["is_intermediate"] = true,
                  ["image"] = ImageField(up.InitName) };
            AddEdge(edges, "loader", "vae", "i2l", "vae");
            AddEdge(edges, "i2l", "latents", "denoise", "latents");
        }

        // The decode node is the only one not marked intermediate, so it yields the kept image.
        nodes["l2i"] = new JsonObject
            { ["id"] = "l2i", ["type"] = Schema.FluxVaeDecode, ["is_intermediate"] = false };
        AddEdge(edges, "denoise", "latents", "l2i", "latents");
        AddEdge(edges, "loader", "vae", "l2i", "vae");

        return new JsonObject { ["id"] = "elmevex-imagegen-flux", ["nodes"] = nodes, ["edges"] = edges };
    }

    /// <summary>
    /// Each base64 string becomes {b64_json} in data, in list order, with created set to the
    /// current Unix time in seconds; an empty list gives an empty data array.
    /// </summary>
    internal static string BuildOpenAiImageResponse(List<string> b64list)
    {
        var data = new JsonArray();
        foreach (var b in b64list) data.Add(new JsonObject { ["b64_json"] = b });
        var resp = new JsonObject
            { ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["data"] = data };
        return resp.ToJsonString();
    }

    // ---------------------------------------------------------------- InvokeAI-API (v2 Scan, v1 Jobs/Bilder)
    private async Task<List<InvokeModel>> ListModelsAsync(string backendBase, string? key, CancellationToken ct)
    {
        // Any failure, such as a network error, a non-JSON reply or a missing models array, ends
        // in an empty list plus a log line rather than an exception.
        var list = new List<InvokeModel>();
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, backendBase + Schema.ModelsList);
            AddKey(req, key);
            using var resp = await _http.SendAsync(req, ct);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            if (!doc.RootElement.TryGetProperty("models", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
            foreach (var m in arr.EnumerateArray())
                list.Add(new InvokeModel
                {
                    Key = Str(m, "key", ""), Hash = Str(m, "hash", ""), Name = Str(m, "name", ""),
                    Base = Str(m, "base", ""), Type = Str(m, "type", "")
                });
        }
        catch (Exception ex)
        {
            _log("[invokeai] Modell-Liste fehlgeschlagen: " + ex.Message);
        }
        return list;
    }

    // base64 -> Multipart-Upload -> image_name
    private async Task<string> UploadImageAsync(string backendBase, string key, string base64, CancellationToken ct)
    {
        // Invalid base64 throws FormatException here, which GenerateAsync reports as 502; every
        // upload is labelled image/png with file name input.png whatever the bytes hold.
        var bytes = Convert.FromBase64String(base64);
        using var form = new MultipartFormDataContent();
        var fc = new ByteArrayContent(bytes);
        fc.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        form.Add(fc, "file", "input.png");
        // Uploads are flagged as intermediate images in the general category.
        var uploadUrl = backendBase + Schema.ImageUpload + "?image_category=general&is_intermediate=true";
        using var req = new HttpRequestMessage(HttpMethod.Post, uploadUrl) { Content = form };
        AddKey(req, key);
        using var resp = await _http.SendAsync(req, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        // A refused upload fails the request instead of leaving the graph without its input image.
        if ((int)resp.StatusCode >= 400)
            throw new Exception($"images/upload HTTP {(int)resp.StatusCode}: {Trunc(json, 400)}");
        // A successful reply without image_name yields an empty string rather than an exception.
        using var doc = JsonDocument.Parse(json);
        return Str(doc.RootElement, "image_name", "");
    }

    // Graph als Queue-Batch einreihen -> ersten item_id.
    private async Task<string> EnqueueAsync(string backendBase, string key, JsonObject graph, CancellationToken ct)
    {
        // The graph is queued for a single run and appended at the end of the queue rather than
        // prepended.
        var batch = new JsonObject { ["graph"] = graph, ["runs"] = 1 };
        var payload = new JsonObject { ["prepend"] = false, ["batch"] = batch };
        using var req = new HttpRequestMessage(HttpMethod.Post, backendBase + Schema.EnqueueBatch)
        {
            Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json")
        };
        AddKey(req, key);
        using var resp = await _http.SendAsync(req, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        if ((int)resp.StatusCode >= 400)
            throw new Exception($"enqueue_batch HTTP {(int)resp.StatusCode}: {Trunc(json, 400)}");

        using var doc = JsonDocument.Parse(json);
        // Only the first numeric item id is returned; non-numeric entries are skipped, and a reply
        // without any numeric id throws with the start of the body.
        if (doc.RootElement.TryGetProperty("item_ids", out var ids) && ids.ValueKind == JsonValueKind.Array)
            foreach (var id in ids.EnumerateArray())
                if (id.ValueKind == JsonValueKind.Number) return id.GetInt64().ToString(CultureInfo.InvariantCulture);
        throw new Exception("enqueue_batch lieferte keine item_ids: " + Trunc(json, 400));
    }

    private async Task<string> WaitForImageNameAsync(string backendBase, string key, string itemId, CancellationToken ct)
    {
        // Polls every 500 ms for up to five minutes; the deadline is checked only at loop start,
        // so the final poll may finish slightly after it, and it is independent of ct.
        var deadline = DateTime.UtcNow.AddMinutes(5);
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            using var req = new HttpRequestMessage(HttpMethod.Get, backendBase + Schema.QueueItem + itemId);
            AddKey(req, key);
            using var resp = await _http.SendAsync(req, ct);
            var json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            // Any status other than failed, canceled or completed, including a missing one, keeps
            // the loop polling; a non-JSON reply throws.
            var status = Str(doc.RootElement, "status", "");
            if (status == "failed" || status == "canceled")
                throw new Exception($"InvokeAI-Job {status}: {Trunc(ErrOf(doc.RootElement), 400)}");
            if (status == "completed")
            {
                var found = FindImageNameInResults(doc.RootElement);
                if (!string.IsNullOrEmpty(found)) return found;
                throw new Exception("InvokeAI-Job completed, aber kein image_name im Ergebnis gefunden.");
            }
            await Task.Delay(500, ct);
        }
        throw new Exception("InvokeAI-Job Timeout (5 min).");
    }

    private async Task<byte[]> FetchImageAsync(string backendBase, string key, string imageName, CancellationToken ct)
    {
        // The image name is URL-escaped so it stays a single path segment before '/full'.
        using var req = new HttpRequestMessage(HttpMethod.Get, backendBase + Schema.ImageFull + Uri.EscapeDataString(imageName) + "/full");
        AddKey(req, key);
        using var resp = await _http.SendAsync(req, ct);
        if ((int)resp.StatusCode >= 400)
            throw new Exception($"Bild-Abruf HTTP {(int)resp.StatusCode} fuer {imageName}");
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    private static string FindImageNameInResults(JsonElement queueItem)
    {
        // Returns an empty string when the queue item has no session.results object, which
        // WaitForImageNameAsync treats as an error.
        if (!queueItem.TryGetProperty("session", out var session) || session.ValueKind != JsonValueKind.Object) return "";
        if (!session.TryGetProperty("results", out var results) || results.ValueKind != JsonValueKind.Object) return "";
        foreach (var node in results.EnumerateObject())
        {
            // Drei InvokeAI-Ergebnisformen: ein einzelnes Objekt {"image":{...}}, ein einzelnes `image`-Feld
            // direkt am Knotenobjekt, oder ein Array von Bildern, alle an candidates gesammelt.
            var candidates = new List<JsonElement>();
            // Non-object results are skipped; an object contributes its image object and every
            // element of its images array as candidates.
            if (node.Value.ValueKind == JsonValueKind.Object)
            {
                if (node.Value.TryGetProperty("image", out var img) && img.ValueKind == JsonValueKind.Object)
                    candidates.Add(img);
                if (node.Value.TryGetProperty("images", out var imgs) && imgs.ValueKind == JsonValueKind.Array)
                    foreach (var x in imgs.EnumerateArray()) candidates.Add(x);
            }
            foreach (var ch in candidates)
            {
                // A candidate may carry image_name directly or inside a nested image object; the
                // first non-empty name across all nodes, in the order the results object lists
                // them, is returned.
                var image = ch.ValueKind == JsonValueKind.Object ? Str(ch, "image_name", "") : "";
                if (string.IsNullOrEmpty(image) && ch.ValueKind == JsonValueKind.Object && ch.TryGetProperty("image", out var inner) && inner.ValueKind == JsonValueKind.Object)
                    image = Str(inner, "image_name", "");
                if (!string.IsNullOrEmpty(image)) return image;
            }
        }
        return "";
    }

    private static string ErrOf(JsonElement queueItem)
    {
        // error_message beats error, and a placeholder text stands in when neither is present.
        var msg = Str(queueItem, "error_message", Str(queueItem, "error", ""));
        return string.IsNullOrEmpty(msg) ? "(kein Detail)" : msg;
    }

    // ---------------------------------------------------------------- Model-Picking + Graph-Bausteine
    internal static InvokeModel? PickMainModel(List<InvokeModel>? models, string requested)
    {
        // Only models of type 'main' count; with none installed the result is null and
        // GenerateAsync answers 503.
        if (models is null) return null;
        var mains = models.FindAll(m => string.Equals(m.Type, "main", StringComparison.OrdinalIgnoreCase));
        if (mains.Count == 0) return null;
        // A requested name that RelayCore.ImageGen.IsImageGenModel accepts is not matched against
        // installed models and falls through to the default choice below.
        if (!string.IsNullOrEmpty(requested) && !RelayCore.ImageGen.IsImageGenModel(requested))
        {
            // Matching is exact and case-insensitive against Name or Key.
            var byName = mains.Find(m => string.Equals(m.Name, requested, StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(m.Key, requested, StringComparison.OrdinalIgnoreCase));
            if (byName is not null) return byName;
        }
        // Default: the first main model whose base contains 'sdxl', else the first main model in
        // scan order.
        return mains.Find(m => IsSdxlBase(m.Base)) ?? mains[0];
    }

    /// <summary>
    /// Returns the first model of the given type that matches the name exactly, by key, or by Name
    /// containing it; with no match the first model of that type is used anyway, and null only when
    /// the type is absent.
    /// </summary>
    private static InvokeModel? PickByName(List<InvokeModel>? models, string type, string? name)
    {
        if (models is null) return null;
        var ofType = models.FindAll(m => string.Equals(m.Type, type, StringComparison.OrdinalIgnoreCase));
        if (ofType.Count == 0) return null;
        if (!string.IsNullOrEmpty(name))
        {
            // The three tests are checked per model in list order, so an earlier partial match
            // wins over a later exact one: for 'canny' with models named 'sd-canny-xl' then
            // 'canny', the first is chosen.
            var m = ofType.Find(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(x.Key, name, StringComparison.OrdinalIgnoreCase)
                                  || (x.Name is not null && x.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0));
            if (m is not null) return m;
        }
        return ofType[0];
    }

    private static InvokeModel? PickByType(List<InvokeModel>? models, string type)
    {
        if (models is null) return null;
        // First model of that type in scan order, or null when none exists.
        return models.Find(m => string.Equals(m.Type, type, StringComparison.OrdinalIgnoreCase));
    }

    // Base-Erkennung per Teilstring ("sdxl" bzw. "flux").
    private static bool IsSdxlBase(string b) => !string.IsNullOrEmpty(b) && b.IndexOf("sdxl", StringComparison.OrdinalIgnoreCase) >= 0;
    /// <summary>
    /// Any base text containing the substring matches, case-insensitive; empty or null bases never
    /// match.
    /// </summary>
    private static bool IsFluxBase(string b) => !string.IsNullOrEmpty(b) && b.IndexOf("flux", StringComparison.OrdinalIgnoreCase) >= 0;

    // InvokeAI-Modell-Identifier-Objekt: { "key" | "hash" | "name" | "base" | "type" }
    private static JsonObject ModelIdentifier(InvokeModel m)
    {
        // key is always sent, even when empty; hash, name, base and type are added only when
        // non-empty.
        var o = new JsonObject { ["key"] = m.Key };
        if (!string.IsNullOrEmpty(m.Hash)) o["hash"] = m.Hash;
        if (!string.IsNullOrEmpty(m.Name)) o["name"] = m.Name;
        if (!string.IsNullOrEmpty(m.Base)) o["base"] = m.Base;
        if (!string.IsNullOrEmpty(m.Type)) o["type"] = m.Type;
        return o;
    }

    // image-Primitive: { "image_name": "..." }
    private static JsonObject ImageField(string imageName) => new() { ["image_name"] = imageName };
    /// <summary>
    /// Each edge connects an output field of one node to an input field of another by node id.
    /// </summary>
    private static void AddEdge(JsonArray edges, string srcId, string srcField, string dstId, string dstField)
    {
        edges.Add(new JsonObject
        {
            ["source"] = new JsonObject { ["node_id"] = srcId, ["field"] = srcField },
            ["destination"] = new JsonObject { ["node_id"] = dstId, ["field"] = dstField }
        });
    }

    /// <summary>
    /// Produces a value from 0 up to just below int.MaxValue, so it is never negative and always
    /// fits the seed fields.
    /// </summary>
    private static long RandomSeed() => (long)(Random.Shared.NextDouble() * int.MaxValue);

    // OpenAI-Body kann "data:image/png;base64,..." schicken; InvokeAI erwartet reines Base64.
    private static string StripDataUri(string? s)
    {
        // Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(s)) return s!;
        var comma = s.IndexOf(',');
        // 'data:image/png;base64,AAAA' becomes 'AAAA'; strings without a 'data:' prefix are only
        // trimmed.
        if (s.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0)
            return s.Substring(comma + 1).Trim();
        return s.Trim();
    }

    private static void AddKey(HttpRequestMessage req, string? key)
    {
        // The Bearer header is added only for a non-empty key; TryAddWithoutValidation keeps the
        // value exactly as built.
        if (!string.IsNullOrEmpty(key)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + key);
    }

    private static HttpResponseMessage Ok(string json)
    {
        var resp = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
        resp.Content = new StringContent(json, Encoding.UTF8, "application/json");
        return resp;
    }

    /// <summary>
    /// The type string is repeated as code, and any integer status, including 499, is cast straight
    /// to HttpStatusCode.
    /// </summary>
    private static HttpResponseMessage Error(int status, string type, string message)
    {
        var obj = new JsonObject
            { ["error"] = new JsonObject { ["message"] = message, ["type"] = type, ["code"] = type } };
        var resp = new HttpResponseMessage((System.Net.HttpStatusCode)status);
        resp.Content = new StringContent(obj.ToJsonString(), Encoding.UTF8, "application/json");
        return resp;
    }

    /// <summary>
    /// Keeps the first n characters, which bounds backend text quoted in exception messages to 400
    /// characters.
    /// </summary>
    private static string Trunc(string? s, int n) => string.IsNullOrEmpty(s) ? "" : (s.Length <= n ? s : s.Substring(0, n));

    /// <summary>
    /// Numbers are accepted and returned as their raw JSON text, e.g. a numeric model 5 becomes
    /// '5'; a non-object element or any other value kind gives the default.
    /// </summary>
    private static string Str(JsonElement e, string name, string def)
    {
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            && (v.ValueKind == JsonValueKind.String || v.ValueKind == JsonValueKind.Number)) return v.ToString();
        return def;
    }

    private static int Int(JsonElement e, string name, int def)
    {
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v))
        {
            // A number that doesn't fit Int32, such as 3.5 or 1e10, falls back to the default;
            // strings are parsed with invariant culture.
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)) return i;
            if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i2)) return i2;
        }
        return def;
    }

    private static long Long(JsonElement e, string name, long def)
    {
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v))
        {
            // Same rules as Int, but with Int64 range, so seeds above int.MaxValue are accepted.
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l)) return l;
            if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l2)) return l2;
        }
        return def;
    }

    private static double Dbl(JsonElement e, string name, double def)
    {
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v))
        {
            // Strings are parsed with invariant culture and NumberStyles.Float, so '0.5' gives 0.5
            // while '0,5' fails and keeps the default.
            if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return d;
            if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d2)) return d2;
        }
        return def;
    }
}
