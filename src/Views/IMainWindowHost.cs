using System.Collections.Generic;
using System.Threading.Tasks;
using SpeedMonitor.Models;

namespace SpeedMonitor.Views;

/// <summary>
/// Services the main window exposes to its pages, so pages can navigate, show dialogs and report
/// changes without holding the window type.
/// </summary>
public interface IMainWindowHost
{
    /// <summary>
    /// Shows an alert modal dialog. With isHtml the message carries simple markup rather than plain
    /// text.
    /// </summary>
    Task ShowAlertModalAsync(string title, string message, string iconType = "info", string? details = null, bool showElevate = false, bool isHtml = false);

    /// <summary>
    /// Shows a confirm modal dialog and returns the user's choice.
    /// </summary>
    Task<bool> ShowConfirmModalAsync(string title, string message, string okText = "Confirm", string cancelText = "Cancel", string iconType = "warning", string? details = null, bool showElevate = false);

    void NavigateToPerformance();
    void NavigateToAppDataUsage();
    void NavigateToDashboard();
    /// <summary>
    /// When autoStart is true the speed test page is expected to begin a test on arrival.
    /// </summary>
    void NavigateToSpeedTest(bool autoStart = false);
    void NavigateToSupport();
    void NavigateToContactUs();
    void SwitchToCompactCircle();
    void RequestResetSession();
    void RequestRefreshAdapters();
    /// <summary>
    /// Pages report changed settings here; CurrentSettings reads back the snapshot the window has
    /// applied.
    /// </summary>
    void NotifySettingsChanged(AppSettingsModel settings);
    /// <summary>
    /// Only the new count of blocked URLs is passed, not the list itself.
    /// </summary>
    void NotifyBlockedUrlsChanged(int count);
    /// <summary>
    /// Opacity is a WPF value, from 0 (transparent) to 1 (opaque).
    /// </summary>
    void SetWindowOpacity(double opacity);
    void RestartAsAdmin();

    /// <summary>
    /// Gets the currently applied settings snapshot for the main window.
    /// </summary>
    AppSettingsModel CurrentSettings { get; }

    /// <summary>
    /// Gets the last loaded adapter list for the main window.
    /// </summary>
    List<NetworkAdapterModel> CurrentAdapters { get; }

    /// <summary>
    /// Navigates to the Widget Library page.
    /// </summary>
    void NavigateToWidgetLibrary();

    /// <summary>
    /// Navigates to the Settings page. If selectWidgetTab is true, jumps directly to the Widget tab.
    /// </summary>
    void NavigateToSettings(bool selectWidgetTab = false);

    /// <summary>
    /// Requests that the widget with the given index is selected.
    /// </summary>
    void RequestSelectWidget(int widgetIndex);

    /// <summary>
    /// Toggles showing or hiding the main desktop widget window.
    /// </summary>
    void ToggleDesktopWidget(bool show);

    /// <summary>
    /// Returns whether the desktop widget window is currently visible.
    /// </summary>
    bool IsDesktopWidgetVisible();

    /// <summary>
    /// Docks the widget to the taskbar.
    /// </summary>
    void RequestDockWidgetToTaskbar();

    /// <summary>
    /// Opens the startup wizard manually.
    /// </summary>
    void OpenStartupWizard();
}
