/*
 * Draws a round-capped arc gauge: an optional full-length background arc plus a foreground arc
 * whose sweep is SweepAngle times a 0–1 value. Setting Progress clamps the value and glides a
 * private Display property toward it over 400 ms with an ease-out curve. Display is flagged
 * AffectsRender, so every animation frame runs OnRender again. OnRender builds each arc through
 * Arc and strokes it with a pen from MakePen.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SpeedMonitor.Widgets.Components;

public class ArcProgress : FrameworkElement
{
    /// <summary>
    /// Marks each appearance property AffectsRender, so any change invalidates the visual and
    /// OnRender repaints, including every animated frame of Display.
    /// </summary>
    private static FrameworkPropertyMetadata Render(object def)
        => new(def, FrameworkPropertyMetadataOptions.AffectsRender);

    // Public target the glide animates toward.
    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(nameof(Progress), typeof(double), typeof(ArcProgress),
            new PropertyMetadata(0.0, (d, e) => ((ArcProgress)d).Animate((double)e.NewValue)));

    // Rendered value. The arc is drawn from Display, which glides toward Progress.
    private static readonly DependencyProperty DisplayProperty =
        DependencyProperty.Register("Display", typeof(double), typeof(ArcProgress),
            Render(0.0));

    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(ArcProgress),
            Render(Brushes.Cyan));

    /// <summary>
    /// A null Track skips the background arc entirely.
    /// </summary>
    public static readonly DependencyProperty TrackProperty =
        DependencyProperty.Register(nameof(Track), typeof(Brush), typeof(ArcProgress),
            Render(null));

    public static readonly DependencyProperty ThicknessProperty =
        DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(ArcProgress),
            Render(4.0));

    /// <summary>
    /// Angles are degrees clockwise from the positive x axis, since y grows downward. The defaults
    /// run from 150° (lower left) to 150+240=390°, which is 30° (lower right), leaving the gap at
    /// the bottom.
    /// </summary>
    public static readonly DependencyProperty StartAngleProperty =
        DependencyProperty.Register(nameof(StartAngle), typeof(double), typeof(ArcProgress),
            Render(150.0));

    public static readonly DependencyProperty SweepAngleProperty =
        DependencyProperty.Register(nameof(SweepAngle), typeof(double), typeof(ArcProgress),
            Render(240.0));

    public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
    public Brush Stroke    { get => (Brush)GetValue(StrokeProperty);    set => SetValue(StrokeProperty, value); }
    public Brush? Track    { get => (Brush?)GetValue(TrackProperty);    set => SetValue(TrackProperty, value); }
    public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }
    public double StartAngle { get => (double)GetValue(StartAngleProperty); set => SetValue(StartAngleProperty, value); }
    public double SweepAngle { get => (double)GetValue(SweepAngleProperty); set => SetValue(SweepAngleProperty, value); }

    // Glide the RENDERED value, not Progress, so each new target reads as
    // smooth motion instead of a snap.
    private void Animate(double v)
    {
        // Only the drawn target is clamped; Progress keeps what was set, so 1.3 draws the full
        // sweep and -0.2 draws nothing.
        v = Math.Min(1, Math.Max(0, v));
        if (!IsLoaded)
        {
            // Not loaded yet: commit the value directly without an animation;
            // OnRender paints it once the element shows.
            BeginAnimation(DisplayProperty, null);
            // An active animation outranks a local value, so the glide must be removed first or
            // this SetValue would stay hidden behind it.
            SetValue(DisplayProperty, v);
            return;
        }
        // With only a To value, the animation starts from the current Display. A new target set
        // mid-glide therefore continues from where the arc is instead of jumping.
        BeginAnimation(DisplayProperty,
            new DoubleAnimation(v, TimeSpan.FromMilliseconds(400))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            });
    }

    protected override void OnRender(DrawingContext dc)
    {
        var size = Math.Min(ActualWidth, ActualHeight);
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        var thickness = Thickness;
        // The stroke is centred on the radius, so subtracting the thickness keeps it inside the
        // box: 100×60 with thickness 4 gives radius (60-4)/2=28, outer edge 30.
        var radius = (size - thickness) / 2;
        // An element smaller than its stroke, or not yet sized, draws nothing.
        if (radius <= 0) return;

        if (Track != null)
            dc.DrawGeometry(null, MakePen(Track, thickness), Arc(center, radius, StartAngle, SweepAngle));

        // Display, not Progress — see the DependencyProperty doc above.
        var display = (double)GetValue(DisplayProperty);
        // Fractions at or below 0.004 (under one degree of a 240° sweep) skip the foreground, so 0
        // shows only the track.
        if (display > 0.004 && Stroke != null)
            dc.DrawGeometry(null, MakePen(Stroke, thickness),
                Arc(center, radius, StartAngle, SweepAngle * display));
    }

    private static Pen MakePen(Brush b, double t) { var p = new Pen(b, t); p.StartLineCap = p.EndLineCap = PenLineCap.Round; return p; }

    private static Geometry Arc(Point c, double r, double start, double sweep)
    {
        // Maps an angle in degrees to a point on the circle of radius r around c.
        Point P(double deg) { var a = deg * Math.PI / 180.0; return new Point(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a)); }
        sweep = Math.Min(sweep, 359.99); // elliptical ArcTo wraps back at 360, drawing nothing
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(P(start), false, false);
            // ArcTo knows only the two endpoints, so the large-arc flag picks between the short
            // and the long way round; a 240° sweep needs the long one.
            ctx.ArcTo(P(start + sweep), new Size(r, r), 0, sweep > 180, SweepDirection.Clockwise, true, false);
        }
        g.Freeze();
        return g;
    }
}
