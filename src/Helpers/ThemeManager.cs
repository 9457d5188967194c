/*
 * Switches the app between a dark and a light palette by writing one fixed set of named brush and
 * color tokens into WPF resource dictionaries. ApplyTheme records the setting and stores it
 * through RegistryManager under "Theme". It turns the setting into a dark/light flag, where
 * anything other than "Light" or "Dark" follows the Windows app theme. It then writes the tokens
 * into Application.Resources and each open window's resources, and finally raises ThemeChanged
 * with the flag. IsDarkTheme and CurrentThemeSetting keep the last applied result for later
 * readers. The writes touch dispatcher-bound objects, so ApplyTheme belongs on the UI thread.
 */
using System.Windows;
using Microsoft.Win32;

namespace SpeedMonitor.Helpers;

public static class ThemeManager
{
    /// <summary>
    /// These change only through ApplyTheme, which updates both before any resource is written;
    /// until then they read dark and "System".
    /// </summary>
    public static bool   IsDarkTheme          { get; private set; } = true;
    public static string CurrentThemeSetting  { get; private set; } = "System";

    /// <summary>
    /// Raised last by either ApplyTheme overload, after the dictionaries are written, with true for
    /// dark. Handlers run synchronously on the calling thread.
    /// </summary>
    public static event Action<bool>? ThemeChanged;

    public static string GetSavedTheme()
    {
        // Falls back to "System" both when the stored value is null and when the lookup throws.
        try { return RegistryManager.GetString("Theme", "System") ?? "System"; }
        catch { return "System"; }
    }

    public static void SaveTheme(string theme)
    {
        // Write failures are swallowed, so a failed save does not stop the theme from being
        // applied.
        try { RegistryManager.Set("Theme", theme); }
        catch { }
    }

    /// <summary>Sets theme tokens on Application.Resources and all open windows.</summary>
    public static void ApplyTheme(string themeSetting)
    {
        // The setting, the saved value and IsDarkTheme are all updated before the
        // Application.Current check below, so they already hold the new theme even if that check
        // throws.
        CurrentThemeSetting = themeSetting;
        SaveTheme(themeSetting);

        // The match is exact and case-sensitive, so "light" or any unknown string falls through to
        // the Windows setting.
        bool dark = themeSetting switch
        {
            "Light"  => false,
            "Dark"   => true,
            _        => !IsWindowsInLightMode()   // "System"
        };

        IsDarkTheme = dark;

        // This overload throws InvalidOperationException without a running Application, whereas
        // the two-argument overload just skips the application dictionary.
        var appRes = Application.Current?.Resources
            ?? throw new System.InvalidOperationException("Application.Current is null.");

        // The application dictionary is written before the windows, so a window created later
        // resolves the new tokens from it.
        WriteTokens(appRes, dark);

        // Also update every already-initialized window resource dictionary directly,
        // since window-level resources shadow Application.Resources.
        if (Application.Current != null)
        {
            // Each window is written in its own try block, so one failing dictionary does not stop
            // the remaining windows or the ThemeChanged event.
            foreach (Window w in Application.Current.Windows)
            {
                try { WriteTokens(w.Resources, dark); }
                catch { }
            }
        }

        ThemeChanged?.Invoke(dark);
    }

    private static void PropagateToChildren(DependencyObject parent, bool dark)
    {
    }

