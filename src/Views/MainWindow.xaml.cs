using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using SpeedMonitor.Helpers;
using SpeedMonitor.Models;
using SpeedMonitor.Services.Interfaces;
using SpeedMonitor.Services.UltimateAdmin;
using SpeedMonitor.Services.UltimateAdmin.Models;
using SpeedMonitor.Views.Pages;

namespace SpeedMonitor.Views;

/// <summary>
/// The dashboard window: a navigation bar and one content area holding the ten pages, an in-window
/// alert/confirm overlay and a notification banner. Page requests go out as events; the
/// controller answers them. The controller keeps this one instance, so closing only hides it.
/// </summary>
public partial class MainWindow : Window, IMainWindowHost, IDisposable
{
    private readonly ILogService _log;
    private readonly SystemPerformanceEngine _perfEngine;

    private readonly DashboardPage _dashboardPage = new();
    private readonly NetworkPage _networkPage = new();
    private readonly PerformancePage _performancePage = new();
    private readonly SpeedTestPage _speedTestPage = new();
    private readonly AppDataUsagePage _appDataUsagePage = new();
    private readonly UrlBlockerPage _urlBlockerPage = new();
    private readonly WidgetLibraryPage _widgetLibraryPage = new();
    private readonly SettingsPage _settingsPage = new();
    private readonly SupportPage _supportPage = new();
    private readonly ContactUsPage _contactUsPage = new();

    private readonly List<(RadioButton Button, UserControl Page)> _navigation;
    private UserControl? _currentPage;
    private TaskCompletionSource<bool>? _modalResult;
    private NotificationDto? _shownNotification;
    private string? _shownBannerPath;
    private bool _disposed;

    public event Action? RequestResetSession;
    public event Action? RequestRefreshAdapters;
    public event Action? RequestMinimizeToCompactCircle;
    public event Action<AppSettingsModel>? RequestSaveSettings;
    /// <summary>A live opacity preview for the desktop widget, not this window.</summary>
    public event Action<double>? PreviewOpacityChanged;
    public event Action<int>? RequestChangeWidgetVariant;
    public event Action<bool>? RequestToggleDesktopWidget;
    public event Action? RequestDockWidgetToTaskbar;
    public event Action? RequestOpenStartupWizard;

    public Func<bool>? RequestIsDesktopWidgetVisible { get; set; }

    public AppSettingsModel CurrentSettings { get; private set; } = new();
    public List<NetworkAdapterModel> CurrentAdapters { get; private set; } = new();

    public MainWindow(IAppUsageService appUsageService, IHistoryRepository historyRepo, ILogService log, SystemPerformanceEngine perfEngine)
    {
        InitializeComponent();
        _log = log;
        _perfEngine = perfEngine;

        // The widget is created first and would otherwise stay Application.MainWindow; the settings
        // page themes this window's resources through that property.
        Application.Current.MainWindow = this;

        _navigation = new()
        {
            (NavDashboard, _dashboardPage),
            (NavNetwork, _networkPage),
            (NavPerformance, _performancePage),
            (NavSpeedTest, _speedTestPage),
            (NavAppDataUsage, _appDataUsagePage),
            (NavUrlBlocker, _urlBlockerPage),
            (NavWidgetLibrary, _widgetLibraryPage),
            (NavSettings, _settingsPage),
            (NavSupport, _supportPage),
            (NavContactUs, _contactUsPage)
        };
        foreach (var (button, page) in _navigation)
        {
            page.Visibility = Visibility.Collapsed;
            PageHost.Children.Add(page);
            button.Click += (s, e) => Navigate(page);
        }

        // The dashboard comes first because UrlBlockerPage reports its blocked count from
        // Initialize, and that count goes to the dashboard.
        _dashboardPage.Initialize(this, appUsageService);
        _networkPage.Initialize(this);
        _performancePage.Initialize(this, perfEngine);
        _speedTestPage.Initialize(this, historyRepo, log);
        _appDataUsagePage.Initialize(this, appUsageService, historyRepo, log);
        _urlBlockerPage.Initialize(this);
        _widgetLibraryPage.Initialize(this);
        _settingsPage.Initialize(this, historyRepo, log);
        _contactUsPage.Initialize(this);

        _perfEngine.MetricsUpdated += OnSystemMetricsUpdated;
        ThemeManager.ThemeChanged += OnThemeChanged;
        StateChanged += MainWindow_StateChanged;
        Closing += MainWindow_Closing;

        Navigate(_dashboardPage);
    }

