using System;
using System.Text.RegularExpressions;

namespace RelayCore
{
    /// <summary>
    /// Pure decisions for the image-generation and image-to-image lane. Everything
    /// here is target neutral (no I/O, no provider types): which endpoints carry
    /// image jobs, which generation mode a request asks for, and whether its
    /// parameters are sane. The provider call itself stays in the gateway.
    /// </summary>
    public static class ImageGen
    {
        /// <summary>Model alias that forces the image lane.</summary>
        public const string CategoryId = "auto:imagegen";

        /// <summary>Default route-category name for image jobs.</summary>
        public const string CategoryName = "imagegen";

        /// <summary>Whether a path is one of the image endpoints (generations,
        /// edits or variations).</summary>
        public static bool IsImageEndpoint(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // This is a substring match, so a path that only contains one of these segments, for
            // example behind a prefix, still counts.
            return path.IndexOf("/images/generations", StringComparison.OrdinalIgnoreCase) >= 0
                || path.IndexOf("/images/edits", StringComparison.OrdinalIgnoreCase) >= 0
                || path.IndexOf("/images/variations", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Whether a path is the image generations endpoint.</summary>
        public static bool IsGenerationsEndpoint(string path)
        {
            return !string.IsNullOrEmpty(path) && path.IndexOf("/images/generations", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Whether a path is the image edits endpoint.</summary>
        public static bool IsEditsEndpoint(string path)
        {
            return !string.IsNullOrEmpty(path) && path.IndexOf("/images/edits", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Forced alias: the requested model is literally <c>auto:imagegen</c>
        /// (case insensitive, surrounding whitespace ignored).
        /// </summary>
        public static bool IsImageGenModel(string model)
        {
            if (string.IsNullOrEmpty(model)) return false;
            return string.Equals(model.Trim(), CategoryId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The generation mode: text-to-image, image-to-image or inpaint
        /// depends only on which image and mask the client hands over. A mask
        /// wins over everything; an initial picture without a mask is img2img;
        /// nothing at all is a plain text-to-image request.
        /// </summary>
        public static Mode DetectMode(bool hasInitImage, bool hasMask)
        {
            if (hasMask) return Mode.Inpaint;
            if (hasInitImage) return Mode.Img2Img;
            return Mode.Txt2Img;
        }

        /// <summary>Human readable name of a <see cref="Mode"/>, for the request log.</summary>
        public static string DescribeMode(Mode mode)
        {
            switch (mode)
            {
                case Mode.Inpaint: return "inpaint";
                case Mode.Img2Img: return "img2img";
                default: return "txt2img";
            }
        }
        /// <summary>Mode of a whole request body, independent of the endpoint.</summary>
        public static Mode ModeOf(string body)
        {
            return DetectMode(HasInitImage(body), HasMask(body));
        }

        private static Regex Key(string alternation)
        {
            // The negative lookbehind skips a quote escaped inside a string value, and requiring a
            // colon matches keys only, never values; the match is still textual, so an unescaped
            // "image": inside other JSON text counts too.
            return new Regex(@"(?<!\\)""(" + alternation + @")""\s*:", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        }

        /// <summary>Whether the body carries an initial picture (<c>init_image</c> or the OpenAI style <c>image</c>).</summary>
        public static bool HasInitImage(string body)
        {
            return !string.IsNullOrEmpty(body) && _initRx.IsMatch(body);
        }
        /// <summary>Whether the body carries a mask (<c>mask_image</c> or <c>mask</c>).</summary>
        public static bool HasMask(string body)
        {
            return !string.IsNullOrEmpty(body) && _maskRx.IsMatch(body);
        }
        /// <summary>Whether the body carries a control image (<c>controlnet</c>, <c>control_image</c> or <c>control</c>).</summary>
        public static bool HasControlNet(string body)
        {
            return !string.IsNullOrEmpty(body) && _controlRx.IsMatch(body);
        }
        /// <summary>Whether the body carries a style reference (<c>ip_adapter_image</c>, <c>ip_adapter</c>, <c>reference_image</c> or <c>reference</c>).</summary>
        public static bool HasReference(string body)
        {
            return !string.IsNullOrEmpty(body) && _referenceRx.IsMatch(body);
        }

        /// <summary>
        /// Clamps an image-to-image <b>strength</b> (how freely the model may
        /// deviate from the initial picture) to the range 0 to 1; NaN becomes 0.
        /// </summary>
        public static double ClampStrength(double strength)
        {
            // NaN fails every comparison, so it is tested explicitly; otherwise it would fall
            // through and be returned unchanged.
            if (double.IsNaN(strength) || strength < 0) return 0;
            if (strength > 1) return 1;
            return strength;
        }

        /// <summary>Returns <paramref name="value"/> within <c>[min..max]</c>;
        /// zero or negative values take <paramref name="def"/> first.</summary>
        public static int ClampInt(int value, int def, int min, int max)
        {
            // The default is applied before clamping, so a default outside the range is clamped
            // too.
            if (value <= 0) value = def;
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Checks the requested generation knobs. A mask needs a base image,
        /// and image-to-image needs a strength between 0 and 1.
        /// </summary>
        /// <returns>null on success, or a short human readable reason.</returns>
        public static string Validate(bool hasInitImage, bool hasMask, double strength, int steps, int width, int height, int n)
        {
            // The mask check comes first because an inpaint request without a base image is
            // rejected whatever its other values are.
            if (hasMask && !hasInitImage)
                return "A mask requires a base image (provide 'init_image' or 'image' together with 'mask').";
            if (hasInitImage)
            {
                // NaN is rejected explicitly because it passes both range comparisons.
                if (strength < 0 || strength > 1 || double.IsNaN(strength))
                    return "'strength' must be between 0 and 1 for image-to-image.";
            }
            if (steps <= 0) return "'steps' must be greater than 0.";
            if (width <= 0 || height <= 0) return "Image width and height must be greater than 0.";
            if (n < 1) return "'n' (number of images) must be at least 1.";
            return null;
        }

        /// <summary>Model name patterns that identify generative image models.</summary>
        public static readonly string[] DefaultModelPatterns = { "*sdxl*", "*flux*", "*sd3*", "*image*" };

        public enum Mode
        {
            /// <summary>Generate from a text prompt only.</summary>
            Txt2Img,
            /// <summary>Transform an initial picture guided by a prompt (<c>init_image</c>).</summary>
            Img2Img,
            /// <summary>Transform an initial picture only inside a mask (<c>mask_image</c>).</summary>
            Inpaint
        }

        /// <summary>
        /// Alternatives are whole keys between quotes, so "image" does not match "image_url" and
        /// "mask" does not match "mask_image".
        /// </summary>
        private static readonly Regex _initRx = Key("init_image|image");
        private static readonly Regex _maskRx = Key("mask_image|mask");
        private static readonly Regex _controlRx = Key("controlnet|control_image|control");
        private static readonly Regex _referenceRx = Key("ip_adapter_image|ip_adapter|reference_image|reference");
    }
}