    /// <summary>
    /// Sets theme tokens directly on the given window's ResourceDictionary.
    /// This is the most reliable approach — the window's resources take
    /// precedence over Application.Resources in WPF's resource lookup chain.
    /// </summary>
    public static void ApplyTheme(string themeSetting, ResourceDictionary windowResources)
    {
        // Resolves the theme the same way as the one-argument overload, but writes the caller's
        // dictionary first and never throws when Application.Current is null.
        CurrentThemeSetting = themeSetting;
        SaveTheme(themeSetting);

        bool dark = themeSetting switch
        {
            "Light"  => false,
            "Dark"   => true,
            _        => !IsWindowsInLightMode()
        };

        IsDarkTheme = dark;

        // Write directly into the window's own resources
        WriteTokens(windowResources, dark);

        // Also update Application.Resources so new windows pick it up
        var appRes = Application.Current?.Resources;
        // The reference comparison skips Application.Resources when the caller passed that same
        // dictionary, so it is not written twice.
        if (appRes != null && appRes != windowResources)
            WriteTokens(appRes, dark);

        // Update all other open windows
        if (Application.Current != null)
        {
            foreach (Window w in Application.Current.Windows)
            {
                try
                {
                    // The caller's dictionary was already written above; this check keeps it from
                    // being rewritten when its window shows up in the list.
                    if (w.Resources != windowResources)
                        WriteTokens(w.Resources, dark);
                }
                catch { }
            }
        }

        ThemeChanged?.Invoke(dark);
    }

