using System;
using System.Linq;
using System.Windows;

namespace SpeedMonitor.Widgets.Components;

/// <summary>
/// Ensures this assembly's <c>WidgetResources.xaml</c> is merged into the application resources,
/// so the widget controls can resolve its resource keys.
/// </summary>
public static class WidgetTheme
{
    private static bool _loaded;

    /// <summary>
    /// Does nothing without a running Application and does not set _loaded, so a later call can
    /// still merge.
    /// </summary>
    public static void EnsureLoaded()
    {
        if (_loaded) return;
        if (Application.Current is not { } app) return;
        // Matches by file name so a dictionary merged by the host under any path is not added
        // twice.
        if (!app.Resources.MergedDictionaries.Any(d =>
                d.Source != null && d.Source.OriginalString.EndsWith("WidgetResources.xaml", StringComparison.OrdinalIgnoreCase)))
        {
            string asm = typeof(WidgetTheme).Assembly.GetName().Name!;
            app.Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/" + asm + ";component/Widgets/WidgetResources.xaml", UriKind.Absolute)
            });
        }
        // Once set, later calls return immediately even if the dictionary is removed afterwards.
        _loaded = true;
    }
}
