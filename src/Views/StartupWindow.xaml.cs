/*
 * Runs a two-step first-run setup window: the user picks one of eleven widget variants on cards,
 * then adjusts advanced options, and every change is written straight into the shared
 * AppSettingsModel. Card clicks raise VariantPreviewChanged, and form edits raise
 * SettingsPreviewChanged, so the caller can preview changes live. Finishing saves the settings,
 * writes the setup registry flags, raises Completed once and closes the window. The network
 * monitor is held from Loaded to Closed, and card styling is reapplied whenever the global theme
 * changes.
 */
namespace SpeedMonitor.Views {
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using SpeedMonitor.Helpers;
    using SpeedMonitor.Models;
    using SpeedMonitor.Widgets.Services;
    
    
    /// <summary>
    /// StartupWindow
    /// </summary>
    public partial class StartupWindow : Window {
        
        /// <summary>
        /// The caller's settings instance, mutated in place by preview handlers and finish buttons
        /// rather than copied, so the caller sees every change.
        /// </summary>
        private readonly AppSettingsModel _settings;
        
        /// <summary>
        /// Index of the highlighted variant card, always a key of _variantCards after construction;
        /// card clicks keep it equal to _settings.SelectedWidgetIndex.
        /// </summary>
        private int _selectedVariantIndex;
        
        /// <summary>
        /// Makes FinishSetup run at most once; a second call returns without saving or raising
        /// Completed again.
        /// </summary>
        private bool _isCompleted;
        
        /// <summary>
        /// Maps each variant index to its card border, its "active" badge and the title shown for
        /// it; UpdateVariantSelectionUI walks this map to restyle all cards.
        /// </summary>
        private readonly Dictionary<int, (Border Card, Border Badge, string Title)> _variantCards = new Dictionary<int, (Border Card, Border Badge, string Title)>();
        
        /// <summary>
        /// Raised once from FinishSetup, after settings are saved and before Close, with the chosen
        /// variant index and the settings.
        /// </summary>
        public event Action<int, AppSettingsModel>? Completed;
        
        /// <summary>
        /// Raised on each card click with the clicked variant index.
        /// </summary>
        public event Action<int>? VariantPreviewChanged;
        
        /// <summary>
        /// Raised after form edits with the same mutated settings instance, not a snapshot.
        /// </summary>
        public event Action<AppSettingsModel>? SettingsPreviewChanged;
        
