using System;

namespace RelayCore
{
    /// <summary>
    /// Vision adapter plugin interface: a backend's rule for how an image costs tokens.
    /// Kept pure (no I/O) so the round-to-nearest-tile / min-max-clamp geometry over
    /// known dimensions, and the max_pixels / tile^2 fallback for unknown
    /// dimensions, are directly unit-testable.
    /// </summary>
    public sealed class VisionCostRule
    {
        /// <summary>Qwen VL / Ollama multimodal default (mtmd): 32px tiles, 4,096 min pixels, ~1,048,576 max pixels -> 1024 tokens.</summary>
        public static readonly VisionCostRule QwenVl = new VisionCostRule(32, 1024 * 1024, 4096);

        /// <summary>Square tile edge in pixels; every image dimension rounds to a multiple of this.</summary>
        public int TilePixels { get; private set; }
        /// <summary>
        /// Upper bound on the rounded image area; never below one tile's area.
        /// </summary>
        public int MaxPixels { get; private set; }
        /// <summary>
        /// Lower bound on the rounded image area, clamped into [0, MaxPixels].
        /// </summary>
        public int MinPixels { get; private set; }

        public VisionCostRule(int tilePixels, int maxPixels, int minPixels)
        {
            // Zero or negative tile size would divide by zero in every cost calculation.
            if (tilePixels <= 0) throw new ArgumentOutOfRangeException("tilePixels");
            TilePixels = tilePixels;
            // Guarantees at least one tile fits, e.g. tile 32 with maxPixels 100 becomes 1024.
            MaxPixels = Math.Max(maxPixels, tilePixels * tilePixels);
            MinPixels = Math.Max(0, Math.Min(minPixels, MaxPixels));
        }

        /// <summary>
        /// Cost when dimensions are unknown: max_pixels / tile^2 tiles (integer division).
        /// </summary>
        public int UnknownSizeTokens { get { return MaxPixels / (TilePixels * TilePixels); } }

        /// <summary>
        /// Cost for known pixel dimensions: round each dimension to a tile multiple,
        /// clamp the area into [MinPixels, MaxPixels], then count tiles (Qwen VL rule).
        /// </summary>
        public int Tokens(int width, int height)
        {
            // Non-positive dimensions are treated as unknown and charged the maximum, e.g. QwenVl:
            // 1048576 / 1024 = 1024 tokens.
            if (width <= 0 || height <= 0) return UnknownSizeTokens;
            double tile = TilePixels;
            // Each side rounds to the nearest tile multiple but never below one tile, e.g. height
            // 50 with tile 32 rounds to 64.
            double h = Math.Max(tile, Math.Round(height / tile) * tile);
            double w = Math.Max(tile, Math.Round(width / tile) * tile);
            if (h * w > MaxPixels)
            {
                // Scales both sides down by the same factor so the area fits, flooring to tiles;
                // e.g. QwenVl 2048x2048: beta 2, sides 1024, 32x32 = 1024 tokens.
                double beta = Math.Sqrt((double)height * width / MaxPixels);
                h = Math.Max(tile, Math.Floor(height / beta / tile) * tile);
                w = Math.Max(tile, Math.Floor(width / beta / tile) * tile);
            }
            else if (h * w < MinPixels)
            {
                // Scales up to reach MinPixels, ceiling to tiles; e.g. QwenVl 10x10: beta 6.4,
                // sides 64, 2x2 = 4 tokens.
                double beta = Math.Sqrt(MinPixels / ((double)height * width));
                h = Math.Ceiling(height * beta / tile) * tile;
                w = Math.Ceiling(width * beta / tile) * tile;
            }
            // Tile count per side multiplied; the doubles are exact tile multiples so the casts do
            // not truncate.
            return (int)(h / tile) * (int)(w / tile);
        }
    }
}
