/*
 * Shows the blocked-domain list and lets the user add, preset-block, toggle and remove entries
 * through a UrlBlockerEngine, reporting the total to the hosting window. After each engine action
 * the page calls RefreshBlockedUrls, which re-reads the hosts file into the engine, applies the
 * search and category filters locally, rebinds the grid and updates the counters. Filter edits
 * refresh without re-reading the hosts file. Results and errors appear only through host modals,
 * so until Initialize supplies a host, failures pass silently and removal cannot be confirmed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SpeedMonitor.Models;

namespace SpeedMonitor.Views.Pages
{
    public partial class UrlBlockerPage : UserControl, IPageLifecycle
    {
        /// <summary>
        /// One engine instance per page holds the list that every refresh and action reads and
        /// changes.
        /// </summary>
        private readonly UrlBlockerEngine _urlBlocker = new UrlBlockerEngine();
        private IMainWindowHost? _host;

        public UrlBlockerPage()
        {
            InitializeComponent();
            // Runs before any host is set, so the notification at the end of the refresh is
            // skipped here; Initialize sends it afterwards.
            RefreshBlockedUrls();
        }

        public void Initialize(IMainWindowHost host)
        {
            _host = host;
            // Reports the count already loaded by the constructor's sync, so the host's badge is
            // correct before the first navigation.
            _host?.NotifyBlockedUrlsChanged(_urlBlocker.BlockedCount);
        }

        public void OnNavigatedTo()
        {
            RefreshBlockedUrls();
        }

        public void OnNavigatedFrom()
        {
            // Nothing to clean up
        }

        // ─── DATA REFRESH ─────────────────────────────────────────────────────────

        public void RefreshBlockedUrls(bool syncWithHosts = true)
        {
            // Filter events can fire during InitializeComponent before the named grid is assigned;
            // returning early avoids touching unset elements.
            if (GridBlockedUrls == null) return;

            if (syncWithHosts)
            {
                // Skipped for filter edits so that typing only re-filters the engine's current
                // list and does not re-read the hosts file on each keystroke.
                _urlBlocker.SyncFromHostsFile();
            }

            var items = _urlBlocker.GetItems();

            // Apply filters client-side
            string search = TxtBlockFilterSearch?.Text?.Trim() ?? string.Empty;
            if (!string.IsNullOrEmpty(search))
            {
                // Matches domain or category, ignoring case, so "soc" keeps an entry whose
                // category is "Social Media" even if its domain lacks those letters.
                items = items.Where(x => x.Domain.Contains(search, StringComparison.OrdinalIgnoreCase) || x.Category.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            // With no selection the value defaults to "All Categories", which the next check
            // treats as no category filter.
            string catFilter = (ComboBlockFilterCategory?.SelectedItem as ComboBoxItem)?.Content as string ?? "All Categories";
            if (!string.IsNullOrEmpty(catFilter) && catFilter != "All Categories")
            {
                items = items.Where(x => x.Category.Equals(catFilter, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            // Clearing the source first makes the grid drop its old binding before the new
            // filtered list is attached.
            GridBlockedUrls.ItemsSource = null;
            GridBlockedUrls.ItemsSource = items;

            // The badge and host get the engine's total, not the filtered count, so filtering
            // changes only the "Showing" text.
            int count = _urlBlocker.BlockedCount;
            if (TxtBlockedCounterBadge != null)
            {
                TxtBlockedCounterBadge.Text = count.ToString();
            }

            if (TxtBlockFilterCount != null)
            {
                // One item gives "Showing 1 rule"; three give "Showing 3 rules".
                TxtBlockFilterCount.Text = $"Showing {items.Count} {(items.Count == 1 ? "rule" : "rules")}";
            }

            if (TxtBlockedUrlsEmpty != null)
            {
                // The empty message appears whenever the filtered list is empty, including when
                // filters hide every entry.
                TxtBlockedUrlsEmpty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            _host?.NotifyBlockedUrlsChanged(count);
        }

        private void TxtBlockFilterSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshBlockedUrls(false);
        }

        private void ComboBlockFilterCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshBlockedUrls(false);
        }

        private void BtnSyncHosts_Click(object sender, RoutedEventArgs e)
        {
            RefreshBlockedUrls();
        }

        // ─── ADD & BLOCK ACTIONS ──────────────────────────────────────────────────

        private async void BtnAddBlockUrl_Click(object sender, RoutedEventArgs e)
        {
            // Anything typed is passed to the engine as entered after trimming; no format check
            // happens here.
            string domain = TxtBlockUrlInput.Text.Trim();
            if (string.IsNullOrWhiteSpace(domain))
            {
                if (_host is not null)
                {
                    await _host.ShowAlertModalAsync("Invalid Input", "Please enter a domain or URL to block (e.g. facebook.com, tiktok.com)", "warning", null, false);
                }
                return;
            }

            // Takes the chosen category's text, or "Custom" when nothing is selected.
            string category = (ComboBlockCategory.SelectedItem as ComboBoxItem)?.Content as string ?? "Custom";

            var result = await _urlBlocker.BlockDomainAsync(domain, category);
            // Refreshes with a hosts-file sync whether or not the block succeeded, so the grid
            // reflects what the engine actually has.
            RefreshBlockedUrls();

            if (_host is not null)
            {
                if (result.Success)
                {
                    // The input is cleared only on success, leaving a failed entry in place to
                    // retry.
                    TxtBlockUrlInput.Text = string.Empty;
                    await _host.ShowAlertModalAsync("Domain Blocked", $"Domain '{domain}' blocked successfully across all browsers!", "shield", null, false);
                }
                else
                {
                    if (result.NeedsAdmin)
                    {
                        await _host.ShowAlertModalAsync("Administrator Required", result.Message, "shield", null, true);
                    }
                    else
                    {
                        // The final flag is true when the message mentions "Admin" or "Access
                        // denied", ignoring case, even if NeedsAdmin was false.
                        await _host.ShowAlertModalAsync("Blocking Failed", result.Message, "error", result.Message, result.Message.Contains("Admin", StringComparison.OrdinalIgnoreCase) || result.Message.Contains("Access denied", StringComparison.OrdinalIgnoreCase));
                    }
                }
            }
        }

        private async void BtnPresetBlock_Click(object sender, RoutedEventArgs e)
        {
            // Preset buttons carry their domain in Tag and always use the "Social Media" category.
            if (sender is Button btn && btn.Tag is string domain)
            {
                var result = await _urlBlocker.BlockDomainAsync(domain, "Social Media");
                RefreshBlockedUrls();

                if (_host is not null)
                {
                    if (result.Success)
                    {
                        await _host.ShowAlertModalAsync("Domain Blocked", $"Preset '{domain}' has been blocked successfully!", "shield", null, false);
                    }
                    else
                    {
                        if (result.NeedsAdmin)
                        {
                            await _host.ShowAlertModalAsync("Administrator Required", result.Message, "shield", null, true);
                        }
                        else
                        {
                            await _host.ShowAlertModalAsync("Blocking Failed", result.Message, "error", result.Message, result.Message.Contains("Admin", StringComparison.OrdinalIgnoreCase) || result.Message.Contains("Access denied", StringComparison.OrdinalIgnoreCase));
                        }
                    }
                }
            }
        }

        private async void BtnToggleBlockedUrl_Click(object sender, RoutedEventArgs e)
        {
            // The row's DataContext supplies the entry, so the button acts on the domain of the
            // row it sits in.
            if ((sender as FrameworkElement)?.DataContext is BlockedUrlModel item)
            {
                var result = await _urlBlocker.ToggleBlockAsync(item.Domain);
                RefreshBlockedUrls();

                if (!result.Success && _host is not null)
                {
                    // Only failures are shown; a successful toggle is visible just through the
                    // refreshed grid.
                    await _host.ShowAlertModalAsync("Action Failed", result.Message, "error", null, result.NeedsAdmin || result.Message.Contains("Admin", StringComparison.OrdinalIgnoreCase) || result.Message.Contains("Access denied", StringComparison.OrdinalIgnoreCase));
                }
            }
        }

        private async void BtnRemoveBlockedUrl_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is BlockedUrlModel item)
            {
                // Without a host, confirm stays false and nothing is removed.
                bool confirm = false;
                if (_host is not null)
                {
                    confirm = await _host.ShowConfirmModalAsync("Confirm Removal", $"Remove '{item.Domain}' from the blocklist and restore access?", "Remove", "Cancel", "question", null, false);
                }

                if (confirm)
                {
                    var result = await _urlBlocker.RemoveDomainAsync(item.Domain);
                    RefreshBlockedUrls();

                    if (!result.Success && _host is not null)
                    {
                        await _host.ShowAlertModalAsync("Action Failed", result.Message, "error", null, result.NeedsAdmin || result.Message.Contains("Admin", StringComparison.OrdinalIgnoreCase) || result.Message.Contains("Access denied", StringComparison.OrdinalIgnoreCase));
                    }
                }
            }
        }
    }
}