        public StartupWindow(AppSettingsModel settings) {
            InitializeComponent();
            _settings = settings;
            
            _variantCards[0] = (CardWidget0, BadgeActive0, "01. Pill Compact (Default)");
            _variantCards[1] = (CardWidget1, BadgeActive1, "02. Circle Compact");
            _variantCards[2] = (CardWidget2, BadgeActive2, "03. Minimal Card");
            _variantCards[3] = (CardWidget3, BadgeActive3, "04. Dual Gauge");
            _variantCards[4] = (CardWidget4, BadgeActive4, "05. Glass Bar");
            _variantCards[5] = (CardWidget5, BadgeActive5, "06. Vertical");
            _variantCards[6] = (CardWidget6, BadgeActive6, "07. Ring Compact");
            _variantCards[7] = (CardWidget7, BadgeActive7, "08. Wave Slim");
            _variantCards[8] = (CardWidget8, BadgeActive8, "09. Mini Stats");
            _variantCards[9] = (CardWidget9, BadgeActive9, "10. Dot");
            _variantCards[10] = (CardWidget10, BadgeActive10, "11. Taskbar Meter");
            
            // A negative or unknown stored index falls back to the first card, e.g. -1 or 11 both
            // become 0.
            _selectedVariantIndex = _settings.SelectedWidgetIndex >= 0 ? _settings.SelectedWidgetIndex : 0;
            if (!_variantCards.ContainsKey(_selectedVariantIndex)) {
                _selectedVariantIndex = 0;
            }
            
            // The form is filled before the Click and SelectionChanged handlers below are
            // attached, so loading saved values does not raise preview events.
            SyncHeaderTheme();
            UpdateVariantSelectionUI(_selectedVariantIndex);
            LoadSettingsToForm();
            
            ChkAlwaysOnTop.Click += (s, e) => NotifySettingsPreviewChanged();
            ChkLockPosition.Click += (s, e) => NotifySettingsPreviewChanged();
            ChkShowCpu.Click += (s, e) => NotifySettingsPreviewChanged();
            ChkShowRam.Click += (s, e) => NotifySettingsPreviewChanged();
            ChkShowToday.Click += (s, e) => NotifySettingsPreviewChanged();
            ChkShowLatency.Click += (s, e) => NotifySettingsPreviewChanged();
            ComboDisplayMode.SelectionChanged += (s, e) => NotifySettingsPreviewChanged();
            ComboSpeedUnit.SelectionChanged += (s, e) => NotifySettingsPreviewChanged();
            
            // Acquire on Loaded is paired with Release on Closed, so the network monitor is held
            // for as long as the window is open.
            Loaded += (s, e) => NetworkMonitorService.Instance.Acquire();
            Closed += (s, e) => NetworkMonitorService.Instance.Release();
            
            // Theme brushes are read once in UpdateVariantSelectionUI and assigned directly, not
            // as dynamic resources, so they have to be reapplied when the theme changes.
            // InvokeAsync marshals the call to the UI thread.
            // The static event would keep a closed window alive, so the handler is removed on Closed.
            Action<bool> onThemeChanged = isDark => {
                Dispatcher.InvokeAsync(() => UpdateVariantSelectionUI(_selectedVariantIndex));
            };
            ThemeManager.ThemeChanged += onThemeChanged;
            Closed += (s, e) => ThemeManager.ThemeChanged -= onThemeChanged;
        }
        
        private void SyncHeaderTheme() {
            if (ComboHeaderTheme == null) {
                return;
            }
            
            // The theme is looked up in order: the settings' theme, then the manager's current
            // setting, then the saved theme. Matching against item Tags ignores case, so "dark"
            // selects an item tagged "Dark"; with no match the selection is left unchanged.
            string theme = _settings.Theme ?? ThemeManager.CurrentThemeSetting ?? ThemeManager.GetSavedTheme();
            for (int i = 0; i < ComboHeaderTheme.Items.Count; i++) {
                if (ComboHeaderTheme.Items[i] is ComboBoxItem item
                    && item.Tag is string tag
                    && tag.Equals(theme, StringComparison.OrdinalIgnoreCase)) {
                    ComboHeaderTheme.SelectedIndex = i;
                    return;
                }
            }
        }
        
