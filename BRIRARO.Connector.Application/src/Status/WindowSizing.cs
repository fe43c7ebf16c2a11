/*
 * Derives a compact window size and minimum size in DIPs from a working area in physical pixels
 * and a scaling factor.
 */
namespace BRIRARO.Connector.Application.Status;

/// <summary>Fenstergröße und Mindestgröße in DIPs.</summary>
public sealed record CompactWindowSize(double Width, double Height, double MinWidth, double MinHeight);

/// <summary>Berechnet eine kompakte, aber niemals abgeschnittene Fensterhöhe.</summary>
public static class WindowSizing
{
    public static CompactWindowSize ForWorkingArea(double pixelWidth, double pixelHeight, double scaling)
    {
        if (!double.IsFinite(pixelWidth) || !double.IsFinite(pixelHeight) || !double.IsFinite(scaling) || pixelWidth <= 0 || pixelHeight <= 0 || scaling <= 0) throw new ArgumentOutOfRangeException(nameof(scaling));
        // Pixels are converted to DIPs, and a margin of 24 wide or 52 high is subtracted, never
        // going below 160. For example, 1920 px at scaling 1.5 gives 1256, so Width is capped at
        // 780 and MinWidth at 720.
        var availableWidth = Math.Max(160.0, pixelWidth / scaling - 24);
        var availableHeight = Math.Max(160.0, pixelHeight / scaling - 52);
        return new(Math.Min(780, availableWidth), Math.Min(500, availableHeight),
            Math.Min(720, availableWidth), Math.Min(460, availableHeight));
    }
}
