/*
 * Shows one labelled reading as a two-row grid. The first row holds the trimmed label on the left
 * and a right-aligned monospaced value on the right, and a thin rounded bar spans both columns
 * below them. Set replaces both texts and redraws the bar from a percentage.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace BRIRARO.Connector.Controls;

/// <summary>Messwert: Titel, Live-Wert und Fortschrittsbalken.</summary>
internal sealed class Meter : Grid
{
    private readonly TextBlock _label;
    private readonly TextBlock _value;
    private readonly Bar _bar = new() { Height = 5, Margin = new Thickness(0, 3, 0, 0) };

    public Meter(string label)
    {
        ColumnDefinitions = new ColumnDefinitions("*,Auto");
        RowDefinitions = new RowDefinitions("Auto,Auto");

        _label = new TextBlock { Text = label, FontSize = 11, Foreground = Ui.Soft,
            TextTrimming = TextTrimming.CharacterEllipsis };
        Children.Add(_label);

        _value = new TextBlock { FontSize = 11, Foreground = Ui.Soft, FontFamily = Ui.Mono,
            HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(_value, 1);
        Children.Add(_value);

        Grid.SetRow(_bar, 1);
        Grid.SetColumnSpan(_bar, 2);
        Children.Add(_bar);
    }

    /// <summary>
    /// The percentage becomes a fraction from 0 to 1, so 42 gives 0.42, 150 gives 1 and -5 gives 0.
    /// A null percentage marks the bar as unknown, and the bar then draws only its empty track.
    /// </summary>
    public void Set(string label, string value, double? percent)
    {
        _label.Text = label;
        _value.Text = value;
        // Ein NaN/Infinity-Prozentsatz darf nicht bis ins
        // DrawRectangle-Argument durchschlagen.
        double fraction = percent is { } p && double.IsFinite(p)
            ? Math.Clamp(p / 100.0, 0, 1) : 0;
        _bar.Fraction = fraction;
        _bar.Unknown = percent is null;
        // Fraction and Unknown are plain properties, so setting them does not repaint the bar by
        // itself.
        _bar.InvalidateVisual();
    }

    private sealed class Bar : Control
    {
        public double Fraction { get; set; }
        public bool Unknown { get; set; }

        public override void Render(DrawingContext context)
        {
            var bounds = new Rect(Bounds.Size);
            context.DrawRectangle(Ui.Deep, null, bounds, 3, 3);
            if (Unknown || Fraction <= 0) return;
            // Any positive fraction stays visible as at least 3 px, which matches the corner
            // radius: at 200 px wide, 0.01 gives 3 px instead of 2.
            context.DrawRectangle(Ui.Gradient(), null,
                new Rect(0, 0, Math.Max(3, bounds.Width * Fraction), bounds.Height), 3, 3);
        }
    }
}