    // ─── Navigation ───────────────────────────────────────────────────────────

    /// <summary>
    /// Shows one page and collapses the rest. The page left gets OnNavigatedFrom before the new one
    /// is made visible, and the new one gets OnNavigatedTo once it is.
    /// </summary>
    private void Navigate(UserControl page)
    {
        foreach (var (button, p) in _navigation)
        {
            button.IsChecked = ReferenceEquals(p, page);
        }
        if (ReferenceEquals(_currentPage, page)) return;

        if (_currentPage != null)
        {
            ((IPageLifecycle)_currentPage).OnNavigatedFrom();
            _currentPage.Visibility = Visibility.Collapsed;
        }
        _currentPage = page;
        page.Visibility = Visibility.Visible;
        ((IPageLifecycle)page).OnNavigatedTo();
    }

    public void NavigateToDashboard() => Navigate(_dashboardPage);
    public void NavigateToPerformance() => Navigate(_performancePage);
    public void NavigateToAppDataUsage() => Navigate(_appDataUsagePage);
    public void NavigateToWidgetLibrary() => Navigate(_widgetLibraryPage);
    public void NavigateToSupport() => Navigate(_supportPage);
    public void NavigateToContactUs() => Navigate(_contactUsPage);

    public void NavigateToSpeedTest(bool autoStart = false)
    {
        Navigate(_speedTestPage);
        if (autoStart) _speedTestPage.StartSpeedTest();
    }

    public void NavigateToSettings(bool selectWidgetTab = false)
    {
        Navigate(_settingsPage);
        if (selectWidgetTab) _settingsPage.SelectWidgetTab();
        else _settingsPage.SelectGeneralTab();
    }

    // ─── Controller calls ─────────────────────────────────────────────────────

    public void LoadSettings(AppSettingsModel settings, List<NetworkAdapterModel> adapters)
    {
        CurrentSettings = settings;
        SetAdapters(adapters);
        _settingsPage.LoadSettings(settings, adapters);
    }

    public void SetAdapters(List<NetworkAdapterModel> adapters)
    {
        CurrentAdapters = adapters;
        _networkPage.SetAdapters(adapters);
    }

    public void UpdateMetrics(SpeedMetricsModel metrics)
    {
        _dashboardPage.UpdateMetrics(metrics);
        _networkPage.UpdateMetrics(metrics);
        _appDataUsagePage.IngestTrafficSample(metrics.DownloadBytesDelta, metrics.UploadBytesDelta);
    }

    /// <summary>
    /// The engine may raise this off the UI thread, so the page updates go through the dispatcher.
    /// UpdateSystemMetrics also writes the process count. A hidden window is skipped, as speed
    /// updates are.
    /// </summary>
    private void OnSystemMetricsUpdated(SystemMetricsModel metrics)
    {
        Dispatcher.InvokeAsync(() =>
        {
            if (!IsVisible) return;
            _dashboardPage.UpdateSystemMetrics(metrics);
            _performancePage.UpdateBadges(metrics.FormattedCpu, metrics.FormattedMemoryPercent);
        });
    }

    private void OnThemeChanged(bool isDark)
    {
        _settingsPage.SyncThemeSelection(ThemeManager.CurrentThemeSetting);
    }

