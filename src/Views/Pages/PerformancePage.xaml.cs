/*
 * Code-behind for the performance page: the process table and the top-CPU and top-RAM panels.
 * RefreshProcessesAsync runs from a two-second DispatcherTimer while the page is shown, from the
 * refresh button and from the group checkbox. It fetches a flat or grouped list from
 * SystemPerformanceEngine on a pool thread, stores it in _cachedProcesses, and then on the UI
 * thread runs ApplyProcessFilters and RenderTopPerformanceCharts. ApplyProcessFilters applies the
 * search and filter choices, expands groups named in _expandedGroupNames, and merges the result
 * into the bound ObservableCollection by row key, so rows are updated in place and the selection
 * survives. Initialize must be called before refreshes do anything.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SpeedMonitor.Models;

namespace SpeedMonitor.Views.Pages
{
    [SupportedOSPlatform("windows")]
    public partial class PerformancePage : UserControl, IPageLifecycle
    {
        private IMainWindowHost? _host;
        private SystemPerformanceEngine? _perfEngine;

        /// <summary>
        /// The last list fetched from the engine. Every filter pass starts from it, so typing a
        /// search or changing the filter does not enumerate processes again.
        /// </summary>
        private List<ProcessItemModel> _cachedProcesses = new();
        private ProcessItemModel? _selectedProcess;
        /// <summary>
        /// The selection is remembered by row key rather than by object, because each refresh
        /// brings new row objects.
        /// </summary>
        private string? _selectedProcessKey;
        /// <summary>
        /// True while ApplyProcessFilters edits the collection, so that selection changes the grid
        /// raises during that time are ignored.
        /// </summary>
        private bool _isRefreshingProcesses;
        private CancellationTokenSource? _searchDebounceCts;
        private readonly ObservableCollection<ProcessItemModel> _displayProcesses = new();

        // Shimmer fade control and container visibility tracking
        private bool _isFirstLoad = true;
        private TextBlock? _topCpuEmptyMsg;
        private TextBlock? _topRamEmptyMsg;
        /// <summary>
        /// Group names the user has expanded, compared case-insensitively. They are kept by name
        /// because group rows are rebuilt on every refresh.
        /// </summary>
        private readonly HashSet<string> _expandedGroupNames = new(StringComparer.OrdinalIgnoreCase);
        private readonly DispatcherTimer _processAutoRefreshTimer = new();
        /// <summary>
        /// Holds a single permit: a refresh that starts while another is running returns at once
        /// instead of waiting.
        /// </summary>
        private readonly SemaphoreSlim _refreshGate = new(1, 1);

        private readonly List<TopAppRowVisual> _topCpuVisuals = new();
        private readonly List<TopAppRowVisual> _topRamVisuals = new();
        /// <summary>
        /// The top-app row visuals are built on the first render and reused afterwards, so each
        /// refresh only updates them.
        /// </summary>
        private bool _topVisualsInitialized;

        public PerformancePage()
        {
            InitializeComponent();
            // Bound once; later refreshes change this collection instead of replacing ItemsSource.
            GridProcesses.ItemsSource = _displayProcesses;

            _processAutoRefreshTimer.Interval = TimeSpan.FromSeconds(2);
            _processAutoRefreshTimer.Tick += (s, e) =>
            {
                // Ticks do nothing while the page is hidden, even if navigation has not stopped
                // the timer.
                if (this.Visibility == Visibility.Visible)
                {
                    _ = RefreshProcessesAsync();
                }
            };
        }

        public void Initialize(IMainWindowHost host, SystemPerformanceEngine perfEngine)
        {
            _host = host;
            _perfEngine = perfEngine;
        }

        public void UpdateBadges(string cpuFormatted, string ramFormatted)
        {
            if (TxtTaskCpuBadge != null) TxtTaskCpuBadge.Text = cpuFormatted;
            if (TxtTaskRamBadge != null) TxtTaskRamBadge.Text = ramFormatted;
        }

        public void OnNavigatedTo()
        {
            _processAutoRefreshTimer.Start();
            _ = RefreshProcessesAsync();
        }

        public void OnNavigatedFrom()
        {
            _processAutoRefreshTimer.Stop();
        }

        private void BtnRefreshTasks_Click(object sender, RoutedEventArgs e)
        {
            _ = RefreshProcessesAsync();
        }

        private void ChkGroupProcesses_Changed(object sender, RoutedEventArgs e)
        {
            _ = RefreshProcessesAsync();
        }

        public async Task RefreshProcessesAsync()
        {
            // Before Initialize there is no engine, and the call returns without refreshing.
            if (_perfEngine == null) return;
            if (!await _refreshGate.WaitAsync(0)) return;

            try
            {
                // This method is also started from pool threads after a kill, so the checkbox is
                // read through Dispatcher.Invoke.
                bool groupApps = Dispatcher.Invoke(() => ChkGroupProcesses?.IsChecked == true);

                // Process enumeration and icon extraction run here, off the UI thread.
                var list = await Task.Run(() =>
                {
                    return groupApps ? _perfEngine.GetGroupedProcessList() : _perfEngine.GetProcessList();
                });

                _cachedProcesses = list;

                // Runs at Background priority so input and rendering go first. Because this is
                // awaited, the gate stays held until the UI update has finished.
                await Dispatcher.InvokeAsync(() =>
                {
                    ApplyProcessFilters();
                    RenderTopPerformanceCharts(list);

                    // On the first data only, the shimmer placeholders are hidden and the real
                    // containers are shown.
                    if (_isFirstLoad)
                    {
                        _isFirstLoad = false;
                        if (PanelProcessesShimmer != null)
                            PanelProcessesShimmer.Visibility = Visibility.Collapsed;
                        if (ShimmerTopCpu != null)
                            ShimmerTopCpu.Visibility = Visibility.Collapsed;
                        if (ContainerTopCpuApps != null)
                            ContainerTopCpuApps.Visibility = Visibility.Visible;
                        if (ShimmerTopRam != null)
                            ShimmerTopRam.Visibility = Visibility.Collapsed;
                        if (ContainerTopRamApps != null)
                            ContainerTopRamApps.Visibility = Visibility.Visible;
                    }
                }, DispatcherPriority.Background);
            }
            finally
            {
                // Released in finally, so an exception from the engine or the UI work cannot block
                // every later refresh.
                _refreshGate.Release();
            }
        }

        public void RefreshProcesses()
        {
            _ = RefreshProcessesAsync();
        }

        private void TxtSearchProcess_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each keystroke cancels the pending pass and starts a new 180 ms wait. Typing "chr"
            // quickly therefore produces one filter pass, after the last key.
            _searchDebounceCts?.Cancel();
            _searchDebounceCts = new CancellationTokenSource();
            var token = _searchDebounceCts.Token;

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(180, token);
                    // A cancel can arrive just after the delay completes, so the token is checked
                    // again before filtering.
                    if (!token.IsCancellationRequested)
                    {
                        Dispatcher.Invoke(() => ApplyProcessFilters());
                    }
                }
                catch (OperationCanceledException) { }
            }, token);
        }

        private void ComboProcessFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyProcessFilters();
        }

        private void ApplyProcessFilters()
        {
            if (GridProcesses == null || _cachedProcesses == null) return;

            _isRefreshingProcesses = true;
            try
            {
                string query = TxtSearchProcess?.Text?.Trim() ?? string.Empty;
                int filterIndex = ComboProcessFilter?.SelectedIndex ?? 0;
                bool isGroupedMode = ChkGroupProcesses?.IsChecked == true;

                IEnumerable<ProcessItemModel> filtered = _cachedProcesses.AsEnumerable();

                if (!string.IsNullOrEmpty(query))
                {
                    // Matches names case-insensitively anywhere, or any PID whose digits contain
                    // the query; "12" matches PID 4120.
                    filtered = filtered.Where(p => p.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                                                || p.Id.ToString().Contains(query));
                }

                // Index 0 keeps everything, 1 keeps rows at 100 MB or more, 2 keeps rows at 2% CPU
                // or more, and 3 keeps the first 50 in memory order. In grouped mode these tests
                // apply to group totals.
                switch (filterIndex)
                {
                    case 1:
                        filtered = filtered.Where(p => p.MemoryMb >= 100);
                        break;
                    case 2:
                        filtered = filtered.Where(p => p.CpuPercent >= 2.0);
                        break;
                    case 3:
                        filtered = filtered.Take(50);
                        break;
                }

                var flatFiltered = new List<ProcessItemModel>();
                foreach (var p in filtered)
                {
                    // Only top-level rows pass through the filters. The children of an expanded
                    // group are added right after it without filtering, and IsExpanded is restored
                    // from the name set because fresh group rows arrive collapsed.
                    if (isGroupedMode && p.IsGroup)
                    {
                        bool expanded = _expandedGroupNames.Contains(p.Name);
                        p.IsExpanded = expanded;
                        flatFiltered.Add(p);
                        if (expanded && p.Children.Count > 0)
                        {
                            flatFiltered.AddRange(p.Children);
                        }
                    }
                    else
                    {
                        flatFiltered.Add(p);
                    }
                }

                // Keys are "c_" plus the PID for children, "g_" plus the lower-cased name for
                // groups, and "p_" plus the PID for single rows. A child and a plain row with the
                // same PID therefore never share a row object. GridProcesses_SelectionChanged
                // builds the same key, and the two must stay in step.
                Func<ProcessItemModel, string> getKey = p => p.IsChild ? $"c_{p.Id}" : p.IsGroup ? "g_" + p.Name.ToLowerInvariant() : $"p_{p.Id}";

                if (_displayProcesses.Count == 0)
                {
                    foreach (var item in flatFiltered)
                    {
                        _displayProcesses.Add(item);
                    }
                }
                else
                {
                    var newKeys = flatFiltered.Select(getKey).ToList();
                    var oldKeys = _displayProcesses.Select(getKey).ToList();

                    // When the keys and their order are unchanged, values are only copied onto the
                    // existing rows. The collection is not touched, so it raises no add, remove or
                    // move events.
                    if (newKeys.SequenceEqual(oldKeys))
                    {
                        for (int i = 0; i < flatFiltered.Count; i++)
                        {
                            var dst = _displayProcesses[i];
                            var src = flatFiltered[i];
                            dst.MemoryMb = src.MemoryMb;
                            dst.CpuPercent = src.CpuPercent;
                            dst.ThreadCount = src.ThreadCount;
                            dst.InstanceCount = src.InstanceCount;
                            dst.Status = src.Status;
                            dst.IsExpanded = src.IsExpanded;
                            dst.GroupPids = src.GroupPids;
                            dst.Children = src.Children;
                            // The icon and path are filled in only when missing and never cleared,
                            // so a row keeps its icon even if a later read could not get the path.
                            if (src.AppIcon != null && dst.AppIcon == null) dst.AppIcon = src.AppIcon;
                            if (!string.IsNullOrEmpty(src.FilePath) && string.IsNullOrEmpty(dst.FilePath)) dst.FilePath = src.FilePath;
                        }
                    }
                    else
                    {
                        // Otherwise the rows are merged: drop rows whose keys are gone, then walk
                        // the new order, moving reused rows and inserting new ones. With old [p_1,
                        // p_2, p_3] and new [p_3, p_1, p_4], p_2 is removed giving [p_1, p_3], p_3
                        // moves to 0, p_1 stays at 1, and p_4 is appended.
                        var oldMap = new Dictionary<string, ProcessItemModel>();
                        foreach (var p in _displayProcesses)
                        {
                            string key = getKey(p);
                            // If keys repeat, only the first row with that key is mapped.
                            if (!oldMap.ContainsKey(key)) oldMap[key] = p;
                        }

                        var newKeySet = new HashSet<string>(flatFiltered.Select(getKey));

                        // Walking backwards keeps the indexes of the rows still to be checked
                        // valid while items are removed.
                        for (int i = _displayProcesses.Count - 1; i >= 0; i--)
                        {
                            if (!newKeySet.Contains(getKey(_displayProcesses[i])))
                            {
                                _displayProcesses.RemoveAt(i);
                            }
                        }

                        for (int i = 0; i < flatFiltered.Count; i++)
                        {
                            var newItem = flatFiltered[i];
                            string key = getKey(newItem);

                            if (oldMap.TryGetValue(key, out var existing))
                            {
                                existing.MemoryMb = newItem.MemoryMb;
                                existing.CpuPercent = newItem.CpuPercent;
                                existing.ThreadCount = newItem.ThreadCount;
                                existing.InstanceCount = newItem.InstanceCount;
                                existing.Status = newItem.Status;
                                existing.IsExpanded = newItem.IsExpanded;
                                existing.GroupPids = newItem.GroupPids;
                                existing.Children = newItem.Children;
                                if (newItem.AppIcon != null && existing.AppIcon == null) existing.AppIcon = newItem.AppIcon;
                                if (!string.IsNullOrEmpty(newItem.FilePath) && string.IsNullOrEmpty(existing.FilePath)) existing.FilePath = newItem.FilePath;

                                int currentIndex = _displayProcesses.IndexOf(existing);
                                if (currentIndex != i && currentIndex >= 0)
                                {
                                    _displayProcesses.Move(currentIndex, i);
                                }
                            }
                            else
                            {
                                // By this point every index below i already holds its final row,
                                // so inserting at i keeps the new order. Past the end, the row is
                                // appended.
                                if (i < _displayProcesses.Count)
                                {
                                    _displayProcesses.Insert(i, newItem);
                                }
                                else
                                {
                                    _displayProcesses.Add(newItem);
                                }
                            }
                        }
                    }
                }

                // Reselects the remembered row by key, or clears the selection and the details
                // panel if that row is gone. _isRefreshingProcesses is still true here, so setting
                // SelectedItem does not re-enter the selection handler.
                if (!string.IsNullOrEmpty(_selectedProcessKey))
                {
                    var match = _displayProcesses.FirstOrDefault(x => getKey(x) == _selectedProcessKey);
                    if (match != null)
                    {
                        _selectedProcess = match;
                        GridProcesses.SelectedItem = match;
                        UpdateSelectedProcessUi(match);
                    }
                    else
                    {
                        _selectedProcess = null;
                        _selectedProcessKey = null;
                        UpdateSelectedProcessUi(null);
                    }
                }
            }
            finally
            {
                _isRefreshingProcesses = false;
            }
        }

        private void BtnToggleGroupExpand_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the group by name and re-runs only the filter pass on the cached list,
            // without fetching processes again.
            if (sender is FrameworkElement fe && fe.DataContext is ProcessItemModel item && item.IsGroup)
            {
                if (_expandedGroupNames.Contains(item.Name))
                    _expandedGroupNames.Remove(item.Name);
                else
                    _expandedGroupNames.Add(item.Name);

                ApplyProcessFilters();
            }
        }

        private void GridProcesses_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click toggles expansion in the same way, but only for group rows.
            if (GridProcesses.SelectedItem is ProcessItemModel selected && selected.IsGroup)
            {
                if (_expandedGroupNames.Contains(selected.Name))
                    _expandedGroupNames.Remove(selected.Name);
                else
                    _expandedGroupNames.Add(selected.Name);

                ApplyProcessFilters();
            }
        }

        private void RenderTopPerformanceCharts(List<ProcessItemModel> processes)
        {
            if (ContainerTopCpuApps == null || ContainerTopRamApps == null) return;

            // Built once: each panel gets an empty-state message plus three hidden rows.
            if (!_topVisualsInitialized)
            {
                ContainerTopCpuApps.Children.Clear();
                _topCpuEmptyMsg = new TextBlock
                {
                    Text = "CPU workload is normal across all processes.",
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139))
                };
                ContainerTopCpuApps.Children.Add(_topCpuEmptyMsg);

                for (int i = 0; i < 3; i++)
                {
                    var visual = new TopAppRowVisual(isCpu: true, this);
                    visual.Root.Visibility = Visibility.Collapsed;
                    _topCpuVisuals.Add(visual);
                    ContainerTopCpuApps.Children.Add(visual.Root);
                }

                ContainerTopRamApps.Children.Clear();
                _topRamEmptyMsg = new TextBlock
                {
                    Text = "Memory allocation is balanced.",
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139))
                };
                ContainerTopRamApps.Children.Add(_topRamEmptyMsg);

                for (int i = 0; i < 3; i++)
                {
                    var visual = new TopAppRowVisual(isCpu: false, this);
                    visual.Root.Visibility = Visibility.Collapsed;
                    _topRamVisuals.Add(visual);
                    ContainerTopRamApps.Children.Add(visual.Root);
                }

                _topVisualsInitialized = true;
            }

            // Takes the top three above 0.05% CPU. In grouped mode these are group totals.
            var topCpu = processes
                .Where(p => p.CpuPercent > 0.05)
                .OrderByDescending(p => p.CpuPercent)
                .Take(3)
                .ToList();

            if (topCpu.Count == 0)
            {
                if (_topCpuEmptyMsg != null) _topCpuEmptyMsg.Visibility = Visibility.Visible;
                foreach (var visual in _topCpuVisuals)
                {
                    visual.Root.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                if (_topCpuEmptyMsg != null) _topCpuEmptyMsg.Visibility = Visibility.Collapsed;
                // The scale has a floor of 10%: a top value of 4% draws at 0.4 of the bar, while
                // anything at 10% or more fills the bar for the leading row.
                double maxCpu = Math.Max(10.0, topCpu.Max(p => p.CpuPercent));

                for (int i = 0; i < _topCpuVisuals.Count; i++)
                {
                    if (i < topCpu.Count)
                    {
                        _topCpuVisuals[i].Update(topCpu[i], maxCpu, isCpu: true);
                    }
                    else
                    {
                        _topCpuVisuals[i].Root.Visibility = Visibility.Collapsed;
                    }
                }
            }

            // Takes the top three above 10 MB.
            var topRam = processes
                .Where(p => p.MemoryMb > 10.0)
                .OrderByDescending(p => p.MemoryMb)
                .Take(3)
                .ToList();

            if (topRam.Count == 0)
            {
                if (_topRamEmptyMsg != null) _topRamEmptyMsg.Visibility = Visibility.Visible;
                foreach (var visual in _topRamVisuals)
                {
                    visual.Root.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                if (_topRamEmptyMsg != null) _topRamEmptyMsg.Visibility = Visibility.Collapsed;
                // The scale has a floor of 200 MB: a top value of 150 MB draws at 0.75, while 200
                // MB or more fills the bar.
                double maxRam = Math.Max(200.0, topRam.Max(p => p.MemoryMb));

                for (int i = 0; i < _topRamVisuals.Count; i++)
                {
                    if (i < topRam.Count)
                    {
                        _topRamVisuals[i].Update(topRam[i], maxRam, isCpu: false);
                    }
                    else
                    {
                        _topRamVisuals[i].Root.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

        private void GridProcesses_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (PerformanceScroller != null)
            {
                // The wheel over the grid scrolls the page's outer scroller at 0.75 of the delta,
                // so one notch of 120 moves 90 px. Marking it handled stops the grid from
                // scrolling itself.
                PerformanceScroller.ScrollToVerticalOffset(PerformanceScroller.VerticalOffset - e.Delta * 0.75);
                e.Handled = true;
            }
        }

        private void GridProcesses_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Removals and moves during merging can change the grid's selection. Ignoring those
            // changes keeps the remembered key intact.
            if (_isRefreshingProcesses) return;
            if (GridProcesses == null || TxtSelectedProcessLabel == null || BtnKillProcess == null) return;

            if (GridProcesses.SelectedItem is ProcessItemModel item)
            {
                _selectedProcess = item;
                _selectedProcessKey = item.IsChild ? $"c_{item.Id}" : item.IsGroup ? "g_" + item.Name.ToLowerInvariant() : $"p_{item.Id}";
                UpdateSelectedProcessUi(item);
            }
            else
            {
                _selectedProcess = null;
                _selectedProcessKey = null;
                UpdateSelectedProcessUi(null);
            }
        }

        private void UpdateSelectedProcessUi(ProcessItemModel? item)
        {
            if (item != null)
            {
                // Group rows show the name with its count; single rows show the name and PID.
                string details = item.IsGroup
                    ? $"{item.DisplayName} - {item.FormattedMemory} RAM | {item.FormattedCpu} CPU"
                    : $"{item.Name} (PID: {item.Id}) - {item.FormattedMemory} RAM | {item.FormattedCpu} CPU";

                if (TxtSelectedProcessLabel != null) TxtSelectedProcessLabel.Text = details;
                if (BtnKillProcess != null)
                {
                    BtnKillProcess.Visibility = Visibility.Visible;
                    BtnKillProcess.IsEnabled = true;
                }
                if (BtnToolbarKillProcess != null)
                {
                    BtnToolbarKillProcess.Visibility = Visibility.Visible;
                    BtnToolbarKillProcess.IsEnabled = true;
                }
            }
            else
            {
                if (TxtSelectedProcessLabel != null) TxtSelectedProcessLabel.Text = "None (select a row above or right-click to manage)";
                if (BtnKillProcess != null)
                {
                    BtnKillProcess.Visibility = Visibility.Collapsed;
                    BtnKillProcess.IsEnabled = false;
                }
                if (BtnToolbarKillProcess != null)
                {
                    BtnToolbarKillProcess.Visibility = Visibility.Collapsed;
                    BtnToolbarKillProcess.IsEnabled = false;
                }
            }
        }

        private async void BtnKillProcess_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedProcess == null) return;
            await TerminateProcessModelAsync(_selectedProcess);
        }

        private async Task TerminateProcessModelAsync(ProcessItemModel item)
        {
            if (_perfEngine == null || _host == null) return;

            string title = "Confirm End Task";
            string message = item.IsGroup
                ? $"End all {item.InstanceCount} running instances of '{item.Name}'?\nUnsaved data in these applications may be lost."
                : $"End process '{item.Name}' (PID: {item.Id})?\nUnsaved data in this application may be lost.";

            // Nothing is ended unless the user confirms in the host's modal.
            bool confirm = await _host.ShowConfirmModalAsync(
                title,
                message,
                "End Task",
                "Cancel",
                "warning");

            if (!confirm) return;

            // A group ends every PID in GroupPids. Success is reported if at least one instance
            // ended, even when others failed, and only the last failure message reaches the
            // failure dialog.
            if (item.IsGroup && item.GroupPids.Count > 0)
            {
                var result = _perfEngine.KillProcessGroup(item.GroupPids);
                int killed = result.Killed;
                string sampleError = result.ErrorMessage;

                if (killed > 0)
                {
                    await _host.ShowAlertModalAsync(
                        "Tasks Terminated",
                        $"Successfully ended {killed} process instances of '{item.Name}'.",
                        "success");
                    // Started on a pool thread. If a refresh is already running, the gate drops
                    // this one.
                    _ = Task.Run(() => RefreshProcesses());
                }
                else
                {
                    await _host.ShowAlertModalAsync(
                        "Permission Denied",
                        $"Failed to end tasks for '{item.Name}'. Windows protected system processes require elevated Administrator privileges.",
                        "shield",
                        sampleError,
                        isHtml: true);
                }
            }
            else
            {
                if (_perfEngine.KillProcess(item.Id, out string errorMsg))
                {
                    await _host.ShowAlertModalAsync(
                        "Process Terminated",
                        $"Successfully ended process '{item.Name}'.",
                        "success");
                    _ = Task.Run(() => RefreshProcesses());
                }
                else
                {
                    await _host.ShowAlertModalAsync(
                        "Permission Denied",
                        $"Unable to terminate '{item.Name}'. This process requires elevated Administrator privileges.",
                        "shield",
                        errorMsg,
                        isHtml: true);
                }
            }
        }

        private async void MenuEndTask_Click(object sender, RoutedEventArgs e)
        {
            if (GridProcesses.SelectedItem is ProcessItemModel item)
            {
                await TerminateProcessModelAsync(item);
            }
        }

        private async void MenuOpenLocation_Click(object sender, RoutedEventArgs e)
        {
            // Needs an existing file path. Rows whose module path could not be read have an empty
            // FilePath and get the notice instead.
            if (GridProcesses.SelectedItem is ProcessItemModel item
                && !string.IsNullOrWhiteSpace(item.FilePath)
                && System.IO.File.Exists(item.FilePath))
            {
                try
                {
                    // Explorer's /select switch opens the folder with the file highlighted. The
                    // path is quoted so that spaces survive.
                    System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{item.FilePath}\"");
                }
                catch (Exception ex)
                {
                    if (_host != null)
                    {
                        await _host.ShowAlertModalAsync(
                            "Error",
                            $"Could not open location: {ex.Message}",
                            "error");
                    }
                }
            }
            else
            {
                if (_host != null)
                {
                    await _host.ShowAlertModalAsync(
                        "Notice",
                        "Process executable path is protected or unavailable.",
                        "info");
                }
            }
        }

        private void MenuCopyName_Click(object sender, RoutedEventArgs e)
        {
            if (GridProcesses.SelectedItem is ProcessItemModel item)
            {
                try
                {
                    Clipboard.SetText(item.Name);
                }
                catch { }
            }
        }

        private void MenuSearchOnline_Click(object sender, RoutedEventArgs e)
        {
            if (GridProcesses.SelectedItem is ProcessItemModel item)
            {
                try
                {
                    // The name plus a fixed suffix is escaped before going into the query string.
                    // UseShellExecute hands the URL to the default browser.
                    string url = $"https://www.google.com/search?q={Uri.EscapeDataString(item.Name + " process Windows")}";
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                }
                catch { }
            }
        }

        /// <summary>
        /// One row of a top-app panel: an icon and name, a bar inside a track, and the value text,
        /// laid out in three columns.
        /// </summary>
        private sealed class TopAppRowVisual
        {
            public Grid Root { get; }
            public Image Icon { get; }
            public TextBlock Name { get; }
            public Border BarFill { get; }
            public TextBlock Value { get; }

            public TopAppRowVisual(bool isCpu, UserControl parent)
            {
                Root = new Grid { Margin = new Thickness(0, 3, 0, 5) };
                Root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(145) });
                Root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // The value column is 55 px for CPU and 70 px for RAM, which leaves room for text
                // such as "1234.5 MB".
                Root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(isCpu ? 55 : 70) });

                var namePanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                Icon = new Image { Width = 16, Height = 16, Margin = new Thickness(0, 0, 6, 0) };
                namePanel.Children.Add(Icon);

                Name = new TextBlock { FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
                Name.SetResourceReference(TextBlock.ForegroundProperty, "ThemeTextPrimary");
                namePanel.Children.Add(Name);

                Grid.SetColumn(namePanel, 0);

                var trackBar = new Border { Height = 9, CornerRadius = new CornerRadius(4.5), Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
                trackBar.SetResourceReference(Border.BackgroundProperty, "ThemeControlBorder");

                var fillBrush = new SolidColorBrush(isCpu ? Color.FromRgb(56, 189, 248) : Color.FromRgb(14, 165, 233));
                fillBrush.Freeze();
                BarFill = new Border { Background = fillBrush, Height = 9, CornerRadius = new CornerRadius(4.5), HorizontalAlignment = HorizontalAlignment.Left };
                trackBar.Child = BarFill;

                Grid.SetColumn(trackBar, 1);

                var valueBrush = new SolidColorBrush(Color.FromRgb(56, 189, 248));
                valueBrush.Freeze();
                Value = new TextBlock { FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = valueBrush, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(Value, 2);

                Root.Children.Add(namePanel);
                Root.Children.Add(trackBar);
                Root.Children.Add(Value);
            }

            public void Update(ProcessItemModel app, double maxVal, bool isCpu)
            {
                Icon.Source = app.AppIcon;
                Icon.Visibility = app.AppIcon != null ? Visibility.Visible : Visibility.Collapsed;

                Name.Text = app.DisplayName;

                double rawProgress = isCpu ? app.CpuPercent : app.MemoryMb;
                // The ratio is clamped to 0.05..1, and the width is ratio × 150 px, never below 8
                // px. For example, 150 MB against 200 gives 112.5 px, while 2 MB against 200 gives
                // 0.01, which clamps to 0.05, giving 7.5 and then 8 px.
                double progress = Math.Clamp(rawProgress / maxVal, 0.05, 1.0);
                BarFill.Width = Math.Max(8, progress * 150);
                Value.Text = isCpu ? app.FormattedCpu : app.FormattedMemory;

                Root.Visibility = Visibility.Visible;
            }
        }
    }
}
