/*
 * Draws a rolling history of tokens per second as a gradient-filled area with a gradient line on
 * top. SetValues left-pads the series with zeros up to the capacity, so the newest values sit at
 * the right edge. It then recomputes Scale and requests a repaint. Render spreads the points
 * evenly across the width and places each one vertically by its share of Scale.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace BRIRARO.Connector.Controls;

/// <summary>
/// Live-Generierungslinie: ein Verlauf von Tokens pro Sekunde mit weicher
/// Fläche.
/// </summary>
internal sealed class TokenFlowChart : Control
{
    private static readonly IPen Grid = new Pen(new SolidColorBrush(Color.Parse("#1A2B3F")));
    private static readonly IPen Axis = new Pen(Ui.Line2);

    private double[] _values = Array.Empty<double>();
    public double Scale { get; private set; } = 10;

    public void SetValues(IEnumerable<double> values, int capacity)
    {
        var list = values.ToList();
        // With a capacity of 60 and 3 values, the array is 57 zeros followed by the 3 values. When
        // there are more values than the capacity, no padding is added and every value is kept.
        _values = Enumerable.Repeat(0.0, Math.Max(0, capacity - list.Count)).Concat(list).ToArray();
        double peak = _values.Length == 0 ? 0 : _values.Max();
        // Skala folgt dem Spitzenwert mit Luft oben (25 %), nie unter 10 tps.
        Scale = Math.Max(10, Math.Ceiling(peak * 1.25 / 5) * 5);
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        double w = Bounds.Width, h = Bounds.Height;
        if (w < 4 || h < 4) return;
        context.DrawRectangle(new SolidColorBrush(Color.Parse("#0A1521")), null,
            new Rect(0, 0, w, h), 8, 8);

        // A value of 0 maps to h − 2, just above the axis, and a value at or above Scale maps to 6
        // from the top. Negative values are clamped and stay inside the chart.
        double Y(double v) => h - 2 - Math.Clamp(v / Scale, 0, 1) * (h - 8);
        for (int i = 1; i < 4; i++)
            context.DrawLine(Grid, new Point(0, h * i / 4.0), new Point(w, h * i / 4.0));
        context.DrawLine(Axis, new Point(0, h - 1), new Point(w, h - 1));
        // At least two points are needed to form a line, and the step below divides by the count
        // minus one.
        if (_values.Length < 2) return;

        double step = w / (_values.Length - 1);

        var area = new StreamGeometry();
        using (var ctx = area.Open())
        {
            // The figure starts and ends at the bottom corners, so the closed fill runs along the
            // bottom edge under the line.
            ctx.BeginFigure(new Point(0, h), true);
            for (int i = 0; i < _values.Length; i++) ctx.LineTo(new Point(i * step, Y(_values[i])));
            ctx.LineTo(new Point(w, h));
            ctx.EndFigure(true);
        }
        var fill = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        };
        fill.GradientStops.Add(new GradientStop(Color.Parse("#702FC6FF"), 0));
        fill.GradientStops.Add(new GradientStop(Color.Parse("#106C00FF"), 1));
        context.DrawGeometry(fill, null, area);

        var line = new StreamGeometry();
        using (var ctx = line.Open())
        {
            ctx.BeginFigure(new Point(0, Y(_values[0])), false);
            for (int i = 1; i < _values.Length; i++) ctx.LineTo(new Point(i * step, Y(_values[i])));
            ctx.EndFigure(false);
        }
        context.DrawGeometry(null, new Pen(Ui.Gradient(), 2.2), line);

        double last = Y(_values[^1]);
        // The end dot marks the latest value only when it is positive, and it is drawn slightly
        // inset from the right edge.
        if (_values[^1] > 0)
            context.DrawEllipse(Brushes.White, null, new Point(w - 3, last), 3.5, 3.5);
    }
}