    /// <summary>
    /// Shows a notice above the page. The controller shows the same notice again on restore without
    /// a banner path, so the last banner of that notice is kept.
    /// </summary>
    public void DisplayNotification(NotificationDto notification, string? localBannerPath = null)
    {
        if (localBannerPath != null || _shownNotification?.Id != notification.Id)
        {
            _shownBannerPath = localBannerPath;
        }
        _shownNotification = notification;

        NotificationTitle.Text = notification.Title ?? string.Empty;
        NotificationTitle.Visibility = string.IsNullOrWhiteSpace(notification.Title) ? Visibility.Collapsed : Visibility.Visible;
        NotificationMessage.Text = notification.Message ?? string.Empty;
        NotificationActionButton.Visibility = string.IsNullOrWhiteSpace(notification.ActionUrl) ? Visibility.Collapsed : Visibility.Visible;

        NotificationImage.Source = null;
        if (!string.IsNullOrWhiteSpace(_shownBannerPath) && File.Exists(_shownBannerPath))
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the file now, so the cached banner is not kept locked.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(Path.GetFullPath(_shownBannerPath));
                image.EndInit();
                NotificationImage.Source = image;
            }
            catch (Exception ex)
            {
                _log.Warn("Notification banner could not be loaded: " + ex.Message, "MainWindow");
            }
        }
        NotificationImage.Visibility = NotificationImage.Source == null ? Visibility.Collapsed : Visibility.Visible;
        NotificationBanner.Visibility = Visibility.Visible;
    }

    private void NotificationAction_Click(object sender, RoutedEventArgs e)
    {
        var notification = _shownNotification;
        if (notification == null || string.IsNullOrWhiteSpace(notification.ActionUrl)) return;

        var service = App.Services.GetService<INotificationService>();
        _ = service?.InteractAsync(notification.Id, "clicked");
        service?.ExecuteAction(notification.ActionUrl);
    }

    private void NotificationClose_Click(object sender, RoutedEventArgs e)
    {
        NotificationBanner.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Shows a dialog owned by this window with the window's content blurred behind it.
    /// </summary>
    public bool? ShowModalWithBlur(Window dialog)
    {
        RootContent.Effect = new BlurEffect { Radius = 8 };
        try
        {
            dialog.Owner = this;
            return dialog.ShowDialog();
        }
        finally
        {
            RootContent.Effect = null;
        }
    }

    // ─── Alert and confirm overlay ────────────────────────────────────────────

    public Task ShowAlertModalAsync(string title, string message, string iconType = "info", string? details = null, bool showElevate = false, bool isHtml = false)
    {
        return ShowModal(title, isHtml ? StripMarkup(message) : message, iconType, details, showElevate, "OK", null);
    }

    public Task<bool> ShowConfirmModalAsync(string title, string message, string okText = "Confirm", string cancelText = "Cancel", string iconType = "warning", string? details = null, bool showElevate = false)
    {
        return ShowModal(title, message, iconType, details, showElevate, okText, cancelText);
    }

    /// <summary>
    /// One overlay serves both kinds; with no cancel text it is an alert. A new request answers a
    /// still-open one with false, so no caller waits forever.
    /// </summary>
    private Task<bool> ShowModal(string title, string message, string iconType, string? details, bool showElevate, string okText, string? cancelText)
    {
        _modalResult?.TrySetResult(false);
        _modalResult = new TaskCompletionSource<bool>();

        var (glyph, foregroundKey, backgroundKey) = iconType switch
        {
            "success" => ("✓", "ThemeSuccessFg", "ThemeSuccessBg"),
            "error" => ("✕", "ThemeDangerFg", "ThemeDangerBg"),
            "warning" => ("⚠", "ThemeWarningFg", "ThemeWarningBg"),
            "shield" => ("🛡", "ThemeWarningFg", "ThemeWarningBg"),
            "bolt" => ("⚡", "ThemeAccent", "ThemeAccentBg"),
            "refresh" => ("⟳", "ThemeAccent", "ThemeAccentBg"),
            "clipboard" => ("📋", "ThemeAccent", "ThemeAccentBg"),
            "trash" => ("🗑", "ThemeDangerFg", "ThemeDangerBg"),
            "question" => ("?", "ThemeAccent", "ThemeAccentBg"),
            _ => ("ℹ", "ThemeAccent", "ThemeAccentBg")
        };
        ModalIcon.Text = glyph;
        ModalIcon.SetResourceReference(TextBlock.ForegroundProperty, foregroundKey);
        ModalIconBadge.SetResourceReference(Border.BackgroundProperty, backgroundKey);

        ModalTitle.Text = title;
        ModalMessage.Text = message;
        ModalDetails.Text = details ?? string.Empty;
        ModalDetails.Visibility = string.IsNullOrWhiteSpace(details) ? Visibility.Collapsed : Visibility.Visible;
        ModalElevateButton.Visibility = showElevate ? Visibility.Visible : Visibility.Collapsed;
        ModalOkButton.Content = okText;
        ModalCancelButton.Content = cancelText;
        ModalCancelButton.Visibility = cancelText == null ? Visibility.Collapsed : Visibility.Visible;
        ModalOverlay.Visibility = Visibility.Visible;

        return _modalResult.Task;
    }

    private static string StripMarkup(string message)
    {
        string text = Regex.Replace(message, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
        return WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", string.Empty));
    }

    private void CloseModal(bool result)
    {
        ModalOverlay.Visibility = Visibility.Collapsed;
        var pending = _modalResult;
        _modalResult = null;
        pending?.TrySetResult(result);
    }

    private void ModalOk_Click(object sender, RoutedEventArgs e) => CloseModal(true);

    private void ModalCancel_Click(object sender, RoutedEventArgs e) => CloseModal(false);

    private void ModalElevate_Click(object sender, RoutedEventArgs e)
    {
        CloseModal(false);
        RestartAsAdmin();
    }

    /// <summary>
    /// A copy that finds the single-instance mutex still held only signals this one and exits. So an
    /// elevated shell first waits for this process to end and then starts the program, which
    /// inherits its elevation. Declining the UAC prompt throws, and this copy keeps running.
    /// </summary>
    public void RestartAsAdmin()
    {
        string? exePath = Environment.ProcessPath;
        if (exePath == null) return;
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -WindowStyle Hidden -Command \"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; Start-Process -FilePath '{exePath.Replace("'", "''")}'\"",
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
        }
        catch (Exception ex)
        {
            _log.Warn("Restart as administrator was not started: " + ex.Message, "MainWindow");
            return;
        }
        _log.Info("Restarting as administrator; this copy exits.", "MainWindow");
        Application.Current.Shutdown();
    }

    // ─── Host requests mapped to the controller's events ──────────────────────

    public void NotifySettingsChanged(AppSettingsModel settings) => RequestSaveSettings?.Invoke(settings);

    public void SetWindowOpacity(double opacity) => PreviewOpacityChanged?.Invoke(opacity);

    public void NotifyBlockedUrlsChanged(int count) => _dashboardPage.SetBlockedCount(count);

    public void SwitchToCompactCircle() => RequestMinimizeToCompactCircle?.Invoke();

    public void ToggleDesktopWidget(bool show) => RequestToggleDesktopWidget?.Invoke(show);

    public bool IsDesktopWidgetVisible() => RequestIsDesktopWidgetVisible?.Invoke() ?? false;

    public void OpenStartupWizard() => RequestOpenStartupWizard?.Invoke();

    /// <summary>
    /// Style 10 is the taskbar meter, which the widget library labels "Dock to Taskbar", so
    /// choosing it also docks the widget.
    /// </summary>
    public void RequestSelectWidget(int widgetIndex)
    {
        RequestChangeWidgetVariant?.Invoke(widgetIndex);
        if (widgetIndex == 10) RequestDockWidgetToTaskbar?.Invoke();
    }

    // These share their names with events above, so they are implemented explicitly.
    void IMainWindowHost.RequestResetSession() => RequestResetSession?.Invoke();

    void IMainWindowHost.RequestRefreshAdapters() => RequestRefreshAdapters?.Invoke();

    void IMainWindowHost.RequestDockWidgetToTaskbar() => RequestDockWidgetToTaskbar?.Invoke();

    // ─── Window events ────────────────────────────────────────────────────────

    private void BtnMinimizeToWidget_Click(object sender, RoutedEventArgs e) => RequestMinimizeToCompactCircle?.Invoke();

    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized && _settingsPage.MinimizeToCircle)
        {
            WindowState = WindowState.Normal;
            RequestMinimizeToCompactCircle?.Invoke();
        }
    }

    /// <summary>
    /// The controller shows this same instance again later, so a close only hides it.
    /// </summary>
    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_disposed) return;
        e.Cancel = true;
        Hide();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        _perfEngine.MetricsUpdated -= OnSystemMetricsUpdated;
        ThemeManager.ThemeChanged -= OnThemeChanged;
        (_currentPage as IPageLifecycle)?.OnNavigatedFrom();
        _modalResult?.TrySetResult(false);
    }
}