    /// <summary>
    /// Reads the per-user AppsUseLightTheme value under the Personalize key. Only an integer 1
    /// counts as light, so a missing key or value, a non-integer value or a registry error all
    /// report dark mode.
    /// </summary>
    public static bool IsWindowsInLightMode()
    {
        try
        {
            // OpenSubKey returns null for a missing key, which the null-conditional below turns
            // into false; using disposes the key handle when the try block ends.
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            return key?.GetValue("AppsUseLightTheme") is int v && v == 1;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Overwrites every theme key with newly created objects. Both branches set the same keys, and
    /// a key added to only one branch would keep the other palette's value after a switch. Only
    /// lookups that resolve the key again see the change; anything still holding the previous brush
    /// object keeps it.
    /// </summary>
    public static void WriteTokens(ResourceDictionary res, bool dark)
    {
        if (dark)
        {
            // In the dark palette most surfaces are opaque, while the status, glass and overlay
            // tokens use partial alpha so they blend with whatever lies beneath.
            res["ThemeWindowBg"]      = Brush(8,  12, 20);
            res["ThemeTitleBarBg"]    = Brush(6,   9, 15);
            res["ThemeSidebarBg"]     = Brush(9,  14, 23);
            res["ThemeCardBg"]        = Brush(15, 23, 38);
            res["ThemeCardBorder"]    = Brush(28, 39, 60);
            res["ThemeSubcardBg"]     = Brush(11, 19, 32);
            res["ThemeSubcardBorder"] = Brush(24, 38, 59);
            res["ThemePillBg"]        = Brush(15, 34, 61);
            res["ThemePillBorder"]    = Brush(30, 64, 109);
            res["ThemePillText"]      = Brush(56, 189, 248);
            res["ThemeStatusPillBg"]     = Brush(12, 36, 66);
            res["ThemeStatusPillBorder"] = Brush(30, 64, 109);
            res["ThemeStatusPillText"]   = Brush(56, 189, 248);
            res["ThemeStatusIconBg"]     = Brush(12, 36, 66);
            res["ThemeStatusIconFg"]     = Brush(56, 189, 248);
            res["ThemeTextPrimary"]   = Brush(240, 244, 248);
            res["ThemeTextSecondary"] = Brush(140, 163, 190);
            res["ThemeTextMuted"]     = Brush( 84, 106, 132);
            res["ThemeControlBg"]     = Brush(12, 19, 32);
            res["ThemeControlBorder"] = Brush(29,  46,  69);
            res["ThemeRowBg"]         = Brush(14, 22, 36);
            res["ThemeRowAltBg"]      = Brush(11, 16, 24);
            res["ThemeRowHover"]      = Brush(21, 34, 52);
            res["ThemeRowSelected"]   = Brush(26, 46, 74);
            res["ThemeGridLine"]      = Brush(19, 30, 46);
            res["ThemeHeaderBg"]      = Brush(8,  17, 28);
            // BrushA takes alpha first; 160 of 255 is about 63% opacity.
            res["ThemeScrollThumb"]   = BrushA(160, 45, 66, 88);  // softer, doesn't scare anyone
            res["ThemeScrollThumbHover"] = Brush(26, 117, 255);   // electric blue on hover
            res["ThemePopupBg"]       = Brush(13, 24, 40);
            res["ThemePopupBorder"]   = Brush(30, 48, 80);
            // Both Skeleton*Color entries are Color structs, not brushes like every other token,
            // so code that reads them must expect a Color.
            res["SkeletonBaseColor"]  = System.Windows.Media.Color.FromRgb(13, 24, 40);
            res["SkeletonShineColor"] = System.Windows.Media.Color.FromRgb(22, 34, 52);
            res["SkeletonShimmerBrush"] = Brush(22, 34, 52);
            res["ThemeModalOverlay"]  = BrushA(180, 5, 8, 14);
            res["ThemeAccent"]        = Brush(56, 189, 248);
            // The accent, success, warning and danger groups reuse their foreground's RGB at alpha
            // 24 and 48, about 9% and 19% opacity, for Bg and Border.
            res["ThemeAccentBg"]      = BrushA(24, 56, 189, 248);
            res["ThemeAccentBorder"]  = BrushA(48, 56, 189, 248);
            res["ThemeUploadFg"]      = Brush(129, 140, 248);
            res["ThemeUploadBg"]      = BrushA(18, 129, 140, 248);
            res["ThemeUploadBorder"]  = BrushA(45, 129, 140, 248);
            res["ThemeDownloadFg"]    = Brush(56, 189, 248);
            res["ThemeDownloadBg"]    = BrushA(18, 56, 189, 248);
            res["ThemeDownloadBorder"] = BrushA(45, 56, 189, 248);
            // In both branches ThemeSuccess* repeats the three ThemeAccent values.
            res["ThemeSuccessFg"]     = Brush(56, 189, 248);
            res["ThemeSuccessBg"]     = BrushA(24, 56, 189, 248);
            res["ThemeSuccessBorder"] = BrushA(48, 56, 189, 248);
            res["ThemeWarningFg"]     = Brush(245, 158, 11);
            res["ThemeWarningBg"]     = BrushA(24, 245, 158, 11);
            res["ThemeWarningBorder"] = BrushA(48, 245, 158, 11);
            res["ThemeDangerFg"]      = Brush(244,  63, 94);
            res["ThemeDangerBg"]      = BrushA(24, 244,  63,  94);
            res["ThemeDangerBorder"]  = BrushA(48, 244,  63,  94);
            res["ThemeDialOuterBg"]      = Brush( 5, 11, 20);               // gauge fill
            res["ThemeDialOuterBorder"]  = Brush(15, 56, 76);               // gauge ring
            res["ThemeDialInnerBg"]      = Brush( 6, 14, 28);               // inner disc
            res["ThemeDialInnerRing"]    = Brush(0, 229, 255);  // electric cyan — dark mode
            res["ThemeDialText"]         = Brush(255, 255, 255);              // gauge numbers
            res["ThemeDialResultBg"]     = Brush(12, 32, 54);               // result badge
            res["ThemeDialResultBorder"] = Brush(26, 117, 255); // electric blue — dark mode
            res["ThemeDialResultText"]   = Brush(255, 255, 255);              // badge text
            // Gradient points are relative to the brush's bounds. (0,1) to (0,0) runs from bottom
            // to top, so the needle goes from alpha 30 at its bottom edge to fully opaque at its
            // top edge.
            res["ThemeNeedleBrush"]      = new System.Windows.Media.LinearGradientBrush(
                System.Windows.Media.Color.FromArgb(30, 0, 229, 255),
                System.Windows.Media.Color.FromArgb(255, 0, 229, 255),
                new System.Windows.Point(0, 1), new System.Windows.Point(0, 0));
            // (0,0) to (1,1) runs the gradient diagonally from the top-left corner to the
            // bottom-right corner.
            res["ThemeHeroCardBg"]       = new System.Windows.Media.LinearGradientBrush(
                System.Windows.Media.Color.FromRgb(15, 23, 38),
                System.Windows.Media.Color.FromRgb( 9, 20, 40),
                new System.Windows.Point(0,0), new System.Windows.Point(1,1));

            // World map styles
            res["ThemeWorldMapDotBrush"] = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(85, 56, 189, 248));

            // More Glass Token Customizations — dark mode
            res["Brush.GlassBg"]          = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromArgb(235, 15, 23, 42), System.Windows.Media.Color.FromArgb(220, 10, 16, 30), new System.Windows.Point(0,0), new System.Windows.Point(1,1));
            res["Brush.GlassBorder"]      = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromArgb(120, 77, 166, 255), System.Windows.Media.Color.FromArgb(40, 255, 255, 255), new System.Windows.Point(0,0), new System.Windows.Point(1,1));
            res["Brush.GlassBorderHover"] = Brush(77, 166, 255);
            // Fades from top to bottom, from alpha 50 to fully transparent.
            res["Brush.GlassHighlight"]   = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromArgb(50, 255, 255, 255), System.Windows.Media.Color.FromArgb(0, 255, 255, 255), new System.Windows.Point(0,0), new System.Windows.Point(0,1));
            res["Brush.TextPrimary"]      = Brush(255, 255, 255);
            res["Brush.TextSecondary"]    = Brush(148, 163, 184);
            res["Brush.TextDisabled"]     = BrushA(77, 148, 163, 184);
            res["Brush.Down"]             = Brush( 0, 229, 255);
            res["Brush.Up"]               = Brush(129, 140, 248);
            res["Brush.Cpu"]              = Brush( 77, 166, 255);
            res["Brush.Ram"]              = Brush(167, 139, 250);
            res["Brush.Accent"]           = Brush( 77, 166, 255);
            res["Brush.Online"]           = Brush( 56, 189, 248);
            res["Brush.Offline"]          = Brush(244, 63, 94);
            res["Brush.Track"]            = BrushA(40, 255, 255, 255);
            res["Brush.Divider"]          = BrushA(40, 255, 255, 255);
            res["Brush.IconBg"]           = BrushA(35, 77, 166, 255);
            res["Brush.IconBorder"]       = BrushA(65, 77, 166, 255);
            // TotalGradient runs left to right, from (0,0) to (1,0), while DownGradient and
            // UpGradient run from bottom-left to top-right, from (0,1) to (1,0).
            res["Brush.TotalGradient"]    = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromRgb(77, 166, 255), System.Windows.Media.Color.FromRgb(26, 117, 255), new System.Windows.Point(0,0), new System.Windows.Point(1,0));
            res["Brush.DownGradient"]     = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromRgb(77, 166, 255), System.Windows.Media.Color.FromRgb(26, 117, 255), new System.Windows.Point(0,1), new System.Windows.Point(1,0));
            res["Brush.UpGradient"]       = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromRgb(129, 140, 248), System.Windows.Media.Color.FromRgb(165, 180, 252), new System.Windows.Point(0,1), new System.Windows.Point(1,0));
        }
        else
        {
            // In the light palette the accent, status, upload and download Bg and Border tokens
            // are solid tints instead of translucent overlays, so they do not blend with what lies
            // beneath.
            res["ThemeWindowBg"]      = Brush(241, 245, 249);
            res["ThemeTitleBarBg"]    = Brush(255, 255, 255);
            res["ThemeSidebarBg"]     = Brush(248, 250, 252);
            res["ThemeCardBg"]        = Brush(255, 255, 255);
            res["ThemeCardBorder"]    = Brush(226, 232, 240);
            res["ThemeSubcardBg"]     = Brush(248, 250, 252);
            res["ThemeSubcardBorder"] = Brush(226, 232, 240);
            res["ThemePillBg"]        = Brush(240, 247, 255); // #F0F7FF
            res["ThemePillBorder"]    = Brush(190, 220, 255); // #BEDCFF
            res["ThemePillText"]      = Brush(2, 132, 199); // #0284C7
            res["ThemeStatusPillBg"]     = Brush(240, 247, 255); // #F0F7FF
            res["ThemeStatusPillBorder"] = Brush(190, 220, 255); // #BEDCFF
            res["ThemeStatusPillText"]   = Brush(2, 132, 199); // #0284C7
            res["ThemeStatusIconBg"]     = Brush(240, 247, 255); // #F0F7FF
            res["ThemeStatusIconFg"]     = Brush(2, 132, 199); // #0284C7
            res["ThemeTextPrimary"]   = Brush( 15,  23,  42);
            res["ThemeTextSecondary"] = Brush( 71,  85, 105);
            res["ThemeTextMuted"]     = Brush(100, 116, 139);
            res["ThemeControlBg"]     = Brush(248, 250, 252);
            res["ThemeControlBorder"] = Brush(203, 213, 225);
            res["ThemeRowBg"]         = Brush(255, 255, 255);
            res["ThemeRowAltBg"]      = Brush(248, 250, 252);
            res["ThemeRowHover"]      = Brush(241, 245, 249);
            res["ThemeRowSelected"]   = Brush(224, 242, 254);
            res["ThemeGridLine"]      = Brush(226, 232, 240);
            res["ThemeHeaderBg"]      = Brush(241, 245, 249);
            res["ThemeScrollThumb"]   = BrushA(180, 148, 163, 184); // softer
            res["ThemeScrollThumbHover"] = Brush(26, 117, 255);    // electric blue on hover
            res["ThemePopupBg"]       = Brush(255, 255, 255);
            res["ThemePopupBorder"]   = Brush(203, 213, 225);
            res["SkeletonBaseColor"]  = System.Windows.Media.Color.FromRgb(226, 232, 240);
            res["SkeletonShineColor"] = System.Windows.Media.Color.FromRgb(241, 245, 249);
            res["SkeletonShimmerBrush"] = Brush(226, 232, 240);
            // The modal overlay is lighter than in dark mode: alpha 115 versus 180, about 45%
            // versus 71%.
            res["ThemeModalOverlay"]  = BrushA(115, 15, 23, 42);
            res["ThemeAccent"]        = Brush( 2, 132, 199); // #0284C7
            res["ThemeAccentBg"]      = Brush(224, 242, 254); // #E0F2FE
            res["ThemeAccentBorder"]  = Brush(186, 230, 253); // #BAE6FD
            res["ThemeUploadFg"]      = Brush( 99, 102, 241); // #6366F1
            res["ThemeUploadBg"]      = Brush(238, 242, 255); // #EEF2FF
            res["ThemeUploadBorder"]  = Brush(199, 210, 254); // #C7D2FE
            res["ThemeDownloadFg"]    = Brush( 2, 132, 199);  // #0284C7
            res["ThemeDownloadBg"]    = Brush(224, 242, 254); // #E0F2FE
            res["ThemeDownloadBorder"] = Brush(186, 230, 253); // #BAE6FD
            res["ThemeSuccessFg"]     = Brush(2, 132, 199);
            res["ThemeSuccessBg"]     = Brush(224, 242, 254);
            res["ThemeSuccessBorder"] = Brush(186, 230, 253);
            res["ThemeWarningFg"]     = Brush(217, 119,  6);
            res["ThemeWarningBg"]     = Brush(254, 243, 199);
            res["ThemeWarningBorder"] = Brush(253, 230, 138);
            res["ThemeDangerFg"]      = Brush(225,  29,  72);
            res["ThemeDangerBg"]      = Brush(255, 228, 230);
            res["ThemeDangerBorder"]  = Brush(254, 205, 211);
            res["ThemeDialOuterBg"]      = Brush(255, 255, 255);
            res["ThemeDialOuterBorder"]  = Brush(226, 232, 240);               // outer ring border
            res["ThemeDialInnerBg"]      = Brush(255, 255, 255);
            res["ThemeDialInnerRing"]    = Brush( 26, 117, 255); // electric blue — light mode
            res["ThemeDialText"]         = Brush( 15,  23,  42);               // dark text on white
            res["ThemeDialResultBg"]     = Brush(240, 247, 255);
            res["ThemeDialResultBorder"] = Brush(190, 220, 255);
            res["ThemeDialResultText"]   = Brush( 26, 117, 255); // electric blue result badge
            res["ThemeNeedleBrush"]      = new System.Windows.Media.LinearGradientBrush(
                System.Windows.Media.Color.FromArgb(40, 26, 117, 255),
                System.Windows.Media.Color.FromArgb(255, 26, 117, 255),
                new System.Windows.Point(0, 1), new System.Windows.Point(0, 0));
            // Uses three stops, at offsets 0, 0.45 and 1, along the same diagonal as the dark hero
            // card.
            res["ThemeHeroCardBg"]       = new System.Windows.Media.LinearGradientBrush(
                new System.Windows.Media.GradientStopCollection
                {
                    new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(255, 255, 255), 0),
                    new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(240, 248, 255), 0.45),
                    new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(224, 242, 254), 1)
                },
                new System.Windows.Point(0,0), new System.Windows.Point(1,1));

            // World map styles
            res["ThemeWorldMapDotBrush"] = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(115, 0, 132, 255));

            // More Glass Token Customizations — light mode
            res["Brush.GlassBg"]          = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromArgb(248, 255, 255, 255), System.Windows.Media.Color.FromArgb(238, 248, 250, 252), new System.Windows.Point(0,0), new System.Windows.Point(1,1));
            res["Brush.GlassBorder"]      = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromArgb(160, 203, 213, 225), System.Windows.Media.Color.FromArgb(100, 148, 163, 184), new System.Windows.Point(0,0), new System.Windows.Point(1,1));
            res["Brush.GlassBorderHover"] = Brush( 26, 117, 255);
            res["Brush.GlassHighlight"]   = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromArgb(120, 255, 255, 255), System.Windows.Media.Color.FromArgb(0, 255, 255, 255), new System.Windows.Point(0,0), new System.Windows.Point(0,1));
            res["Brush.TextPrimary"]      = Brush( 15,  23,  42);
            res["Brush.TextSecondary"]    = Brush( 71,  85, 105);
            // Unlike in dark mode, disabled text here is opaque instead of alpha-blended.
            res["Brush.TextDisabled"]     = Brush(148, 163, 184);
            res["Brush.Down"]             = Brush( 26, 117, 255);
            res["Brush.Up"]               = Brush( 99, 102, 241);
            res["Brush.Cpu"]              = Brush( 26, 117, 255);
            res["Brush.Ram"]              = Brush(124,  58, 237);
            res["Brush.Accent"]           = Brush( 26, 117, 255);
            res["Brush.Online"]           = Brush( 26, 117, 255);
            res["Brush.Offline"]          = Brush(225,  29,  72);
            res["Brush.Track"]            = BrushA(45, 148, 163, 184);
            res["Brush.Divider"]          = BrushA(45, 148, 163, 184);
            res["Brush.IconBg"]           = BrushA(35, 26, 117, 255);
            res["Brush.IconBorder"]       = BrushA(60, 26, 117, 255);
            // The total and download gradients are identical in both palettes; only the upload
            // gradient differs.
            res["Brush.TotalGradient"]    = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromRgb(77, 166, 255), System.Windows.Media.Color.FromRgb(26, 117, 255), new System.Windows.Point(0,0), new System.Windows.Point(1,0));
            res["Brush.DownGradient"]     = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromRgb(77, 166, 255), System.Windows.Media.Color.FromRgb(26, 117, 255), new System.Windows.Point(0,1), new System.Windows.Point(1,0));
            res["Brush.UpGradient"]       = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromRgb( 99, 102, 241), System.Windows.Media.Color.FromRgb(129, 140, 248), new System.Windows.Point(0,1), new System.Windows.Point(1,0));
        }
    }

    /// <summary>
    /// Creates a new fully opaque brush on every call, so tokens never share a brush instance.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Brush(byte r, byte g, byte b)
        => new(System.Windows.Media.Color.FromRgb(r, g, b));

    /// <summary>
    /// Arguments are alpha, red, green, blue; alpha 0 is invisible and 255 gives the same result as
    /// Brush.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush BrushA(byte a, byte r, byte g, byte b)
        => new(System.Windows.Media.Color.FromArgb(a, r, g, b));
}
