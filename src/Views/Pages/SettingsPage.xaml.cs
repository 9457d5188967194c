/*
 * Shows an AppSettingsModel in the page's theme, unit, interval, opacity, checkbox and widget-mode
 * controls, and builds a new model from those controls when the user saves. Initialize supplies
 * the host, repository and log; every host or repository call is null-guarded, so before
 * Initialize those actions do nothing. LoadSettings fills the controls with a loading flag set,
 * and the unit handler checks that flag so it does not push its own programmatic selection back to
 * the host. The theme and opacity handlers have no such check, so they apply live even while
 * loading. Saving copies the fields no control edits from _currentSettings, hands the result to
 * the host and persists the theme. Reset reloads defaults through the same LoadSettings path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SpeedMonitor.Helpers;
using SpeedMonitor.Models;
using SpeedMonitor.Services.Interfaces;

namespace SpeedMonitor.Views.Pages;

public partial class SettingsPage : UserControl, IPageLifecycle
{
    /// <summary>
    /// Supplied by Initialize and null until then, so each use below is null-conditional or
    /// guarded.
    /// </summary>
    private IMainWindowHost? _host;
    /// <summary>
    /// Used only by the prune button; when it is null the prune click does nothing and shows no
    /// alert.
    /// </summary>
    private IHistoryRepository? _historyRepo;
    private ILogService? _log;
    /// <summary>
    /// True only while LoadSettings runs. ComboUnit_SelectionChanged reads it to skip notifying the
    /// host about selections made by code.
    /// </summary>
    private bool _isLoadingSettings;

    /// <summary>
    /// Last loaded settings. The theme and unit handlers mutate this same instance, and Save copies
    /// positions, the setup flag, the widget index, the adapter id and the log level from it
    /// because no control edits them.
    /// </summary>
    private AppSettingsModel _currentSettings = new();
    /// <summary>
    /// Rebuilt on every load as a synthetic "AUTO" entry followed by the supplied adapters.
    /// </summary>
    private readonly List<NetworkAdapterModel> _cachedAdapters = new();

    public SettingsPage()
    {
        InitializeComponent();
    }

    public void Initialize(IMainWindowHost host, IHistoryRepository historyRepo, ILogService log)
    {
        _host = host;
        _historyRepo = historyRepo;
        _log = log;
    }

    public void OnNavigatedTo() { }
    public void OnNavigatedFrom() { }

    /// <summary>
    /// Comes straight from the loaded settings; no control on this page changes it.
    /// </summary>
    public bool MinimizeToCircle => _currentSettings.MinimizeToCircle;

    public void LoadSettings(AppSettingsModel settings, List<NetworkAdapterModel> adapters)
    {
        // Set before any control is touched; the finally block clears it even if a step throws.
        _isLoadingSettings = true;
        try
        {
            // Keeps the caller's reference rather than a copy, so later handler edits change the
            // caller's object too.
            _currentSettings = settings;
            _cachedAdapters.Clear();

            // 1. Theme
            string theme = !string.IsNullOrEmpty(settings.Theme) ? settings.Theme : ThemeManager.GetSavedTheme();
            // Applies the theme directly. Selecting the matching item below also raises
            // ComboTheme_SelectionChanged, which applies it again.
            if (Application.Current?.MainWindow != null)
            {
                ThemeManager.ApplyTheme(theme, Application.Current.MainWindow.Resources);
            }
            if (ComboTheme != null)
            {
                // Tags are matched case-insensitively. If nothing matches, the previous selection
                // stays, since this combo has no fallback.
                foreach (ComboBoxItem item in ComboTheme.Items)
                {
                    if (item.Tag is string tagTheme && tagTheme.Equals(theme, StringComparison.OrdinalIgnoreCase))
                    {
                        ComboTheme.SelectedItem = item;
                        break;
                    }
                }
            }

            // 2. Network Adapters
            var autoAdapter = new NetworkAdapterModel
            {
                Id = "AUTO",
                Name = "Auto-Detect Active Adapter",
                Description = "Dynamically monitors the active connection"
            };
            // AUTO is always first; for example, two supplied adapters give a three-entry list.
            _cachedAdapters.Add(autoAdapter);
            _cachedAdapters.AddRange(adapters);

            // 3. Speed Unit Preference
            if (ComboUnit != null)
            {
                foreach (ComboBoxItem item in ComboUnit.Items)
                {
                    // Tags are parsed as SpeedUnit names, and items whose tag does not parse are
                    // skipped.
                    if (item.Tag is string tagStr && Enum.TryParse<SpeedUnit>(tagStr, out var unit) && unit == settings.SpeedDisplayUnit)
                    {
                        ComboUnit.SelectedItem = item;
                        break;
                    }
                }
                // Falls back to the first item when no tag matches the saved unit.
                if (ComboUnit.SelectedItem == null && ComboUnit.Items.Count > 0)
                {
                    ComboUnit.SelectedIndex = 0;
                }
                // Called explicitly because the selection may not have changed, and then
                // SelectionChanged would not refresh the explanation text.
                UpdateSpeedUnitExplanation();
            }

            // 4. Interval
            if (ComboInterval != null)
            {
                foreach (ComboBoxItem item in ComboInterval.Items)
                {
                    // Interval tags are millisecond integers compared exactly with
                    // RefreshIntervalMs.
                    if (item.Tag is string tagStrInterval && int.TryParse(tagStrInterval, out var ms) && ms == settings.RefreshIntervalMs)
                    {
                        ComboInterval.SelectedItem = item;
                        break;
                    }
                }
                if (ComboInterval.SelectedItem == null && ComboInterval.Items.Count > 0)
                {
                    // The fallback here is the second item (index 1), not the first.
                    ComboInterval.SelectedIndex = 1;
                }
            }

            // 5. Opacity slider
            if (SliderOpacity != null)
            {
                // Setting Value raises SliderOpacity_ValueChanged, which also sends the opacity to
                // the host, so loading changes the window's opacity.
                SliderOpacity.Value = settings.WindowOpacity;
            }
            if (TxtOpacityPercent != null)
            {
                // The cast truncates; for example, 0.857 becomes (int)85.7 = 85, shown as "85%".
                TxtOpacityPercent.Text = $"{(int)(settings.WindowOpacity * 100)}%";
            }

            // 6. Check boxes
            if (ChkStartWithWindows != null) ChkStartWithWindows.IsChecked = settings.StartWithWindows;
            if (ChkAlwaysOnTop != null) ChkAlwaysOnTop.IsChecked = settings.AlwaysOnTop;
            if (ChkLockPosition != null) ChkLockPosition.IsChecked = settings.LockPosition;
            if (ChkWidgetShowCpu != null) ChkWidgetShowCpu.IsChecked = settings.WidgetShowCpu;
            if (ChkWidgetShowRam != null) ChkWidgetShowRam.IsChecked = settings.WidgetShowRam;
            if (ChkWidgetShowToday != null) ChkWidgetShowToday.IsChecked = settings.WidgetShowTodayUsage;
            if (ChkWidgetShowLatency != null) ChkWidgetShowLatency.IsChecked = settings.WidgetShowLatency;

            // 7. Widget Display Type
            if (ComboWidgetMode != null)
            {
                // The enum name is compared case-insensitively with each item's Tag.
                string targetMode = settings.WidgetDisplayMode.ToString();
                foreach (ComboBoxItem item in ComboWidgetMode.Items)
                {
                    if (item.Tag is string tagStrMode && tagStrMode.Equals(targetMode, StringComparison.OrdinalIgnoreCase))
                    {
                        ComboWidgetMode.SelectedItem = item;
                        break;
                    }
                }
                if (ComboWidgetMode.SelectedItem == null && ComboWidgetMode.Items.Count > 0)
                {
                    ComboWidgetMode.SelectedIndex = 0;
                }
            }
        }
        finally
        {
            _isLoadingSettings = false;
        }
    }

    private void ComboTheme_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Has no loading-flag check, so it also runs during LoadSettings. It updates
        // _currentSettings.Theme but neither notifies the host nor persists; the theme is
        // persisted on Save.
        if (ComboTheme?.SelectedItem is ComboBoxItem selectedItem && selectedItem.Tag is string theme)
        {
            if (Application.Current?.MainWindow != null)
            {
                ThemeManager.ApplyTheme(theme, Application.Current.MainWindow.Resources);
            }
            _currentSettings.Theme = theme;
        }
    }

    private void ComboUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateSpeedUnitExplanation();

        // The explanation is refreshed first so it tracks the selection even while loading; only
        // the host notification is suppressed.
        if (_isLoadingSettings) return;
        if (ComboUnit?.SelectedItem is ComboBoxItem selectedItem && selectedItem.Tag is string unitStr)
        {
            if (Enum.TryParse<SpeedUnit>(unitStr, out var unit))
            {
                _currentSettings.SpeedDisplayUnit = unit;
                // The host receives the same _currentSettings instance this page keeps mutating.
                _host?.NotifySettingsChanged(_currentSettings);
            }
        }
    }

    private void UpdateSpeedUnitExplanation()
    {
        // Returns without change if any of these named elements is not yet assigned.
        if (ComboUnit == null || CardSpeedUnitExplanation == null || TxtSpeedUnitTitle == null || TxtSpeedUnitDetails == null)
        {
            return;
        }

        if (ComboUnit.SelectedItem is ComboBoxItem selectedItem && selectedItem.Tag is string unitTag)
        {
            // Tags that match no case share the "AutoBytes" text through default.
            // CardSpeedUnitExplanation is only checked, never altered.
            switch (unitTag)
            {
                case "AutoBits":
                    TxtSpeedUnitTitle.Text = "Unit: Mbps & Kbps (Auto Bits)";
                    TxtSpeedUnitDetails.Text = "• 8 bits = 1 Byte (100 Mbps = 12.5 MB/s).\n• Best for matching your Internet Service Provider (ISP) speed plan & Ookla tests.";
                    break;
                case "Mbps":
                    TxtSpeedUnitTitle.Text = "Unit: Fixed Mbps (Megabits per second)";
                    TxtSpeedUnitDetails.Text = "• Fixed in Mbps at all times without switching down to Kbps.\n• Standard telecommunication bandwidth measurement.";
                    break;
                case "Megabytes":
                    TxtSpeedUnitTitle.Text = "Unit: Fixed MB/s (MegaBytes per second)";
                    TxtSpeedUnitDetails.Text = "• Fixed in MB/s at all times without switching down to KB/s.\n• Clean, stable numbers for high-speed fiber downloads.";
                    break;
                case "Kilobytes":
                    TxtSpeedUnitTitle.Text = "Unit: Fixed KB/s (KiloBytes per second)";
                    TxtSpeedUnitDetails.Text = "• Fixed in KB/s at all times.\n• Ideal for precision monitoring of low-bandwidth background connections.";
                    break;
                case "AutoBytes":
                default:
                    TxtSpeedUnitTitle.Text = "Unit: MB/s & KB/s (Auto Bytes)";
                    TxtSpeedUnitDetails.Text = "• 1 Byte = 8 bits (1 MB/s = 8 Mbps).\n• Standard for file downloads, Steam, browsers & disk storage transfers.";
                    break;
            }
        }
    }

    private void SliderOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (TxtOpacityPercent != null)
        {
            // Every value change, including one set by code, is forwarded to the host.
            TxtOpacityPercent.Text = $"{(int)(e.NewValue * 100)}%";
            _host?.SetWindowOpacity(e.NewValue);
        }
    }

    private async void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
    {
        // Used when no theme item is selected or its Tag is not a string.
        string selectedTheme = "System";
        if (ComboTheme.SelectedItem is ComboBoxItem selectedThemeItem && selectedThemeItem.Tag is string t)
        {
            selectedTheme = t;
        }

        // Builds a fresh model instead of mutating _currentSettings. Any property not set here or
        // in the blocks below keeps the AppSettingsModel default. An indeterminate checkbox falls
        // back to true for always-on-top and startup, and false for lock position.
        var saveSettings = new AppSettingsModel
        {
            AlwaysOnTop = ChkAlwaysOnTop.IsChecked ?? true,
            LockPosition = ChkLockPosition.IsChecked ?? false,
            StartWithWindows = ChkStartWithWindows.IsChecked ?? true,
            MinimizeToCircle = _currentSettings.MinimizeToCircle,
            Theme = selectedTheme,
            WindowOpacity = SliderOpacity.Value,
            WindowPositionX = _currentSettings.WindowPositionX,
            WindowPositionY = _currentSettings.WindowPositionY,
            CirclePositionX = _currentSettings.CirclePositionX,
            CirclePositionY = _currentSettings.CirclePositionY,
            HasCompletedInitialSetup = _currentSettings.HasCompletedInitialSetup,
            SelectedWidgetIndex = _currentSettings.SelectedWidgetIndex,
            SelectedAdapterId = _currentSettings.SelectedAdapterId ?? "AUTO",
            LogLevel = _currentSettings.LogLevel ?? "Info"
        };

        // If the tag does not parse, SpeedDisplayUnit keeps the model default.
        if (ComboUnit.SelectedItem is ComboBoxItem selectedUnitItem && selectedUnitItem.Tag is string unitTag)
        {
            if (Enum.TryParse<SpeedUnit>(unitTag, out var unit))
            {
                saveSettings.SpeedDisplayUnit = unit;
            }
        }

        if (ComboInterval.SelectedItem is ComboBoxItem selectedItem && selectedItem.Tag is string intervalStr)
        {
            if (int.TryParse(intervalStr, out var ms))
            {
                saveSettings.RefreshIntervalMs = ms;
            }
        }

        // A missing or indeterminate checkbox counts as shown.
        saveSettings.WidgetShowCpu = ChkWidgetShowCpu?.IsChecked ?? true;
        saveSettings.WidgetShowRam = ChkWidgetShowRam?.IsChecked ?? true;
        saveSettings.WidgetShowTodayUsage = ChkWidgetShowToday?.IsChecked ?? true;
        saveSettings.WidgetShowLatency = ChkWidgetShowLatency?.IsChecked ?? true;

        if (ComboWidgetMode?.SelectedItem is ComboBoxItem widgetItem && widgetItem.Tag is string widgetTag)
        {
            if (Enum.TryParse<WidgetMode>(widgetTag, out var mode))
            {
                saveSettings.WidgetDisplayMode = mode;
            }
        }

        // _currentSettings is not replaced here, so it still holds the previously loaded instance
        // after saving.
        _host?.NotifySettingsChanged(saveSettings);
        ThemeManager.SaveTheme(selectedTheme);

        if (_host != null)
        {
            await _host.ShowAlertModalAsync("Preferences Saved", "Settings saved and applied successfully!", "success");
        }
    }

    private async void BtnOpenLogsFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // CreateDirectory does nothing if the folder exists and creates it otherwise, so the
            // shell open below has a target on first run.
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string logFolder = System.IO.Path.Combine(appDataPath, "TalvorixSpeedMonitor", "Logs");
            System.IO.Directory.CreateDirectory(logFolder);
            // UseShellExecute lets the shell open the folder path with its default handler instead
            // of starting it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = logFolder,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Any failure is shown as an error alert; without a host it is swallowed silently.
            if (_host != null)
            {
                await _host.ShowAlertModalAsync("Logs Folder", "Unable to open logs folder: " + ex.Message, "error");
            }
        }
    }

    private async void BtnPruneDatabase_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_historyRepo != null)
            {
                // The cutoff is 30 days before the current UTC time, for example 30 days before
                // today's UTC now.
                await _historyRepo.PruneOldRecordsAsync(DateTime.UtcNow.AddDays(-30));
                if (_host != null)
                {
                    await _host.ShowAlertModalAsync("Database Maintenance", "Database vacuumed and records older than 30 days pruned successfully.", "success");
                }
            }
        }
        catch (Exception ex)
        {
            if (_host != null)
            {
                await _host.ShowAlertModalAsync("Database Maintenance", "Database maintenance failed: " + ex.Message, "error");
            }
        }
    }

    private void BtnResetDefaults_Click(object sender, RoutedEventArgs e)
    {
        var defaultSettings = new AppSettingsModel();
        // AUTO is removed so LoadSettings, which adds its own, does not list it twice.
        var realAdapters = _cachedAdapters.Where(a => a.Id != "AUTO").ToList();
        // Replaces _currentSettings with the defaults object and refreshes the controls. Theme and
        // opacity apply at once through the paths above, but nothing is saved until Save is
        // pressed.
        LoadSettings(defaultSettings, realAdapters);
    }

    private void ComboWidgetMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    // React instantly when switching tabs
    private void SettingsTab_Checked(object sender, RoutedEventArgs e)
    {
        // Returns if the panels are not yet assigned.
        if (PnlGeneralSettings == null || PnlWidgetSettings == null) return;

        // One handler serves both tab buttons, so it reads which button is checked instead of
        // using sender.
        if (TabBtnGeneral?.IsChecked == true)
        {
            PnlGeneralSettings.Visibility = Visibility.Visible;
            PnlWidgetSettings.Visibility = Visibility.Collapsed;
        }
        else if (TabBtnWidget?.IsChecked == true)
        {
            PnlGeneralSettings.Visibility = Visibility.Collapsed;
            PnlWidgetSettings.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Switches the active settings sub-tab to the widget settings.
    /// </summary>
    public void SelectWidgetTab()
    {
        if (TabBtnWidget != null)
        {
            // Only sets the button's state; this method does not touch panel visibility itself.
            TabBtnWidget.IsChecked = true;
        }
    }

    /// <summary>
    /// Switches the active settings sub-tab to the general settings.
    /// </summary>
    public void SelectGeneralTab()
    {
        if (TabBtnGeneral != null)
        {
            TabBtnGeneral.IsChecked = true;
        }
    }

    // View Widget Library
    private void BtnGoToWidgetLibrary_Click(object sender, RoutedEventArgs e)
    {
        _host?.NavigateToWidgetLibrary();
    }

    private void BtnCenterWidget_Click(object sender, RoutedEventArgs e)
    {
        // The widget index comes from the host's current settings, not from this page's copy.
        if (_host?.CurrentSettings != null)
        {
            _host.RequestSelectWidget(_host.CurrentSettings.SelectedWidgetIndex);
        }
    }

    // Dock to Taskbar
    private void BtnDockToTaskbar_Click(object sender, RoutedEventArgs e)
    {
        _host?.RequestDockWidgetToTaskbar();
    }

    /// <summary>
    /// Synchronizes the theme selection with external theme changes.
    /// </summary>
    public void SyncThemeSelection(string theme)
    {
        // Returns without change before the combo exists. If no tag matches, the current selection
        // is kept.
        if (ComboTheme == null) return;

        foreach (ComboBoxItem item in ComboTheme.Items)
        {
            if (item.Tag is string themeTag && themeTag.Equals(theme, StringComparison.OrdinalIgnoreCase))
            {
                // Skips reassigning the already-selected item, so no redundant SelectionChanged
                // fires. A real change runs ComboTheme_SelectionChanged, which applies the theme
                // and updates _currentSettings.Theme.
                if (ComboTheme.SelectedItem != item)
                {
                    ComboTheme.SelectedItem = item;
                }
                break;
            }
        }
    }
}
