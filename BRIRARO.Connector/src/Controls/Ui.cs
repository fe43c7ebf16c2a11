/*
 * Holds the shared palette brushes and the monospace font, plus factory methods that return
 * ready-styled text blocks, cards, buttons and round status dots. Meter and TokenFlowChart draw
 * with these brushes and with Gradient. Every factory call, Gradient included, creates a new
 * object, so a caller can change what it receives without affecting other users.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace BRIRARO.Connector.Controls;

/// <summary>
/// Gemeinsame Oberfläche: Palette, Typografie, Karten, Knöpfe. Der Verlauf
/// Blau → Violett dient als Akzentlinie/Fill; Zahlen in Monospace.
/// </summary>
internal static class Ui
{
    public static readonly IBrush Window = Brush.Parse("#0B1420");
    public static readonly IBrush Bar = Brush.Parse("#0E1A28");
    public static readonly IBrush Surface = Brush.Parse("#101C2A");
    public static readonly IBrush Surface2 = Brush.Parse("#132234");
    public static readonly IBrush Deep = Brush.Parse("#08111B");
    public static readonly IBrush Line = Brush.Parse("#1F3349");
    public static readonly IBrush Line2 = Brush.Parse("#2A4562");
    public static readonly IBrush Ink = Brush.Parse("#EAF1FF");
    public static readonly IBrush Soft = Brush.Parse("#A8BCD4");
    public static readonly IBrush Faint = Brush.Parse("#6F86A0");
    public static readonly IBrush Blue = Brush.Parse("#0A63FF");
    public static readonly IBrush Cyan = Brush.Parse("#2FC6FF");
    public static readonly IBrush Green = Brush.Parse("#2FD08A");
    public static readonly IBrush Amber = Brush.Parse("#F5A524");
    public static readonly IBrush Red = Brush.Parse("#F5718A");

    /// <summary>
    /// A comma-separated list of font families; the first one available on the system is used, and
    /// the generic monospace family is the last fallback.
    /// </summary>
    public static readonly FontFamily Mono =
        new("Cascadia Mono, Consolas, DejaVu Sans Mono, monospace");

    /// <summary>Swatch-Blau → lebendiges Blau → Violett.</summary>
    public static IBrush Gradient(double opacity = 1) => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
        Opacity = opacity,
        GradientStops =
        {
            new GradientStop(Color.Parse("#0A63FF"), 0),
            new GradientStop(Color.Parse("#3B3BFF"), 0.5),
            new GradientStop(Color.Parse("#6C00FF"), 1),
        },
    };

    /// <summary>
    /// With wrap on, long text wraps onto more lines; with wrap off, it stays on one line and is
    /// cut with an ellipsis. A null color falls back to Ink.
    /// </summary>
    public static TextBlock Text(string text, double size = 12, IBrush? color = null,
        FontWeight weight = FontWeight.Normal, bool wrap = true) =>
        new()
        {
            Text = text, FontSize = size, Foreground = color ?? Ink, FontWeight = weight,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };

    /// <summary>
    /// Uppercasing with the invariant culture keeps the result the same whatever the current
    /// culture is.
    /// </summary>
    public static TextBlock Label(string text) => new()
    {
        Text = text.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeight.SemiBold,
        Foreground = Faint, LetterSpacing = 0.6,
    };

    public static TextBlock Number(string text, double size, IBrush? color = null) => new()
    {
        Text = text, FontSize = size, FontWeight = FontWeight.Bold,
        Foreground = color ?? Ink, FontFamily = Mono,
    };

    public static Border Card(Control child, double padding = 12) => new()
    {
        Background = Surface, BorderBrush = Line, BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10), Padding = new Thickness(padding), Child = child,
    };

    /// <summary>Knopf; primär = auf Blau-Violett-Gradient.</summary>
    public static Button Button(string text, bool primary = false) => new()
    {
        Content = text, Padding = new Thickness(11, 5), FontSize = 12,
        FontWeight = FontWeight.SemiBold, CornerRadius = new CornerRadius(7),
        Background = primary ? Gradient() : Surface,
        Foreground = Ink, BorderBrush = primary ? Brushes.Transparent : Line2,
        BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// A corner radius of half the size turns the square border into a circle.
    /// </summary>
    public static Border Dot(IBrush color, double size = 8) => new()
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
        Background = color, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Farbe des Zustandspunkts zu iconState.</summary>
    public static IBrush StateColor(string iconState) => iconState switch
    {
        "ready" => Green,
        "working" => Cyan,
        "paused" => Amber,
        "error" => Red,
        "setup" => Blue,
        _ => Faint,
    };
}
