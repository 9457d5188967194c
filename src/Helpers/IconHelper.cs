/*
 * Resolves a WPF icon for a process from its executable path or process name, and caches each
 * result so later lookups skip the work. GetAppIcon builds a cache key and calls ResolveIcon only
 * on a miss. ResolveIcon first matches a fixed set of kernel, service, security and
 * virtual-machine process names to drawn vector icons. For any other name it tries
 * ExtractFromDisk, and if that yields nothing it falls back to a drawn generic icon. Every image
 * is frozen before it is returned, so one cached instance can be handed to any caller on any
 * thread.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SpeedMonitor.Helpers;

public static class IconHelper
{
    /// <summary>
    /// The comparer ignores case, and keys are lowercased as well, so paths differing only in case
    /// share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageSource> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static ImageSource? GetAppIcon(string? filePath, string? processName = null)
    {
        // A usable path wins over the name, so processes with the same executable share an icon.
        // For example, a null path with name "Chrome" gives the key "name_chrome". When both are
        // blank, every such call shares the single "unknown" entry.
        string cacheKey = !string.IsNullOrWhiteSpace(filePath) ? filePath.ToLowerInvariant() : !string.IsNullOrWhiteSpace(processName) ? $"name_{processName.ToLowerInvariant()}" : "unknown";

        // The lookup and the store are separate steps, so two threads missing at once may both
        // resolve the icon; the later write replaces the earlier one.
        if (Cache.TryGetValue(cacheKey, out var cachedSource))
        {
            return cachedSource;
        }

        ImageSource? resolved = ResolveIcon(filePath, processName);
        // ResolveIcon ends with CreateGenericAppIcon, which never returns null, so a null is never
        // stored here.
        Cache[cacheKey] = resolved!;
        return resolved;
    }

    private static ImageSource? ResolveIcon(string? filePath, string? processName)
    {
        // Names are matched whole after trimming, without an extension. A name such as
        // "svchost.exe" matches none of the lists below and goes on to disk extraction.
        string safeName = (processName ?? string.Empty).Trim();

        // Kernel and system processes have no physical EXE of their own, so they get drawn icons
        if (safeName.Equals("System Idle Process", StringComparison.OrdinalIgnoreCase) || safeName.Equals("Idle", StringComparison.OrdinalIgnoreCase))
        {
            // These name checks run before any disk lookup, so the listed processes get a drawn
            // icon even when a real executable path is supplied.
            return CreateCpuChipIcon();
        }

        if (safeName.Equals("System", StringComparison.OrdinalIgnoreCase) || safeName.Equals("Memory Compression", StringComparison.OrdinalIgnoreCase) || safeName.Equals("smss", StringComparison.OrdinalIgnoreCase) || safeName.Equals("csrss", StringComparison.OrdinalIgnoreCase) || safeName.Equals("wininit", StringComparison.OrdinalIgnoreCase))
        {
            return CreateSystemGearIcon();
        }

        if (safeName.Equals("svchost", StringComparison.OrdinalIgnoreCase) || safeName.Equals("services", StringComparison.OrdinalIgnoreCase) || safeName.Equals("lsass", StringComparison.OrdinalIgnoreCase) || safeName.Equals("WmiPrvSE", StringComparison.OrdinalIgnoreCase) || safeName.Equals("spoolsv", StringComparison.OrdinalIgnoreCase))
        {
            return CreateServiceHostIcon();
        }

        if (safeName.Equals("MsMpEng", StringComparison.OrdinalIgnoreCase) || safeName.Equals("SecurityHealthService", StringComparison.OrdinalIgnoreCase) || safeName.Equals("NisSrv", StringComparison.OrdinalIgnoreCase))
        {
            return CreateSecurityShieldIcon();
        }

        if (safeName.Equals("vmmemWSL", StringComparison.OrdinalIgnoreCase) || safeName.Equals("vmmem", StringComparison.OrdinalIgnoreCase) || safeName.Equals("wslhost", StringComparison.OrdinalIgnoreCase))
        {
            return CreateVirtualMachineIcon();
        }

        // Attempt to dynamically extract physical system executable icon
        ImageSource? diskIcon = ExtractFromDisk(filePath, safeName);
        if (diskIcon != null)
        {
            return diskIcon;
        }

        // Fallback default application generic icon container
        return CreateGenericAppIcon(safeName);
    }

    /// <summary>
    /// Returns null on any failure, including exceptions, so the caller can fall back to the
    /// generic drawing.
    /// </summary>
    private static ImageSource? ExtractFromDisk(string? filePath, string? processName)
    {
        try
        {
            string? resolvedPath = filePath;

            // Map standard Windows executables to system folders if active path is stripped or missing
            if (string.IsNullOrWhiteSpace(resolvedPath) || !File.Exists(resolvedPath) || resolvedPath.Contains("System / Protected", StringComparison.OrdinalIgnoreCase))
            {
                // The System32 candidate is tried first, and the wbem subfolder only if no
                // existing file has been found yet.
                if (!string.IsNullOrWhiteSpace(processName))
                {
                    string systemPath = Path.Combine(Environment.SystemDirectory, processName + ".exe");
                    if (File.Exists(systemPath))
                    {
                        resolvedPath = systemPath;
                    }

                    if (string.IsNullOrWhiteSpace(resolvedPath) || !File.Exists(resolvedPath))
                    {
                        string wbemPath = Path.Combine(Environment.SystemDirectory, "wbem", processName + ".exe");
                        if (File.Exists(wbemPath))
                        {
                            resolvedPath = wbemPath;
                        }
                    }
                    
                    // Specific mappings for security suites
                    if (processName.Equals("MsMpEng", StringComparison.OrdinalIgnoreCase))
                    {
                        string defenderPath = @"C:\Program Files\Windows Defender\MsMpEng.exe";
                        if (File.Exists(defenderPath))
                        {
                            resolvedPath = defenderPath;
                        }
                    }
                }
            }

            // If no existing file was found after the fallbacks, the method skips extraction and
            // returns null.
            if (!string.IsNullOrWhiteSpace(resolvedPath) && File.Exists(resolvedPath))
            {
                using var icon = System.Drawing.Icon.ExtractAssociatedIcon(resolvedPath);
                if (icon != null)
                {
                    // The WPF bitmap copies the icon's pixels; the Icon owns its handle and
                    // destroys it when disposed.
                    var bitmapSource = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    // Frozen images are read-only and usable from any thread, which the shared
                    // static cache relies on.
                    bitmapSource.Freeze();
                    return bitmapSource;
                }
            }
        }
        catch
        {
            // Icon file read issues (or file missing) fallback
        }
        return null;
    }

    /// <summary>
    /// All drawn icons use coordinates inside a 16-unit square, so they scale together wherever
    /// they are shown. This one is a rounded chip body with a lighter 6x6 die in the middle.
    /// </summary>
    private static ImageSource CreateCpuChipIcon()
    {
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(2, 132, 199)),
            new Pen(new SolidColorBrush(Color.FromRgb(56, 189, 248)), 0.8),
            new RectangleGeometry(new Rect(1.5, 1.5, 13, 13), 2, 2)));
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(224, 242, 254)),
            null,
            new RectangleGeometry(new Rect(5, 5, 6, 6), 1, 1)));
        // Pins
        group.Children.Add(new GeometryDrawing(null, new Pen(new SolidColorBrush(Color.FromRgb(56, 189, 248)), 0.8), new LineGeometry(new Point(8, 2), new Point(8, 5))));
        // Together with the previous line, this draws short strokes from the top and bottom edges
        // of the body to the die, at x = 8.
        group.Children.Add(new GeometryDrawing(null, new Pen(new SolidColorBrush(Color.FromRgb(56, 189, 248)), 0.8), new LineGeometry(new Point(8, 11), new Point(8, 14))));
        var img = new DrawingImage(group);
        img.Freeze();
        return img;
    }

    /// <summary>
    /// Two concentric circles centred on (8, 8): an outer disc of radius 6 and a dark hub of radius
    /// 2.2.
    /// </summary>
    private static ImageSource CreateSystemGearIcon()
    {
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(99, 102, 241)),
            new Pen(new SolidColorBrush(Color.FromRgb(165, 180, 252)), 0.8),
            new EllipseGeometry(new Point(8, 8), 6, 6)));
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            null,
            new EllipseGeometry(new Point(8, 8), 2.2, 2.2)));
        var img = new DrawingImage(group);
        img.Freeze();
        return img;
    }

    /// <summary>
    /// Two 5.5-unit squares, one in the top-left and one in the bottom-right, joined by a connector
    /// line.
    /// </summary>
    private static ImageSource CreateServiceHostIcon()
    {
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(14, 165, 233)),
            new Pen(new SolidColorBrush(Color.FromRgb(125, 211, 252)), 0.8),
            new RectangleGeometry(new Rect(2, 2, 5.5, 5.5), 1, 1)));
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(2, 132, 199)),
            new Pen(new SolidColorBrush(Color.FromRgb(56, 189, 248)), 0.8),
            new RectangleGeometry(new Rect(8.5, 8.5, 5.5, 5.5), 1, 1)));
        // The line runs from (5, 7.5) on the bottom edge of the first square to (8.5, 11) on the
        // left edge of the second.
        group.Children.Add(new GeometryDrawing(
            null,
            new Pen(new SolidColorBrush(Color.FromRgb(56, 189, 248)), 1.0),
            new LineGeometry(new Point(5, 7.5), new Point(8.5, 11))));
        var img = new DrawingImage(group);
        img.Freeze();
        return img;
    }

    private static ImageSource CreateSecurityShieldIcon()
    {
        var group = new DrawingGroup();
        // The path runs from the top point (8, 1.5) out to both shoulders at x = 14 and x = 2,
        // then curves down to the bottom point (8, 15).
        var shieldPath = Geometry.Parse("M8,1.5 L14,3.5 L14,8.5 C14,12 11,14 8,15 C5,14 2,12 2,8.5 L2,3.5 Z");
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(56, 189, 248)),
            new Pen(new SolidColorBrush(Color.FromRgb(125, 211, 252)), 0.8),
            shieldPath));
        var checkPath = Geometry.Parse("M5.5,8 L7.5,10.5 L10.5,5.5");
        // The check mark is only stroked, with no fill, in white at width 1.4 so it stands out on
        // the filled shield.
        group.Children.Add(new GeometryDrawing(
            null,
            new Pen(new SolidColorBrush(Color.FromRgb(255, 255, 255)), 1.4),
            checkPath));
        var img = new DrawingImage(group);
        img.Freeze();
        return img;
    }

    /// <summary>
    /// A purple 12x12 rounded square with a pale 6x6 square inset at its centre.
    /// </summary>
    private static ImageSource CreateVirtualMachineIcon()
    {
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(168, 85, 247)),
            new Pen(new SolidColorBrush(Color.FromRgb(216, 180, 254)), 0.8),
            new RectangleGeometry(new Rect(2, 2, 12, 12), 2.5, 2.5)));
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(243, 232, 255)),
            null,
            new RectangleGeometry(new Rect(5, 5, 6, 6), 1, 1)));
        var img = new DrawingImage(group);
        img.Freeze();
        return img;
    }

    /// <summary>
    /// A dark 12x12 window with a 3-unit band across its top edge. This same drawing is used for
    /// every process whose icon cannot be read from disk.
    /// </summary>
    private static ImageSource CreateGenericAppIcon(string? processName)
    {
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(30, 41, 59)),
            new Pen(new SolidColorBrush(Color.FromRgb(56, 189, 248)), 0.8),
            new RectangleGeometry(new Rect(2, 2, 12, 12), 2, 2)));
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(2, 132, 199)),
            null,
            new RectangleGeometry(new Rect(2, 2, 12, 3), 1, 1)));
        var img = new DrawingImage(group);
        img.Freeze();
        return img;
    }
}