        private void ComboHeaderTheme_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Applies the theme globally at once and records it in settings; a cleared selection
            // or an item without a string Tag is ignored.
            if (ComboHeaderTheme?.SelectedItem is ComboBoxItem item && item.Tag is string theme) {
                ThemeManager.ApplyTheme(theme);
                _settings.Theme = theme;
            }
        }
        
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // DragMove throws unless the left button is down, so the state is checked first.
            if (e.LeftButton == MouseButtonState.Pressed) {
                DragMove();
            }
        }
        
        private void BtnMinimize_Click(object sender, RoutedEventArgs e) {
            WindowState = WindowState.Minimized;
        }
        
        private void BtnClose_Click(object sender, RoutedEventArgs e) {
            Close();
        }
        
        private void Card_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            // Each card's Tag holds its variant index as text; a missing or non-numeric Tag makes
            // the click do nothing.
            if (sender is Border card && card.Tag != null && int.TryParse(card.Tag.ToString(), out int index)) {
                _selectedVariantIndex = index;
                _settings.SelectedWidgetIndex = index;
                UpdateVariantSelectionUI(index);
                VariantPreviewChanged?.Invoke(index);
            }
        }
        
        private void NotifySettingsPreviewChanged() {
            // Controls can raise events during InitializeComponent, before the constructor assigns
            // _settings, so the method returns early then; the null-conditional control accesses
            // cover the same window.
            if (_settings == null) {
                return;
            }
            
            // IsChecked is a nullable bool; comparing with true turns an indeterminate or null
            // state into false.
            _settings.AlwaysOnTop = ChkAlwaysOnTop?.IsChecked == true;
            _settings.LockPosition = ChkLockPosition?.IsChecked == true;
            _settings.StartWithWindows = ChkStartWithWindows?.IsChecked == true;
            if (SliderOpacity != null) {
                _settings.WindowOpacity = SliderOpacity.Value;
            }
            _settings.WidgetShowCpu = ChkShowCpu?.IsChecked == true;
            _settings.WidgetShowRam = ChkShowRam?.IsChecked == true;
            _settings.WidgetShowTodayUsage = ChkShowToday?.IsChecked == true;
            _settings.WidgetShowLatency = ChkShowLatency?.IsChecked == true;
            
            if (ComboDisplayMode?.SelectedItem is ComboBoxItem modeItem && modeItem.Tag != null) {
                // Tag text picks the mode: "Desktop" and "Hidden" map directly, and any other
                // value falls back to Floating.
                _settings.WidgetDisplayMode = (modeItem.Tag.ToString() ?? "Floating") switch {
                    "Desktop" => WidgetMode.Desktop,
                    "Hidden" => WidgetMode.Hidden,
                    _ => WidgetMode.Floating
                };
            }
            
            if (ComboSpeedUnit?.SelectedItem is ComboBoxItem unitItem && unitItem.Tag != null) {
                // Tag text "2" gives Mbps, "4" gives Megabytes, and anything else gives AutoBytes;
                // the refresh-rate combo is not read here.
                _settings.SpeedDisplayUnit = (unitItem.Tag.ToString() ?? "0") switch {
                    "2" => SpeedUnit.Mbps,
                    "4" => SpeedUnit.Megabytes,
                    _ => SpeedUnit.AutoBytes
                };
            }
            
            SettingsPreviewChanged?.Invoke(_settings);
        }
        
        private void UpdateVariantSelectionUI(int activeIdx) {
            // The accent border is a fixed color, while the other brushes are fetched from
            // resources on every call, so each call picks up the current theme's values.
            var activeBorder = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38BDF8"));
            var activeBackground = (Brush)FindResource("ThemeRowHover");
            var inactiveBorder = (Brush)FindResource("ThemeCardBorder");
            var inactiveBackground = (Brush)FindResource("ThemeCardBg");
            
            // Every card is restyled, not just the old and new ones, so no previous index has to
            // be tracked: the active card gets a 2px accent border and a visible badge, and the
            // rest get 1.5px theme borders with hidden badges.
            foreach (var pair in _variantCards) {
                Border card = pair.Value.Card;
                Border badge = pair.Value.Badge;
                if (pair.Key == activeIdx) {
                    card.BorderBrush = activeBorder;
                    card.BorderThickness = new Thickness(2);
                    card.Background = activeBackground;
                    badge.Visibility = Visibility.Visible;
                } else {
                    card.BorderBrush = inactiveBorder;
                    card.BorderThickness = new Thickness(1.5);
                    card.Background = inactiveBackground;
                    badge.Visibility = Visibility.Collapsed;
                }
            }
            
            // An index with no card leaves the title text as it was.
            if (_variantCards.TryGetValue(activeIdx, out var selected)) {
                TxtSelectedVariantName.Text = selected.Title;
            }
        }
        
        private void LoadSettingsToForm() {
            ChkAlwaysOnTop.IsChecked = _settings.AlwaysOnTop;
            ChkLockPosition.IsChecked = _settings.LockPosition;
            ChkStartWithWindows.IsChecked = _settings.StartWithWindows;
            // Opacity is kept within 0.3 to 1.0, so a stored 0.15 shows as 30%; the percent text
            // truncates, so 0.855 shows 85%.
            SliderOpacity.Value = Math.Clamp(_settings.WindowOpacity, 0.3, 1.0);
            TxtOpacityPercent.Text = $"{(int)(SliderOpacity.Value * 100)}%";
            ChkShowCpu.IsChecked = _settings.WidgetShowCpu;
            ChkShowRam.IsChecked = _settings.WidgetShowRam;
            ChkShowToday.IsChecked = _settings.WidgetShowTodayUsage;
            ChkShowLatency.IsChecked = _settings.WidgetShowLatency;
            
            // Selection is by position, so the display-mode combo items must stay ordered
            // Floating, Desktop, Hidden.
            switch (_settings.WidgetDisplayMode) {
                case WidgetMode.Desktop:
                    ComboDisplayMode.SelectedIndex = 1;
                    break;
                case WidgetMode.Hidden:
                    ComboDisplayMode.SelectedIndex = 2;
                    break;
                default:
                    ComboDisplayMode.SelectedIndex = 0;
                    break;
            }
            
            // Selection is by position: index 0 for auto units, 1 for Mbps and 2 for megabytes,
            // which must match the combo's item order.
            switch (_settings.SpeedDisplayUnit) {
                case SpeedUnit.Megabytes:
                    ComboSpeedUnit.SelectedIndex = 2;
                    break;
                case SpeedUnit.Mbps:
                    ComboSpeedUnit.SelectedIndex = 1;
                    break;
                default:
                    ComboSpeedUnit.SelectedIndex = 0;
                    break;
            }
            
            // The interval is bucketed: 500 ms or less selects index 1, 2000 ms or more selects
            // index 2, and anything between, e.g. 1000 ms, selects index 0.
            if (_settings.RefreshIntervalMs <= 500) {
                ComboRefreshRate.SelectedIndex = 1;
            } else if (_settings.RefreshIntervalMs >= 2000) {
                ComboRefreshRate.SelectedIndex = 2;
            } else {
                ComboRefreshRate.SelectedIndex = 0;
            }
        }
        
        private void SliderOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            if (TxtOpacityPercent != null) {
                TxtOpacityPercent.Text = $"{(int)(e.NewValue * 100)}%";
            }
            // Before the window has loaded, changes come from LoadSettingsToForm filling the form;
            // copying the half-filled form back then would overwrite settings not yet shown.
            if (_settings != null && IsLoaded) {
                _settings.WindowOpacity = e.NewValue;
                NotifySettingsPreviewChanged();
            }
        }
        
        private LinearGradientBrush CreateDashboardAccentGradient() {
            // A horizontal left-to-right gradient; a fresh brush is built on each call.
            var gradient = new LinearGradientBrush {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5)
            };
            gradient.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#4DA6FF"), 0));
            gradient.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#1A75FF"), 1));
            return gradient;
        }
        
        private void BtnGoToAdvanced_Click(object sender, RoutedEventArgs e) {
            // Shows step two and swaps the step indicators, giving step two the accent gradient
            // and bold white text.
            ViewVariantSelection.Visibility = Visibility.Collapsed;
            ViewAdvancedConfig.Visibility = Visibility.Visible;
            
            StepIndicator1.Background = (Brush)FindResource("ThemeControlBg");
            TxtStep1.Foreground = (Brush)FindResource("ThemeTextSecondary");
            TxtStep1.FontWeight = FontWeights.Normal;
            
            StepIndicator2.Background = CreateDashboardAccentGradient();
            TxtStep2.Foreground = Brushes.White;
            TxtStep2.FontWeight = FontWeights.Bold;
        }
        
        private void BtnBackToVariants_Click(object sender, RoutedEventArgs e) {
            // Returns to step one and restores the step indicators to the reverse styling.
            ViewAdvancedConfig.Visibility = Visibility.Collapsed;
            ViewVariantSelection.Visibility = Visibility.Visible;
            
            StepIndicator1.Background = CreateDashboardAccentGradient();
            TxtStep1.Foreground = Brushes.White;
            TxtStep1.FontWeight = FontWeights.Bold;
            
            StepIndicator2.Background = (Brush)FindResource("ThemeControlBg");
            TxtStep2.Foreground = (Brush)FindResource("ThemeTextSecondary");
            TxtStep2.FontWeight = FontWeights.Normal;
        }
        
        private void BtnFinish_Click(object sender, RoutedEventArgs e) {
            // Unlike BtnSaveAndFinish_Click, this does not reread the form: _settings keeps what
            // card clicks and preview handlers already wrote, and RefreshIntervalMs keeps its
            // earlier value.
            FinishSetup();
        }
        
        private void BtnSaveAndFinish_Click(object sender, RoutedEventArgs e) {
            // Every control is read directly, without the null guards used in preview handling,
            // because the window is fully built once a button can be clicked.
            _settings.AlwaysOnTop = ChkAlwaysOnTop.IsChecked == true;
            _settings.LockPosition = ChkLockPosition.IsChecked == true;
            _settings.StartWithWindows = ChkStartWithWindows.IsChecked == true;
            _settings.WindowOpacity = SliderOpacity.Value;
            _settings.WidgetShowCpu = ChkShowCpu.IsChecked == true;
            _settings.WidgetShowRam = ChkShowRam.IsChecked == true;
            _settings.WidgetShowTodayUsage = ChkShowToday.IsChecked == true;
            _settings.WidgetShowLatency = ChkShowLatency.IsChecked == true;
            
            if (ComboDisplayMode.SelectedItem is ComboBoxItem modeItem && modeItem.Tag != null) {
                _settings.WidgetDisplayMode = (modeItem.Tag.ToString() ?? "Floating") switch {
                    "Desktop" => WidgetMode.Desktop,
                    "Hidden" => WidgetMode.Hidden,
                    _ => WidgetMode.Floating
                };
            }
            
            if (ComboSpeedUnit.SelectedItem is ComboBoxItem unitItem && unitItem.Tag != null) {
                _settings.SpeedDisplayUnit = (unitItem.Tag.ToString() ?? "0") switch {
                    "2" => SpeedUnit.Mbps,
                    "4" => SpeedUnit.Megabytes,
                    _ => SpeedUnit.AutoBytes
                };
            }
            
            // The refresh Tag is parsed as milliseconds; a missing or non-numeric Tag leaves the
            // existing interval.
            if (ComboRefreshRate.SelectedItem is ComboBoxItem rateItem
                && rateItem.Tag != null
                && int.TryParse(rateItem.Tag.ToString(), out int intervalMs)) {
                _settings.RefreshIntervalMs = intervalMs;
            }
            
            FinishSetup();
        }
        
        private void FinishSetup() {
            // FinishSetup is reachable from two buttons, so repeated clicks would otherwise save
            // twice and raise Completed twice.
            if (_isCompleted) {
                return;
            }
            _isCompleted = true;
            
            // The selected index is written again here, so settings carry the final choice even if
            // no card was clicked.
            _settings.SelectedWidgetIndex = _selectedVariantIndex;
            _settings.HasCompletedInitialSetup = true;
            // The setup-done flag is recorded in the registry as well as in settings, and the
            // forced-wizard flag is cleared.
            RegistryManager.Set("HasCompletedInitialSetup", 1);
            RegistryManager.Set("ForceSetupWizard", 0);
            _settings.Save();
            
            // Completed fires after saving, so handlers see persisted values; Close then raises
            // Closed, which releases the network monitor and removes the theme handler.
            Completed?.Invoke(_selectedVariantIndex, _settings);
            Close();
        }
        
        protected override void OnClosed(EventArgs e) {
            base.OnClosed(e);
        }
    }
}
