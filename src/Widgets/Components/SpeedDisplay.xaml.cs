/*
 * Shows one direction of network speed as an accent-colored icon, a number and a unit. Direction
 * drives everything: its change callback and the constructor both call Apply. Apply points the
 * Value and Unit bindings at the upload or download properties of the inherited data context, then
 * looks up the matching brush and icon in application resources. The widget theme is merged before
 * InitializeComponent so those resource keys can resolve.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace SpeedMonitor.Widgets.Components;

/// <summary>
/// Speed display: colored icon + number + unit, bound to the shared monitor data.
/// </summary>
public partial class SpeedDisplay : UserControl
{
    /// <summary>
    /// Down is the default, so a display with no Direction set shows download figures; changing
    /// Direction later rebinds at run time.
    /// </summary>
    public static readonly DependencyProperty DirectionProperty =
        DependencyProperty.Register(nameof(Direction), typeof(SpeedDirection), typeof(SpeedDisplay),
            new PropertyMetadata(SpeedDirection.Down, (d, e) => ((SpeedDisplay)d).Apply()));

    /// <summary>
    /// "0" here and "KB/s" below show only while the bindings set by Apply cannot resolve, for
    /// example before a data context arrives.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(string), typeof(SpeedDisplay), new PropertyMetadata("0"));

    public static readonly DependencyProperty UnitProperty =
        DependencyProperty.Register(nameof(Unit), typeof(string), typeof(SpeedDisplay), new PropertyMetadata("KB/s"));

    public static readonly DependencyProperty ValueFontSizeProperty =
        DependencyProperty.Register(nameof(ValueFontSize), typeof(double), typeof(SpeedDisplay), new PropertyMetadata(16.5));

    public static readonly DependencyProperty ShowIconProperty =
        DependencyProperty.Register(nameof(ShowIcon), typeof(bool), typeof(SpeedDisplay), new PropertyMetadata(true));

    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(nameof(Accent), typeof(Brush), typeof(SpeedDisplay));

    public static readonly DependencyProperty IconDataProperty =
        DependencyProperty.Register(nameof(IconData), typeof(Geometry), typeof(SpeedDisplay));

    public SpeedDirection Direction
    {
        get => (SpeedDirection)GetValue(DirectionProperty);
        set => SetValue(DirectionProperty, value);
    }

    public string Value
    {
        get => (string)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public string Unit
    {
        get => (string)GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }

    public double ValueFontSize
    {
        get => (double)GetValue(ValueFontSizeProperty);
        set => SetValue(ValueFontSizeProperty, value);
    }

    public bool ShowIcon
    {
        get => (bool)GetValue(ShowIconProperty);
        set => SetValue(ShowIconProperty, value);
    }

    public Brush? Accent
    {
        get => (Brush?)GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    public Geometry? IconData
    {
        get => (Geometry?)GetValue(IconDataProperty);
        set => SetValue(IconDataProperty, value);
    }

    public SpeedDisplay()
    {
        WidgetTheme.EnsureLoaded();
        InitializeComponent();
        // Apply runs once here because the Direction callback fires only on a change, so a display
        // left at Down would otherwise never get its bindings.
        Apply();
    }

    private void Apply()
    {
        bool up = Direction == SpeedDirection.Up;
        // Each binding has only a path, so it resolves against whatever DataContext this control
        // inherits; calling Apply again replaces the earlier binding on the same property.
        SetBinding(ValueProperty, new Binding(up ? nameof(SpeedMonitor.Widgets.Models.NetworkWidgetData.UploadValueText)
                                                 : nameof(SpeedMonitor.Widgets.Models.NetworkWidgetData.DownloadValueText)));
        SetBinding(UnitProperty, new Binding(up ? nameof(SpeedMonitor.Widgets.Models.NetworkWidgetData.UploadUnit)
                                                : nameof(SpeedMonitor.Widgets.Models.NetworkWidgetData.DownloadUnit)));
        // If there is no application or the key is missing, Accent and IconData keep their
        // previous values instead of being cleared.
        if (Application.Current?.TryFindResource(up ? "Brush.Up" : "Brush.Down") is Brush accent)
            Accent = accent;                       // Accent is a local DP, not a bindable resource
        if (Application.Current?.TryFindResource(up ? "Icon.Up" : "Icon.Down") is Geometry icon)
            IconData = icon;                       // IconData likewise
    }
}
