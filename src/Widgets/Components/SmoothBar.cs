/*
 * Makes a ProgressBar glide to each new Target value. The Target change callback passes the new
 * value to Animate. Before the control is loaded, Animate sets Value directly. Once loaded, it
 * starts a 350 ms ease-out animation on Value instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace SpeedMonitor.Widgets.Components;

/// <summary>
/// ProgressBar that eases between values whenever <see cref="Target"/> changes.
/// </summary>
public class SmoothBar : ProgressBar
{
    public static readonly DependencyProperty TargetProperty =
        DependencyProperty.Register(nameof(Target), typeof(double), typeof(SmoothBar),
            new PropertyMetadata(0.0, (d, e) => ((SmoothBar)d).Animate((double)e.NewValue)));

    public double Target
    {
        get => (double)GetValue(TargetProperty);
        set => SetValue(TargetProperty, value);
    }

    private void Animate(double v)
    {
        if (!IsLoaded)
        {
            // Clears any running animation first, because an active animation on Value would
            // otherwise override the plain assignment below.
            BeginAnimation(RangeBase.ValueProperty, null);
            Value = v;
            return;
        }

        BeginAnimation(RangeBase.ValueProperty,
            new DoubleAnimation(v, TimeSpan.FromMilliseconds(350))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            });
    }
}
