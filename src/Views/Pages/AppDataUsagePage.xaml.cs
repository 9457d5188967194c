/*
 * Hosts a page that lists per-application network usage, summarises it, and opens a detail modal
 * for one app. Table refreshes come from navigation, the timeframe, sort and search controls, the
 * refresh button and live traffic samples. Each refresh asks the usage service for rows and a
 * summary, sorts them, refills the bound collection and redraws the top-five bars. The modal shows
 * one app's history through LoadAppHistoryDetailsAsync, and _selectedHistoryApp tracks the app it
 * shows. Initialize must supply the services before any refresh does anything, because
 * RefreshAppUsageTable returns early while the usage service is null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SpeedMonitor.Models;
using SpeedMonitor.Services.Interfaces;

namespace SpeedMonitor.Views.Pages;

public partial class AppDataUsagePage : UserControl, IPageLifecycle
{
    /// <summary>
    /// Host, services and logger are all set by Initialize and stay null until then; every use is
    /// null-checked.
    /// </summary>
    private IMainWindowHost? _host;
    private IAppUsageService? _appUsageService;
    private IHistoryRepository? _historyRepo;
    private ILogService? _log;
    /// <summary>
    /// The app whose detail modal was opened most recently. Late history loads compare against it,
    /// and the location and search buttons act on it; CloseAppHistory does not clear it.
    /// </summary>
    private AppNetworkUsageModel? _selectedHistoryApp;
    /// <summary>
    /// Token for the pending search debounce. Each keystroke replaces it, and leaving the page
    /// cancels it.
    /// </summary>
    private CancellationTokenSource? _searchDebounceCts;

    // Pre-allocated, stable DataGrid source.
    private readonly ObservableCollection<AppNetworkUsageModel> _displayAppUsage = new();

    // Stable visual rows for Top App Distribution, updated in place on each refresh
    private readonly List<TopAppUsageRowVisual> _topAppVisuals = new();
    /// <summary>
    /// Placeholder text shown in the top-apps container instead of the rows when a refresh returns
    /// no apps.
    /// </summary>
    private TextBlock? _topAppEmptyNotice;
    /// <summary>
    /// Set once the notice and the five reusable rows exist, so later refreshes update them instead
    /// of rebuilding.
    /// </summary>
    private bool _topAppVisualsInitialized;

    /// <summary>
    /// Binds the grid to the one collection instance that SyncAppUsageCollection refills, so the
    /// grid never needs a new source.
    /// </summary>
    public AppDataUsagePage()
    {
        InitializeComponent();
        if (GridAppUsage != null)
        {
            GridAppUsage.ItemsSource = _displayAppUsage;
        }
    }

    /// <summary>
    /// Stores the services and binds the grid again only if something replaced its ItemsSource,
    /// which avoids a needless reset of the grid.
    /// </summary>
    public void Initialize(IMainWindowHost host, IAppUsageService appUsageService, IHistoryRepository historyRepo, ILogService log)
    {
        _host = host;
        _appUsageService = appUsageService;
        _historyRepo = historyRepo;
        _log = log;

        if (GridAppUsage != null && !ReferenceEquals(GridAppUsage.ItemsSource, _displayAppUsage))
        {
            GridAppUsage.ItemsSource = _displayAppUsage;
        }
    }

    /// <summary>
    /// Repaints from the current controls each time the page is shown; forceRefresh is false, so
    /// the shimmer appears only when the service has no cached data for the timeframe.
    /// </summary>
    public void OnNavigatedTo()
    {
        RefreshAppUsageTable();
    }

    /// <summary>
    /// Cancels a pending search debounce so no refresh runs after the page is left.
    /// </summary>
    public void OnNavigatedFrom()
    {
        _searchDebounceCts?.Cancel();
    }

    /// <summary>
    /// Live samples refresh the table only while the page is visible and the Session timeframe is
    /// selected; the byte counts are not read here, the service supplies the data.
    /// </summary>
    public void IngestTrafficSample(long downloadBytes, long uploadBytes)
    {
        if (Visibility != Visibility.Visible)
        {
            return;
        }

        // The `?.` yields null when the combo is missing, and null never equals the Session index,
        // so the sample is dropped.
        if (ComboUsageTimeframe?.SelectedIndex != (int)UsageTimeframe.Session)
        {
            return;
        }

        // Posts the refresh to the UI dispatcher without waiting, so the caller may be on any
        // thread and is never blocked by the repaint.
        _ = Dispatcher.InvokeAsync(() => RefreshAppUsageTable(forceRefresh: false));
    }

    private void ComboUsageTimeframe_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshAppUsageTable(forceRefresh: false);
    }

    private void ComboUsageSort_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshAppUsageTable(forceRefresh: false);
    }

    /// <summary>
    /// Debounces typing: each change cancels the previous wait, so only the last keystroke in a
    /// burst that pauses for 180 ms triggers a refresh.
    /// </summary>
    private void TxtSearchAppUsage_TextChanged(object sender, TextChangedEventArgs e)
    {
        _searchDebounceCts?.Cancel();
        _searchDebounceCts = new CancellationTokenSource();
        var token = _searchDebounceCts.Token;

        // Passing the token to Task.Run as well means a cancel that lands before the task starts
        // stops it from running at all.
        _ = Task.Run(async () =>
        {
            try
            {
                // Cancelling during the delay throws OperationCanceledException, which the empty
                // catch swallows so a superseded keystroke ends silently.
                await Task.Delay(180, token);
                if (!token.IsCancellationRequested)
                {
                    // Invoke marshals the refresh onto the UI thread, because the controls can
                    // only be touched there.
                    Dispatcher.Invoke(() => RefreshAppUsageTable(forceRefresh: false));
                }
            }
            catch (OperationCanceledException)
            {
            }
        }, token);
    }

    /// <summary>
    /// The cache is invalidated before the refresh so the service reloads instead of returning the
    /// stored result.
    /// </summary>
    private void BtnRefreshAppUsage_Click(object sender, RoutedEventArgs e)
    {
        // User-initiated: bypass cache and go through the shimmer flow
        _appUsageService?.InvalidateCache();
        RefreshAppUsageTable(forceRefresh: true);
    }

    /// <summary>
    /// Loads usage for the selected timeframe and search text, then updates the stat cards, grid
    /// and top bars. It is async void, so separate calls can overlap and each repaints when its own
    /// load finishes.
    /// </summary>
    public async void RefreshAppUsageTable(bool forceRefresh = false)
    {
        if (_appUsageService == null || GridAppUsage == null || ComboUsageTimeframe == null || ComboUsageSort == null)
        {
            return;
        }

        // The combo index is cast straight to UsageTimeframe; when nothing is selected (index -1)
        // it falls back to enum value 2.
        var timeframe = (UsageTimeframe)(ComboUsageTimeframe.SelectedIndex >= 0 ? ComboUsageTimeframe.SelectedIndex : 2);
        var searchQuery = TxtSearchAppUsage?.Text?.Trim() ?? string.Empty;

        // Only show shimmer on explicit refresh;
        // automatic cache hits paint the table directly with no shimmer.
        var needsShimmer = forceRefresh || !_appUsageService.HasCachedData(timeframe);
        // The shimmer, sync pill and dimmed grid show only on a forced load or a cache miss, so
        // periodic session refreshes do not flicker.
        if (needsShimmer)
        {
            if (PanelUsageShimmer != null)
            {
                PanelUsageShimmer.Visibility = Visibility.Visible;
            }
            if (PillAppUsageSync != null)
            {
                PillAppUsageSync.Visibility = Visibility.Visible;
            }
            if (GridAppUsage != null)
            {
                GridAppUsage.Opacity = 0.25;
            }
        }

        // The finally block restores the shimmer, pill and opacity whether the load succeeds or
        // throws; an exception from the service leaves the method after that cleanup.
        try
        {
            var (apps, summary) = await _appUsageService.GetAppUsageDataAsync(timeframe, searchQuery, forceRefresh);

            // Sort by active dropdown mode
            var sortMode = ComboUsageSort.SelectedIndex;
            // Index 1 sorts by download, 2 by upload, 3 by name ascending, and any other index,
            // including 0 and -1, by total descending. The top-five bars take the first five rows
            // of this order, so sorting by name shows the first five names rather than the
            // heaviest apps.
            apps = (sortMode switch
            {
                1 => apps.OrderByDescending(a => a.DownloadBytes),
                2 => apps.OrderByDescending(a => a.UploadBytes),
                3 => apps.OrderBy(a => a.DisplayName),
                _ => apps.OrderByDescending(a => a.TotalBytes)
            }).ToList();

            // Update stat cards
            if (TxtSystemUsageTotal != null) TxtSystemUsageTotal.Text = summary.FormattedTotal;
            if (TxtSystemUsageDl != null) TxtSystemUsageDl.Text = summary.FormattedDownload;
            if (TxtSystemUsageUl != null) TxtSystemUsageUl.Text = summary.FormattedUpload;
            if (TxtSystemUsageProfile != null) TxtSystemUsageProfile.Text = summary.ActiveProfileName;
            // The top-app card joins the summary's top app name and its usage with a bullet, for
            // example "Top: name • 1.2 GB".
            if (TxtSystemUsageTopApp != null) TxtSystemUsageTopApp.Text = "Top: " + summary.TopAppName + " • " + summary.TopAppUsage;
            if (TxtSystemUsageTimeframeLabel != null) TxtSystemUsageTimeframeLabel.Text = summary.TimeframeLabel;
            if (TxtAppUsageCountBadge != null) TxtAppUsageCountBadge.Text = summary.TotalAppsCount.ToString();

            // Refresh DataGrid rows
            if (GridAppUsage != null)
            {
                // Rows are replaced on the same bound collection rather than on a new list, so the
                // grid keeps its binding.
                SyncAppUsageCollection(apps);
            }

            // Draw top 5 app distribution bars
            RenderTopAppBars(apps.Take(5).ToList());
        }
        finally
        {
            // The cleanup runs even when this call never showed the shimmer, so a refresh from a
            // cache hit also hides a shimmer left by an overlapping forced refresh.
            if (PanelUsageShimmer != null)
            {
                PanelUsageShimmer.Visibility = Visibility.Collapsed;
            }
            if (PillAppUsageSync != null)
            {
                PillAppUsageSync.Visibility = Visibility.Collapsed;
            }
            if (GridAppUsage != null)
            {
                GridAppUsage.Opacity = 1.0;
            }
        }
    }

    /// <summary>
    /// The wheel is handled here so the outer page scrolls vertically while the pointer is over the
    /// grid; holding Shift moves the grid's own columns sideways instead.
    /// </summary>
    private void GridAppUsage_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Hold Shift to scroll table columns horizontally. Otherwise let parent ScrollViewer handle vertical scroll.
        if (Keyboard.Modifiers == ModifierKeys.Shift)
        {
            var innerScrollViewer = FindVisualChild<ScrollViewer>(GridAppUsage);
            if (innerScrollViewer != null)
            {
                // A negative Delta means the wheel turned toward the user. That moves three lines
                // right, and a positive Delta moves three lines left.
                if (e.Delta < 0)
                {
                    innerScrollViewer.LineRight();
                    innerScrollViewer.LineRight();
                    innerScrollViewer.LineRight();
                }
                else
                {
                    innerScrollViewer.LineLeft();
                    innerScrollViewer.LineLeft();
                    innerScrollViewer.LineLeft();
                }
                e.Handled = true;
            }
        }
        else
        {
            if (AppDataUsageScroller != null)
            {
                // Delta is subtracted after scaling by 0.75, so a standard 120 notch up moves the
                // page 90 units toward the top and a notch down moves it 90 units toward the
                // bottom.
                AppDataUsageScroller.ScrollToVerticalOffset(AppDataUsageScroller.VerticalOffset - (e.Delta * 0.75));
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Depth-first, pre-order search of the visual tree that returns the first descendant of type
    /// T, or null when the parent is null or no match exists.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent == null)
        {
            return null;
        }

        // Each child is tested before its own subtree is searched, so a shallower match in an
        // earlier branch wins over any deeper one.
        var childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typedChild)
            {
                return typedChild;
            }

            var result = FindVisualChild<T>(child);
            if (result != null)
            {
                return result;
            }
        }
        return null;
    }

    /// <summary>
    /// The history button is enabled only while a grid row holding an app model is selected.
    /// </summary>
    private void GridAppUsage_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (BtnViewSelectedAppHistory != null)
        {
            BtnViewSelectedAppHistory.IsEnabled = GridAppUsage.SelectedItem is AppNetworkUsageModel;
        }
    }

    /// <summary>
    /// Double-clicking a row opens the same modal as the history button, for the selected app.
    /// </summary>
    private async void GridAppUsage_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (GridAppUsage.SelectedItem is AppNetworkUsageModel app)
        {
            await OpenAppHistoryModalAsync(app);
        }
    }

    private async void BtnViewSelectedAppHistory_Click(object sender, RoutedEventArgs e)
    {
        if (GridAppUsage.SelectedItem is AppNetworkUsageModel app)
        {
            await OpenAppHistoryModalAsync(app);
        }
    }

    private async void BtnInspectAppRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is AppNetworkUsageModel app)
        {
            await OpenAppHistoryModalAsync(app);
        }
    }

    /// <summary>
    /// Fills the modal at once from the row's own totals and ratios, clears any previous timeline,
    /// then shows the modal with a shimmer while LoadAppHistoryDetailsAsync replaces these values.
    /// </summary>
    public async Task OpenAppHistoryModalAsync(AppNetworkUsageModel app)
    {
        if (app == null)
        {
            return;
        }

        // Stored before the load starts, so a load still running for an earlier app can see that
        // it is stale.
        _selectedHistoryApp = app;

        // Identity
        if (ImgModalAppIcon != null)
        {
            ImgModalAppIcon.Source = app.AppIcon;
        }

        if (TxtModalAppName != null)
        {
            TxtModalAppName.Text = app.DisplayName;
        }

        if (TxtModalAppPath != null)
        {
            // The path line prefers the executable path, then the attribution id, then a fixed
            // system-process label when both are blank.
            TxtModalAppPath.Text = !string.IsNullOrWhiteSpace(app.ExecutablePath)
                ? app.ExecutablePath
                : (!string.IsNullOrWhiteSpace(app.AttributionId)
                    ? app.AttributionId
                    : "Windows System Process");
        }

        if (TxtModalAppPublisher != null)
        {
            // A missing company shows a generic system publisher, and a missing version shows a
            // fixed architecture label instead of a "v" prefix.
            var publisher = !string.IsNullOrEmpty(app.CompanyName) ? app.CompanyName : "System / Microsoft";
            var version = !string.IsNullOrEmpty(app.ProductVersion) ? "v" + app.ProductVersion : "64-bit";
            TxtModalAppPublisher.Text = "Publisher: " + publisher + " • " + version;
        }

        if (TxtModalAppProfile != null)
        {
            TxtModalAppProfile.Text = "Primary Network: " + (!string.IsNullOrEmpty(app.NetworkProfileName) ? app.NetworkProfileName : "Active Connection");
        }

        // Ratios are fractions, so 0.75 fills the bar to 75 and prints "75.0% Download (Rx)".
        if (ProgressBarModalDlRatio != null)
        {
            ProgressBarModalDlRatio.Value = app.DownloadRatio * 100.0;
        }

        if (TxtModalRatioDl != null)
        {
            TxtModalRatioDl.Text = $"{app.DownloadRatio * 100.0:0.0}% Download (Rx)";
        }

        if (TxtModalRatioUl != null)
        {
            TxtModalRatioUl.Text = $"{app.UploadRatio * 100.0:0.0}% Upload (Tx)";
        }

        // The status badge shows only for active apps, with their process id, and is collapsed
        // otherwise so it does not linger from an earlier app.
        if (BorderModalAppStatus != null && TxtModalAppStatus != null)
        {
            if (app.IsActive)
            {
                BorderModalAppStatus.Visibility = Visibility.Visible;
                TxtModalAppStatus.Text = $"Active Now (PID: {app.ProcessId})";
            }
            else
            {
                BorderModalAppStatus.Visibility = Visibility.Collapsed;
            }
        }

        // Clear old visualization and table source before binding new app state
        if (ContainerModalTimelineBars != null)
        {
            // The old timeline bars and interval rows are cleared so the previous app's history
            // never shows under the new app's name.
            ContainerModalTimelineBars.Children.Clear();
        }

        if (GridModalAppIntervals != null)
        {
            GridModalAppIntervals.ItemsSource = null;
        }

        if (TxtModalAppPeak != null)
        {
            TxtModalAppPeak.Text = "--";
        }

        if (TxtModalAppPeakUsage != null)
        {
            TxtModalAppPeakUsage.Text = "Peak: --";
        }

        if (TxtModalTimeframeNotice != null)
        {
            TxtModalTimeframeNotice.Text = "Synchronizing activity intervals...";
        }

        // Initial values
        if (TxtModalAppDl != null)
        {
            TxtModalAppDl.Text = app.FormattedDownload;
        }

        if (TxtModalAppUl != null)
        {
            TxtModalAppUl.Text = app.FormattedUpload;
        }

        if (TxtModalAppTotal != null)
        {
            TxtModalAppTotal.Text = app.FormattedTotal;
        }

        if (TxtModalAppShare != null)
        {
            TxtModalAppShare.Text = app.FormattedPercentage + "% of PC Traffic";
        }

        // Sync modal dropdown with current main timeframe
        if (ComboModalAppTimeframe != null && ComboUsageTimeframe != null)
        {
            // Only indices 0 to 2 are copied into the modal combo. This happens before the modal
            // is made visible, so the combo's change handler does not start a second load on first
            // open.
            var tf = ComboUsageTimeframe.SelectedIndex;
            if (tf >= 0 && tf <= 2)
            {
                ComboModalAppTimeframe.SelectedIndex = tf;
            }
        }

        // Show modal and shimmer
        if (ModalAppUsageShimmer != null)
        {
            ModalAppUsageShimmer.Visibility = Visibility.Visible;
        }

        // The modal becomes visible before the awaited load, so the user sees the initial totals
        // and the shimmer while the history is fetched.
        if (ModalAppUsageHistory != null)
        {
            ModalAppUsageHistory.Visibility = Visibility.Visible;
        }

        // Load chronological records for current timeframe
        await LoadAppHistoryDetailsAsync(app);
    }

    /// <summary>
    /// Loads the timeline for the modal's own timeframe and paints totals, peak, ratios, the
    /// interval list and the bars. A failed fetch degrades to the row totals, and empty intervals
    /// fall back to stored snapshots.
    /// </summary>
    private async Task LoadAppHistoryDetailsAsync(AppNetworkUsageModel app)
    {
        if (app == null || _appUsageService == null)
        {
            return;
        }

        if (ModalAppUsageShimmer != null)
        {
            ModalAppUsageShimmer.Visibility = Visibility.Visible;
        }

        try
        {
            // Fetch timeframe from custom window dropdown (independent from main page)
            var modalTimeframeIndex = ComboModalAppTimeframe?.SelectedIndex ?? 0;
            // The modal combo maps 1 to seven days, 2 to thirty days, and 0, -1 or a missing combo
            // to Today.
            var timeframe = modalTimeframeIndex switch
            {
                1 => UsageTimeframe.Last7Days,
                2 => UsageTimeframe.Last30Days,
                _ => UsageTimeframe.Today
            };

            // Query timeline engine — graceful fallback if it fails
            AppUsageHistoryDetailModel detail;
            // A failure here is logged and replaced by a detail built from the row's totals with
            // no intervals, which then lets the snapshot fallback below run.
            try
            {
                detail = await _appUsageService.GetAppUsageHistoryDetailAsync(app, timeframe);
            }
            catch (Exception ex)
            {
                _log?.Error($"History detail failed for '{app.DisplayName}'.", ex, nameof(AppDataUsagePage));
                // This fallback detail carries the row's download, upload and share, so the totals
                // and ratios shown stay consistent with the table.
                detail = new AppUsageHistoryDetailModel
                {
                    AppName = app.AppName,
                    DisplayName = app.DisplayName,
                    FormattedTimeframe = "Active Monitoring Session",
                    TotalDownload = app.DownloadBytes,
                    TotalUpload = app.UploadBytes,
                    SystemSharePercentage = app.PercentageOfTotal,
                    Intervals = new List<AppUsageTimeIntervalModel>()
                };
            }

            // If there are no intervals, build the timeline from stored snapshots
            if (detail.Intervals.Count == 0 && _historyRepo != null)
            {
                // Snapshot failures are logged and swallowed, leaving the detail with no intervals
                // rather than breaking the modal.
                try
                {
                    // The snapshot window follows the modal timeframe; Today is the last 24 hours.
                    var startDate = DateTime.UtcNow.AddDays(timeframe == UsageTimeframe.Today ? -1 : timeframe == UsageTimeframe.Last7Days ? -7 : -30);
                    // The window ends at the current UTC time. For example, Last7Days queries
                    // snapshots from seven days before now up to now.
                    var snapshots = await _historyRepo.GetAppUsageSnapshotsAsync(app.AppName, startDate, DateTime.UtcNow);
                    if (snapshots.Count > 0)
                    {
                        // Each snapshot becomes an interval with local times and a minute-length
                        // subtitle; a snapshot spanning 15 minutes reads "15 min session".
                        detail.Intervals = snapshots.Select(s => new AppUsageTimeIntervalModel
                        {
                            PeriodLabel = s.PeriodStart.ToLocalTime().ToString("MMM dd HH:mm"),
                            SubtitleLabel = $"{(s.PeriodEnd - s.PeriodStart).TotalMinutes:0} min session",
                            DownloadBytes = s.DownloadBytes,
                            UploadBytes = s.UploadBytes,
                            TimeStart = s.PeriodStart.ToLocalTime(),
                            TimeEnd = s.PeriodEnd.ToLocalTime()
                        }).ToList();
                        // Appended to the timeframe notice only when snapshots were actually
                        // found, so the label shows where the intervals came from.
                        detail.FormattedTimeframe += " (SQLite snapshot data)";
                    }
                }
                catch (Exception dbEx)
                {
                    _log?.Error("SQLite snapshot fallback failed.", dbEx, nameof(AppDataUsagePage));
                }
            }

            // If user switched app or dismissed modal before data arrived, stay silent
            if (!ReferenceEquals(_selectedHistoryApp, app))
            {
                // Compared by reference, so a load for an app that has since been replaced in the
                // modal paints nothing; the finally still hides the shared shimmer.
                return;
            }

            // Set modal totals (prefer loaded detail data when it has traffic)
            if (TxtModalAppDl != null)
            {
                // Detail totals win only when they show traffic; a zero-byte detail keeps the
                // row's values already on screen.
                TxtModalAppDl.Text = detail.TotalBytes > 0 ? detail.FormattedDownload : app.FormattedDownload;
            }

            if (TxtModalAppUl != null)
            {
                TxtModalAppUl.Text = detail.TotalBytes > 0 ? detail.FormattedUpload : app.FormattedUpload;
            }

            if (TxtModalAppTotal != null)
            {
                TxtModalAppTotal.Text = detail.TotalBytes > 0 ? detail.FormattedTotal : app.FormattedTotal;
            }

            if (TxtModalAppShare != null)
            {
                TxtModalAppShare.Text = app.FormattedPercentage + "% of PC Traffic";
            }

            // Data Summary
            if (TxtModalAppPeak != null)
            {
                // Falls back to a generic label when the detail names no peak interval, and the
                // peak usage below falls back to the row's total.
                TxtModalAppPeak.Text = string.IsNullOrEmpty(detail.PeakIntervalLabel) ? "Active Session" : detail.PeakIntervalLabel;
            }

            if (TxtModalAppPeakUsage != null)
            {
                TxtModalAppPeakUsage.Text = string.IsNullOrEmpty(detail.FormattedPeakUsage)
                    ? "Peak: " + app.FormattedTotal
                    : "Peak: " + detail.FormattedPeakUsage;
            }

            // Timeframe filter message
            if (TxtModalTimeframeNotice != null)
            {
                TxtModalTimeframeNotice.Text = detail.FormattedTimeframe;
            }

            // Apply calculated ratio values
            var dlRatio = detail.DownloadRatio > 0 ? detail.DownloadRatio : app.DownloadRatio;
            // A ratio of exactly 0 counts as missing, so the row's ratio is used instead; for
            // example, an upload ratio of 0 in the detail shows the row's upload ratio.
            var ulRatio = detail.UploadRatio > 0 ? detail.UploadRatio : app.UploadRatio;

            if (ProgressBarModalDlRatio != null)
            {
                ProgressBarModalDlRatio.Value = dlRatio * 100.0;
            }

            if (TxtModalRatioDl != null)
            {
                TxtModalRatioDl.Text = $"{dlRatio * 100.0:0.0}% Download (Rx)";
            }

            if (TxtModalRatioUl != null)
            {
                TxtModalRatioUl.Text = $"{ulRatio * 100.0:0.0}% Upload (Tx)";
            }

            // Populate chronological interval entries
            if (GridModalAppIntervals != null)
            {
                // Most recent first for list/table
                var sortedIntervals = detail.Intervals.OrderByDescending(i => i.TimeStart).ToList();

                // Filter out zero-traffic rows in list unless all rows are zero
                var nonZeroIntervals = sortedIntervals.Any(i => i.TotalBytes > 0)
                    ? sortedIntervals.Where(i => i.TotalBytes > 0).ToList()
                    : sortedIntervals;

                // The list shows intervals newest first and drops zero-byte rows unless every row
                // is zero. For example, rows of 0, 5 MB and 0 leave only the 5 MB row, while rows
                // of 0 and 0 keep both.
                GridModalAppIntervals.ItemsSource = nonZeroIntervals;
            }

            // Visualize chronological bars
            RenderModalTimelineBars(detail.Intervals);
        }
        finally
        {
            if (ModalAppUsageShimmer != null)
            {
                ModalAppUsageShimmer.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Builds one clickable column per interval, oldest at left, with a bar scaled to the busiest
    /// interval, split into download over upload, and with a tick label below it.
    /// </summary>
    private void RenderModalTimelineBars(List<AppUsageTimeIntervalModel> intervals)
    {
        if (ContainerModalTimelineBars == null)
        {
            return;
        }

        // The container is cleared before the empty check, so a call with no intervals leaves an
        // empty chart.
        ContainerModalTimelineBars.Children.Clear();

        // The intervals come unfiltered from the detail, so zero-traffic periods still get
        // baseline markers on the chart.
        if (intervals == null || intervals.Count == 0)
        {
            return;
        }

        // Sort chronologically (left to right: past → present)
        var chronological = intervals.OrderBy(i => i.TimeStart).ToList();
        // The count decides the column widths and the labelling scheme below.
        var count = chronological.Count;

        // Find maximum bytes to scale bars proportionally
        var maxBytes = chronological.Max(i => i.TotalBytes);
        // Flooring the maximum at 1 avoids dividing by zero when every interval is empty; all bars
        // then take the zero-traffic branch.
        if (maxBytes <= 0)
        {
            maxBytes = 1;
        }

        // Scale slot and bar width based on interval count to prevent overlapping/squishing
        var slotWidth = count switch
        {
            <= 7 => 48.0,
            <= 15 => 32.0,
            <= 24 => 22.0,
            _ => 19.0
        };

        // Slot and bar widths shrink with the count: 7 intervals give 48 and 28, 20 give 22 and
        // 14, and 30 give 19 and 12.
        var barWidth = count switch
        {
            <= 7 => 28.0,
            <= 15 => 20.0,
            <= 24 => 14.0,
            _ => 12.0
        };

        for (var i = 0; i < count; i++)
        {
            var interval = chronological[i];
            // The last, most recent column gets a special label, bold text and an accent colour.
            var isLast = i == count - 1;

            // Column container per slot
            var barColumn = new Border
            {
                Width = slotWidth,
                Margin = new Thickness(1.5, 0, 1.5, 0),
                Padding = new Thickness(1, 2, 1, 0),
                CornerRadius = new CornerRadius(4),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                ToolTip =
                    $"{interval.PeriodLabel} ({interval.SubtitleLabel})\n" +
                    $"Total: {interval.FormattedTotal}\n" +
                    $"Download: {interval.FormattedDownload}\n" +
                    $"Upload: {interval.FormattedUpload}"
            };

            // Hover highlight
            barColumn.MouseEnter += (s, e) => barColumn.Background = new SolidColorBrush(Color.FromArgb(40, 56, 189, 248));
            // Each column gets its own hover handlers, and no handler is shared between columns.
            barColumn.MouseLeave += (s, e) => barColumn.Background = Brushes.Transparent;

            // Bar Column row click → Jump to list item
            barColumn.MouseLeftButtonDown += (s, e) =>
            {
                // The lambda captures this iteration's interval, so each column selects its own
                // period in the list. Zero-byte intervals dropped from the list have no row to
                // select.
                if (GridModalAppIntervals != null)
                {
                    GridModalAppIntervals.SelectedItem = interval;
                    GridModalAppIntervals.ScrollIntoView(interval);
                }
            };

            // The stack is bottom-aligned so bars of different heights share a baseline, with the
            // tick label underneath.
            var barStack = new StackPanel
            {
                Orientation = Orientation.Vertical,
                VerticalAlignment = VerticalAlignment.Bottom
            };

            // Interval height
            const double maxBarH = 58.0;
            // Heights scale against the busiest interval up to 58 units. With a 10 MB maximum, a
            // 10 MB interval is 58 tall and a 0.5 MB one is 2.9, raised to 5.
            var barRatio = Math.Clamp((double)interval.TotalBytes / maxBytes, 0.0, 1.0);
            // Non-zero bars are at least 5 tall so small traffic stays visible, and zero intervals
            // get a 2-unit baseline.
            var barActualHeight = interval.TotalBytes > 0
                ? Math.Max(5.0, barRatio * maxBarH)
                : 2.0;

            // Bar consists of two stacked colored layers (Blue TX / Violet RX proportions)
            var barGrid = new Grid
            {
                Width = barWidth,
                Height = barActualHeight,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom
            };

            // Only bars with traffic are split into two bands; a zero interval gets a single muted
            // line instead.
            if (interval.TotalBytes > 0)
            {
                // The download share sets the top band's height, and upload takes the rest of the
                // bar.
                var dlRatio = (double)interval.DownloadBytes / interval.TotalBytes;
                // With a 58-tall bar and 75% download, 43.5 rounds to 44 (Math.Round rounds halves
                // to even), leaving 14 for upload.
                var dlHeight = Math.Round(barActualHeight * dlRatio);
                var ulHeight = barActualHeight - dlHeight;

                // Star rows split the bar in proportion to the two heights; each weight is floored
                // at 0.1, so a band with zero share still gets a weight of 0.1.
                barGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(Math.Max(0.1, dlHeight), GridUnitType.Star) });
                barGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(Math.Max(0.1, ulHeight), GridUnitType.Star) });

                // Violet (RX Download)
                var dlBand = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(168, 85, 247)),
                    CornerRadius = new CornerRadius(2, 2, 0, 0)
                };
                Grid.SetRow(dlBand, 0);

                // Blue (TX Upload) — thin base band
                var ulBand = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(56, 189, 248)),
                    CornerRadius = ulHeight > 0.5
                        ? new CornerRadius(0, 0, 2, 2)
                        : new CornerRadius(2)
                };
                // The upload band's bottom corners are rounded when it has real height, and all
                // four corners are rounded when it is at most 0.5 tall.
                Grid.SetRow(ulBand, 1);

                barGrid.Children.Add(dlBand);
                barGrid.Children.Add(ulBand);
            }
            else
            {
                // Zero traffic baseline dot
                var dot = new Border
                {
                    Background = (SolidColorBrush)FindResource("ThemeGridLine"),
                    Height = 2,
                    CornerRadius = new CornerRadius(1)
                };
                barGrid.Children.Add(dot);
            }

            barStack.Children.Add(barGrid);

            // X-axis tick label
            string tickLabel;
            // Up to 7 columns are labelled by weekday, with "Today" on the last. For 8 to 24
            // columns, every fourth column and the last get an hour label. Above 24, every fifth
            // column and the last get a date.
            if (count <= 7)
            {
                // Weekly: Day names (Mon, Tue, Wed, Today)
                tickLabel = isLast ? "Today" : interval.TimeStart.ToString("ddd");
            }
            else if (count <= 24)
            {
                // Daily/Hourly hours: every 4 hours
                var nthLabel = i % 4 == 0 || isLast;
                // "htt" gives the hour and the AM/PM designator, lowercased, so a 15:00 start
                // reads "3pm" in an English culture. The last column reads "Now", and unlabelled
                // columns get a dot.
                tickLabel = nthLabel
                    ? (isLast ? "Now" : interval.TimeStart.ToString("htt").ToLower())
                    : "·";
            }
            else
            {
                // Monthly: 5-day steps + Today
                var gridStep = (i == 0 || i % 5 == 0 || isLast);
                // Index 0 already satisfies i % 5 == 0, so labels fall on columns 0, 5, 10 and so
                // on, plus "Today" on the last.
                tickLabel = gridStep
                    ? (isLast ? "Today" : interval.TimeStart.ToString("MMM dd"))
                    : "·";
            }

            // The negative side margins let a label wider than its slot spill into its neighbours
            // instead of being clipped. FindResource needs the theme brushes to be resolvable from
            // this page.
            var tickText = new TextBlock
            {
                Text = tickLabel,
                FontSize = tickLabel == "·" ? 10 : 8.5,
                FontWeight = isLast ? FontWeights.Bold : FontWeights.Normal,
                Foreground = isLast
                    ? new SolidColorBrush(Color.FromRgb(56, 189, 248))
                    : (SolidColorBrush)FindResource("ThemeTextMuted"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(-8, 3, -8, 0),
                TextAlignment = TextAlignment.Center
            };
            // The label sits under the bar in the same column, so clicking or hovering the label
            // acts on that column.
            barStack.Children.Add(tickText);

            barColumn.Child = barStack;
            ContainerModalTimelineBars.Children.Add(barColumn);
        }
    }

    /// <summary>
    /// Reloads the modal only while it is visible with an app chosen. Index changes made before the
    /// modal opens do not start a load.
    /// </summary>
    private async void ComboModalAppTimeframe_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The old bars and rows are cleared first so the previous timeframe's data is not shown
        // while the new load runs.
        if (_selectedHistoryApp != null && ModalAppUsageHistory != null && ModalAppUsageHistory.Visibility == Visibility.Visible)
        {
            // Trigger detail reload when dropdown changed
            if (ContainerModalTimelineBars != null)
            {
                ContainerModalTimelineBars.Children.Clear();
            }

            if (GridModalAppIntervals != null)
            {
                GridModalAppIntervals.ItemsSource = null;
            }

            if (ModalAppUsageShimmer != null)
            {
                ModalAppUsageShimmer.Visibility = Visibility.Visible;
            }

            // The stored app is passed, so the stale check in the loader passes unless another app
            // is opened during the load.
            await LoadAppHistoryDetailsAsync(_selectedHistoryApp);
        }
    }

    /// <summary>
    /// Hides the modal only; the selected app and the loaded data stay in place until the next
    /// open.
    /// </summary>
    public void CloseAppHistory()
    {
        if (ModalAppUsageHistory != null)
        {
            ModalAppUsageHistory.Visibility = Visibility.Collapsed;
        }
    }

    private void BtnCloseAppHistory_Click(object sender, RoutedEventArgs e)
    {
        CloseAppHistory();
    }

    /// <summary>
    /// Prefers selecting the executable in Explorer, then opening its folder, and otherwise shows
    /// an info alert from the host.
    /// </summary>
    private async void BtnModalAppOpenLocation_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedHistoryApp == null)
        {
            return;
        }

        var path = _selectedHistoryApp.ExecutablePath;
        // File.Exists returns false for a blank path, and the blank check also keeps a null path
        // away from Path.GetDirectoryName.
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            try
            {
                // The path is quoted after "/select," so paths containing spaces reach Explorer as
                // one argument. Start failures are swallowed.
                Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
            catch
            {
            }
        }
        else
        {
            // A blank path yields an empty directory, so control goes straight to the alert
            // branch.
            var dir = string.IsNullOrWhiteSpace(path) ? string.Empty : (Path.GetDirectoryName(path) ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
            {
                try
                {
                    Process.Start("explorer.exe", "\"" + dir + "\"");
                }
                catch
                {
                }
            }
            else if (_host != null)
            {
                // The alert is reached only when neither the file nor its folder exists on disk,
                // or when the path is blank.
                await _host.ShowAlertModalAsync("File Location", "Executable path could not be located on disk (it may be a background system service or virtualized UWP package).", "info", null, false);
            }
        }
    }

    /// <summary>
    /// Opens a web search for the selected app in the default browser. Failures are swallowed so
    /// the modal stays usable.
    /// </summary>
    private void BtnModalAppSearchOnline_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedHistoryApp == null)
        {
            return;
        }

        // Searches by display name, falling back to the app name when the display name is blank.
        var query = !string.IsNullOrWhiteSpace(_selectedHistoryApp.DisplayName) ? _selectedHistoryApp.DisplayName : _selectedHistoryApp.AppName;
        try
        {
            // The whole query is escaped, so "My App" becomes "My%20App%20process%20windows" in
            // the URL.
            var url = "https://www.google.com/search?q=" + Uri.EscapeDataString(query + " process windows");
            // UseShellExecute hands the URL to the shell, which opens it with the registered
            // browser.
            var psi = new ProcessStartInfo(url) { UseShellExecute = true };
            Process.Start(psi);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Refills the grid's bound collection from the sorted list. A null list leaves the grid empty,
    /// and each Add raises its own change notification.
    /// </summary>
    private void SyncAppUsageCollection(List<AppNetworkUsageModel>? newApps)
    {
        // Re-render list view with updated sorting and bytes
        _displayAppUsage.Clear();
        if (newApps != null)
        {
            foreach (var item in newApps)
            {
                _displayAppUsage.Add(item);
            }
        }
    }

    // Parsed accent brushes are shared per hex string instead of
    // re-parsing the same hex string on every row, every refresh tick.
    private static readonly ConcurrentDictionary<string, SolidColorBrush> _accentBrushCache = new();

    /// <summary>
    /// Returns one frozen brush per distinct hex string, parsing a colour only the first time it is
    /// seen.
    /// </summary>
    private static SolidColorBrush GetCachedAccentBrush(string? hex)
    {
        // A blank colour uses the default accent hex, so every blank colour shares one cache
        // entry.
        if (string.IsNullOrWhiteSpace(hex))
        {
            hex = "#0284C7";
        }

        // Keys are the raw strings, so "#fff" and "#FFF" are cached as separate entries. GetOrAdd
        // may run the factory more than once under contention, but only one result is stored.
        return _accentBrushCache.GetOrAdd(hex, static h =>
        {
            try
            {
                // Freezing makes the brush immutable, so one instance can be shared by every row
                // and across threads.
                var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(h)!;
                brush.Freeze();
                return brush;
            }
            catch
            {
                // An unparsable string is cached with a fallback brush whose RGB bytes equal the
                // default hex, so a bad colour is parsed only once and never throws again.
                var fallback = new SolidColorBrush(Color.FromRgb(2, 132, 199));
                fallback.Freeze();
                return fallback;
            }
        });
    }

    /// <summary>
    /// Shows up to five proportional bars for the given apps. The notice and rows are built once,
    /// and later calls change only their visibility and content.
    /// </summary>
    private void RenderTopAppBars(List<AppNetworkUsageModel> topApps)
    {
        if (ContainerTopAppsBars == null)
        {
            return;
        }

        // First paint: build visuals from scratch
        if (!_topAppVisualsInitialized)
        {
            // On the first paint, any markup content is cleared before the notice and the five
            // fixed row slots are added.
            ContainerTopAppsBars.Children.Clear();

            _topAppEmptyNotice = new TextBlock
            {
                Text = "No network traffic recorded for this timeframe yet.",
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                Margin = new Thickness(0, 4, 0, 4)
            };
            ContainerTopAppsBars.Children.Add(_topAppEmptyNotice);

            // Exactly five rows are created, matching the Take(5) in RefreshAppUsageTable; an app
            // beyond the fifth would have no row.
            for (var slot = 0; slot < 5; slot++)
            {
                var row = new TopAppUsageRowVisual(this);
                row.Root.Visibility = Visibility.Collapsed;
                _topAppVisuals.Add(row);
                ContainerTopAppsBars.Children.Add(row.Root);
            }

            _topAppVisualsInitialized = true;
        }

        // With no apps, only the notice shows and every row is collapsed.
        if (topApps.Count == 0)
        {
            if (_topAppEmptyNotice != null)
            {
                _topAppEmptyNotice.Visibility = Visibility.Visible;
            }
            foreach (var row in _topAppVisuals)
            {
                row.Root.Visibility = Visibility.Collapsed;
            }
            return;
        }

        if (_topAppEmptyNotice != null)
        {
            _topAppEmptyNotice.Visibility = Visibility.Collapsed;
        }

        // Scale bars against the highest total
        var highestBytes = topApps.Max(a => a.TotalBytes);
        // Flooring at 1 prevents division by zero when all listed apps have zero bytes; each bar
        // then gets the 0.02 minimum fill.
        if (highestBytes <= 0)
        {
            highestBytes = 1;
        }

        // Rows beyond the number of apps are collapsed, so three apps leave rows 3 and 4 hidden.
        for (var i = 0; i < _topAppVisuals.Count; i++)
        {
            if (i < topApps.Count)
            {
                _topAppVisuals[i].Update(topApps[i], highestBytes);
            }
            else
            {
                _topAppVisuals[i].Root.Visibility = Visibility.Collapsed;
            }
        }
    }

    // Stable per-row controls: safe to call Update() repeatedly without any layout churn
    private sealed class TopAppUsageRowVisual
    {
        public Grid Root { get; }
        public Image Icon { get; }
        public TextBlock Name { get; }
        public ColumnDefinition FillCol { get; }
        public ColumnDefinition EmptyCol { get; }
        public Border BarFill { get; }
        public TextBlock Value { get; }
        public StackPanel IconAndName { get; }

        /// <summary>
        /// Builds a three-column row: 180 units for icon and name, a star-width bar track, and 145
        /// units for the value text.
        /// </summary>
        public TopAppUsageRowVisual(FrameworkElement resourceProvider)
        {
            Root = new Grid { Margin = new Thickness(0, 4, 12, 6) };
            Root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
            Root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(145) });

            IconAndName = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            Icon = new Image
            {
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            RenderOptions.SetBitmapScalingMode(Icon, BitmapScalingMode.HighQuality);
            IconAndName.Children.Add(Icon);

            Name = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Resource references track theme changes, so existing rows recolour without being
            // rebuilt.
            Name.SetResourceReference(TextBlock.ForegroundProperty, "ThemeTextPrimary");
            IconAndName.Children.Add(Name);
            Grid.SetColumn(IconAndName, 0);

            var barContainer = new Border
            {
                CornerRadius = new CornerRadius(5),
                Height = 10,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0)
            };
            barContainer.SetResourceReference(Border.BackgroundProperty, "ThemeControlBorder");

            var barGrid = new Grid();
            // The fill and empty columns are a pair of star widths whose ratio sets how much of
            // the track the coloured bar covers; Update replaces both widths.
            FillCol = new ColumnDefinition { Width = new GridLength(0.5, GridUnitType.Star) };
            EmptyCol = new ColumnDefinition { Width = new GridLength(0.5, GridUnitType.Star) };
            barGrid.ColumnDefinitions.Add(FillCol);
            barGrid.ColumnDefinitions.Add(EmptyCol);

            BarFill = new Border
            {
                CornerRadius = new CornerRadius(5),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Height = 10
            };
            Grid.SetColumn(BarFill, 0);
            barGrid.Children.Add(BarFill);

            barContainer.Child = barGrid;
            Grid.SetColumn(barContainer, 1);

            Value = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Value.SetResourceReference(TextBlock.ForegroundProperty, "ThemeTextSecondary");
            Grid.SetColumn(Value, 2);

            Root.Children.Add(IconAndName);
            Root.Children.Add(barContainer);
            Root.Children.Add(Value);
        }

        /// <summary>
        /// Rewrites the row's tooltip, icon, name, bar length, colour and value for one app, then
        /// makes the row visible.
        /// </summary>
        public void Update(AppNetworkUsageModel app, long highestBytes)
        {
            IconAndName.ToolTip = string.IsNullOrEmpty(app.ExecutablePath) ? app.DisplayName : app.DisplayName + "\n" + app.ExecutablePath;

            Icon.Source = app.AppIcon;
            Icon.Visibility = app.AppIcon != null ? Visibility.Visible : Visibility.Collapsed;

            Name.Text = app.DisplayName;

            // The fill is the app's share of the highest total, clamped to 0.02–1.0. With a 200 MB
            // highest, a 50 MB app fills 0.25 and a 1 MB app is raised to 0.02.
            var barActualLen = Math.Clamp((double)app.TotalBytes / highestBytes, 0.02, 1.0);
            FillCol.Width = new GridLength(barActualLen, GridUnitType.Star);
            // The empty column keeps a weight of at least 0.001, so at full length the fill column
            // takes nearly all of the track.
            EmptyCol.Width = new GridLength(Math.Max(0.001, 1.0 - barActualLen), GridUnitType.Star);

            // Each row's accent colour comes from the shared brush cache, so repeated refreshes do
            // not parse the same colour again.
            BarFill.Background = GetCachedAccentBrush(app.AccentColor);

            Value.Text = app.FormattedTotal + " (" + app.FormattedPercentage + ")";

            Root.Visibility = Visibility.Visible;
        }
    }
}
