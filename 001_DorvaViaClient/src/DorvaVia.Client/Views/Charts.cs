/*
 * Two small chart elements that draw everything in OnRender from init-only data. LineChart scales
 * one series to its own maximum inside a 6-pixel margin, then draws a grid, a translucent fill, a
 * rounded line and a dot at the peak. DonutChart draws each positive slice as a thick clockwise
 * arc, starting from the top, with a length proportional to its share of the total.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace DorvaVia.Client.Views;

/// <summary>Simple line chart for one series (auto-scaled to its own maximum).</summary>
public sealed class LineChart : FrameworkElement
{
    /// <summary>Values left to right.</summary>
    public double[] Values { get; init; } = Array.Empty<double>();
    /// <summary>Line color.</summary>
    public Brush Line { get; init; } = Brushes.Gray;
    /// <summary>Faint grid line color.</summary>
    public Brush Grid { get; init; } = Brushes.LightGray;

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth; var h = ActualHeight;
        if (w < 4 || h < 4 || Values.Length == 0) return;
        // The tiny floor avoids dividing by zero when every value is zero; those points then sit
        // on the baseline.
        var max = Math.Max(Values.Max(), 1e-9);
        // Four faint horizontal grid lines.
        var gridPen = new Pen(Grid, 1);
        for (var g = 0; g < 4; g++)
        {
            // Grid lines run evenly from the top margin to the bottom one, for example at 6, 35.3,
            // 64.7 and 94 when h is 100.
            var gy = 6 + (h - 12) * g / 3.0;
            dc.DrawLine(gridPen, new Point(0, gy), new Point(w, gy));
        }
        // Maps index and value to a point. For example, with w=112 and five values, index 2 lands
        // at x=6+100*2/4=56. A value equal to max sits at y=6. A single value is centered
        // horizontally.
        Point At(int i) => new(
            Values.Length == 1 ? w / 2.0 : 6 + (w - 12) * i / (Values.Length - 1),
            h - 6 - (h - 12) * Values[i] / max);
        // Soft fill under the line.
        var area = new StreamGeometry();
        using (var fill = area.Open())
        {
            // The fill starts on the baseline under the first point and closes back along the
            // baseline; its edges are not stroked.
            fill.BeginFigure(new Point(At(0).X, h - 6), isFilled: true, isClosed: true);
            for (var i = 0; i < Values.Length; i++) fill.LineTo(At(i), isStroked: false, isSmoothJoin: false);
            fill.LineTo(new Point(At(Values.Length - 1).X, h - 6), isStroked: false, isSmoothJoin: false);
        }
        area.Freeze();
        // The shared Line brush may be frozen, as the default Brushes.Gray is, so opacity is set
        // on a copy.
        var fillBrush = Line.Clone();
        fillBrush.Opacity = 0.16;
        dc.DrawGeometry(fillBrush, null, area);
        // The line itself, rounded at every joint.
        var stroke = new StreamGeometry();
        using (var ctx = stroke.Open())
        {
            ctx.BeginFigure(At(0), isFilled: false, isClosed: false);
            // With one value the figure has no segments, so only the peak dot is visible.
            for (var i = 1; i < Values.Length; i++)
                ctx.LineTo(At(i), isStroked: true, isSmoothJoin: true);
        }
        stroke.Freeze();
        dc.DrawGeometry(null, new Pen(Line, 2)
        {
            LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round
        }, stroke);
        // Mark the peak so the height reads instantly.
        var peak = Array.IndexOf(Values, Values.Max());
        dc.DrawEllipse(Line, null, At(peak), 4, 4);
    }
}

/// <summary>Donut chart of weighted slices; <c>Sum == 0</c> draws an empty ring.</summary>
public sealed class DonutChart : FrameworkElement
{
    /// <summary>Weighted slices in display order.</summary>
    public (double Value, Brush Fill)[] Slices { get; init; } = Array.Empty<(double, Brush)>();
    /// <summary>Ring color when <c>Sum == 0</c>.</summary>
    public Brush Empty { get; init; } = Brushes.LightGray;

    protected override void OnRender(DrawingContext dc)
    {
        // The smaller side is used so the ring fits. The radius runs to the middle of the stroke,
        // so the outer edge touches the bounds: for size 100, thickness is 20 and radius is 40.
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size < 8) return;
        var thickness = size * 0.2;
        var radius = size / 2 - thickness / 2;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        var sum = Slices.Sum(s => s.Value);
        if (sum <= 0)
        {
            dc.DrawEllipse(null, new Pen(Empty, thickness), center, radius, radius);
            return;
        }
        var start = -90.0; // start at the top
        foreach (var (value, fill) in Slices)
        {
            // Non-positive slices are skipped and take up no angle.
            if (value <= 0) continue;
            var sweep = 360.0 * value / sum;
            var pen = new Pen(fill, thickness) { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat };
            // An arc cannot start and end at the same point, so a slice covering nearly the whole
            // circle is drawn as a full ring; any remaining slices would add up to under 0.1
            // degrees.
            if (sweep >= 359.9)
            {
                dc.DrawEllipse(null, pen, center, radius, radius);
                return;
            }
            // Each slice is inset slightly at both ends, leaving a thin gap between neighbors.
            const double overshoot = 0.6;
            // For two equal slices, the first runs from -89.4 to 89.4 degrees, leaving 1.2 degrees
            // of gap at each boundary.
            var a0 = start + overshoot;
            var a1 = start + sweep - overshoot;
            var arc = new StreamGeometry();
            using (var ctx = arc.Open())
            {
                ctx.BeginFigure(OnCircle(center, radius, a0), false, false);
                ctx.ArcTo(OnCircle(center, radius, a1), new Size(radius, radius), 0,
                    isLargeArc: sweep > 180, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
            }
            arc.Freeze();
            dc.DrawGeometry(null, pen, arc);
            start += sweep;
        }
    }

    /// <summary>
    /// The y axis points down on screen, so angles grow clockwise from the +x direction and -90 is
    /// the top.
    /// </summary>
    private static Point OnCircle(Point center, double radius, double degrees)
    {
        var rad = degrees * Math.PI / 180.0;
        return new Point(center.X + radius * Math.Cos(rad), center.Y + radius * Math.Sin(rad));
    }
}
