/*
 * Draws a sample history as a smooth curve stretched across the element's full width, with an
 * optional filled area underneath. OnRender maps each clamped value to a point. Build then turns
 * the points into a frozen geometry of cubic Bézier segments. The fill is drawn before the stroke
 * so the line sits on top. Every property uses AffectsRender, so any change triggers a redraw.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace SpeedMonitor.Widgets.Components;

/// <summary>
/// Speed-history line: <see cref="Values"/> (normalized 0–1 samples) drawn as a smooth
/// Catmull-Rom curve; an optional <see cref="Fill"/> lies under it.
/// </summary>
public class WaveLine : FrameworkElement
{
    private static FrameworkPropertyMetadata Render(object def) =>
        new(def, FrameworkPropertyMetadataOptions.AffectsRender);

    public static readonly DependencyProperty ValuesProperty =
        DependencyProperty.Register(nameof(Values), typeof(double[]), typeof(WaveLine), Render(null));

    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(WaveLine), Render(Brushes.Cyan));

    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(WaveLine), Render(null));

    public static readonly DependencyProperty ThicknessProperty =
        DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(WaveLine), Render(1.5));

    public double[]? Values
    {
        get => (double[]?)GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public Brush? Fill
    {
        get => (Brush?)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public double Thickness
    {
        get => (double)GetValue(ThicknessProperty);
        set => SetValue(ThicknessProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double[]? a = Values;
        double w = ActualWidth, h = ActualHeight;
        // Fewer than two samples give no segment, and a box under 2 px leaves no height to plot
        // in, so nothing is drawn.
        if (a == null || a.Length < 2 || w < 2 || h < 2) return;

        var pts = new Point[a.Length];
        // Samples are spread evenly from 0 to w, and Y is inverted. For example, with h = 50, a
        // value of 0 lands at y = 49 and a value of 1 lands at y = 1.
        for (int i = 0; i < a.Length; i++)
            pts[i] = new Point(w * i / (a.Length - 1),
                       h - 1 - Math.Min(1, Math.Max(0, a[i])) * (h - 2));

        if (Fill != null) dc.DrawGeometry(Fill, null, Build(pts, true, h));
        dc.DrawGeometry(null,
            new Pen(Stroke, Thickness) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
            Build(pts, false, h));
    }

    private static double Clamp(double y, double h) => Math.Min(h, Math.Max(0, y));

    private static Geometry Build(Point[] p, bool area, double h)
    {
        var g = new StreamGeometry();
        using (StreamGeometryContext c = g.Open())
        {
            // For the area, the figure starts on the bottom edge below the first point, rises to
            // it unstroked, and is closed and filled.
            if (area) { c.BeginFigure(new Point(p[0].X, h), true, true); c.LineTo(p[0], false, false); }
            else      c.BeginFigure(p[0], false, false);
            for (int i = 0; i < p.Length - 1; i++)
            {
                // Neighbor indices are clamped, so the first and last segments reuse their own
                // endpoint as the missing neighbor.
                Point p0 = p[Math.Max(i - 1, 0)], p1 = p[i], p2 = p[i + 1], p3 = p[Math.Min(i + 2, p.Length - 1)];
                // Each control point sits one sixth of the neighbor-to-neighbor span away from its
                // endpoint. Y is clamped to 0..h so an overshooting curve stays inside the
                // element.
                var c1 = new Point(p1.X + (p2.X - p0.X) / 6, Clamp(p1.Y + (p2.Y - p0.Y) / 6, h));
                var c2 = new Point(p2.X - (p3.X - p1.X) / 6, Clamp(p2.Y - (p3.Y - p1.Y) / 6, h));
                c.BezierTo(c1, c2, p2, !area, true);
            }
            // Drops back to the bottom edge under the last point; closing the figure then runs
            // along the bottom back to the start.
            if (area) c.LineTo(new Point(p[^1].X, h), false, false);
        }
        g.Freeze();
        return g;
    }
}
