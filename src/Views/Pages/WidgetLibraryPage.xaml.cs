/*
 * Shows eleven widget cards and highlights the selected one through its card border, background,
 * badge and apply button. The selection comes from the host's settings when the page loads or is
 * navigated to, or from a card or apply-button click, which redraws the highlight locally and then
 * asks the host to select that widget. The card, badge and button lists are refilled in matching
 * order on each load, so index i in every list refers to the same widget. The page holds the
 * shared network monitor service from load to unload and redraws the highlight when the theme
 * changes.
 */
using SpeedMonitor.Helpers;
using SpeedMonitor.Widgets;
using SpeedMonitor.Widgets.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace SpeedMonitor.Views.Pages
{
    public partial class WidgetLibraryPage : UserControl, IPageLifecycle
    {
        private IMainWindowHost? _host;
        /// <summary>
        /// Last index passed to SetActiveWidgetUI, reused for the theme-change redraw and by the
        /// center button.
        /// </summary>
        private int _currentActiveIndex;

        /// <summary>
        /// Parallel lists indexed by widget number, filled in Loaded rather than in the
        /// constructor.
        /// </summary>
        private readonly List<Border> _cards = new();
        private readonly List<Border> _badges = new();
        private readonly List<Button> _applyBtns = new();

        /// <summary>
        /// Falls back to a solid blue when the lookup finds no Brush, either because the key is
        /// missing or because the value is not a brush.
        /// </summary>
        private Brush GetActiveBorderBrush()
        {
            var brush = this.TryFindResource("BrandGradientH") as Brush;
            if (brush == null)
            {
                brush = new SolidColorBrush(Color.FromRgb(26, 117, 255));
            }
            return brush;
        }

        private Brush GetInactiveBorderBrush()
        {
            var brush = this.TryFindResource("ThemeCardBorder") as Brush;
            if (brush == null)
            {
                brush = new SolidColorBrush(Color.FromRgb(226, 232, 240));
            }
            return brush;
        }

        /// <summary>
        /// Not taken from resources; uses the border fallback's blue at alpha 28 in dark theme and
        /// 16 in light, giving only a faint tint.
        /// </summary>
        private Brush GetActiveBgBrush()
        {
            if (ThemeManager.IsDarkTheme)
            {
                return new SolidColorBrush(Color.FromArgb(28, 26, 117, 255));
            }
            return new SolidColorBrush(Color.FromArgb(16, 26, 117, 255));
        }

        private Brush GetInactiveBgBrush()
        {
            var brush = this.TryFindResource("ThemeCardBg") as Brush;
            if (brush == null)
            {
                brush = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            }
            return brush;
        }

        public WidgetLibraryPage()
        {
            InitializeComponent();
            Loaded += WidgetLibraryPage_Loaded;
            // Balances the Acquire call made in Loaded, so each load and unload pair holds the
            // service once.
            Unloaded += (s, e) => NetworkMonitorService.Instance.Release();

            ThemeManager.ThemeChanged += (isDark) =>
            {
                // Goes through the dispatcher so the redraw runs on the UI thread, and reuses the
                // stored index instead of re-reading settings.
                Dispatcher.InvokeAsync(() => SetActiveWidgetUI(_currentActiveIndex));
            };
        }

        public void Initialize(IMainWindowHost host)
        {
            _host = host;
        }

        private void WidgetLibraryPage_Loaded(object sender, RoutedEventArgs e)
        {
            // The shared monitor service is acquired every time the page is loaded and released
            // when it is unloaded.
            NetworkMonitorService.Instance.Acquire();

            // Loaded can fire more than once; without clearing, the lists would grow and each card
            // would be restyled repeatedly.
            _cards.Clear();
            _badges.Clear();
            _applyBtns.Clear();

            _cards.AddRange(new[] { CardWidget0, CardWidget1, CardWidget2, CardWidget3, CardWidget4, CardWidget5, CardWidget6, CardWidget7, CardWidget8, CardWidget9, CardWidget10 });
            _badges.AddRange(new[] { BadgeActive0, BadgeActive1, BadgeActive2, BadgeActive3, BadgeActive4, BadgeActive5, BadgeActive6, BadgeActive7, BadgeActive8, BadgeActive9, BadgeActive10 });
            _applyBtns.AddRange(new[] { BtnApply0, BtnApply1, BtnApply2, BtnApply3, BtnApply4, BtnApply5, BtnApply6, BtnApply7, BtnApply8, BtnApply9, BtnApply10 });

            // With no host or settings yet, the first widget is shown as active.
            if (_host?.CurrentSettings != null)
            {
                SetActiveWidgetUI(_host.CurrentSettings.SelectedWidgetIndex);
            }
            else
            {
                SetActiveWidgetUI(0);
            }
        }

        public void OnNavigatedTo()
        {
            if (_host?.CurrentSettings != null)
            {
                SetActiveWidgetUI(_host.CurrentSettings.SelectedWidgetIndex);
            }
        }

        public void OnNavigatedFrom()
        {
        }

        /// <summary>
        /// Restyles every card rather than only the old and new active ones, so any call acts as a
        /// full redraw. For an index outside 0 to 10, no card matches and all eleven are drawn
        /// inactive.
        /// </summary>
        public void SetActiveWidgetUI(int activeIndex)
        {
            _currentActiveIndex = activeIndex;
            var activeWidget = WidgetCatalog.GetByIndex(activeIndex);
            if (TxtActiveWidgetName != null)
            {
                TxtActiveWidgetName.Text = $"{activeWidget.NumberPrefix} {activeWidget.Title}";
            }

            var activeBtnStyle = this.TryFindResource("WidgetActiveBtn") as Style;
            var actionBtnStyle = this.TryFindResource("WidgetActionBtn") as Style;

            for (int i = 0; i < _cards.Count; i++)
            {
                bool isActive = (i == activeIndex);

                if (i < _badges.Count && _badges[i] != null)
                {
                    _badges[i].Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;
                }

                if (i < _cards.Count && _cards[i] != null)
                {
                    // The brush getters run for every card on each redraw, and the active
                    // background is a new brush each time.
                    _cards[i].BorderBrush = isActive ? GetActiveBorderBrush() : GetInactiveBorderBrush();
                    _cards[i].BorderThickness = isActive ? new Thickness(1.5) : new Thickness(1);
                    _cards[i].Background = isActive ? GetActiveBgBrush() : GetInactiveBgBrush();
                }

                if (i < _applyBtns.Count && _applyBtns[i] != null)
                {
                    // Index 10 uses taskbar wording: activeIndex 10 gives "Docked", while
                    // activeIndex 3 leaves button 10 reading "Dock to Taskbar" and button 3
                    // reading "Active".
                    bool isDock = (i == 10);
                    _applyBtns[i].Content = isActive ? (isDock ? "Docked" : "Active") : (isDock ? "Dock to Taskbar" : "Apply to Desktop");
                    
                    // Clear local value overrides so the style triggers can execute
                    _applyBtns[i].ClearValue(Control.BackgroundProperty);
                    _applyBtns[i].ClearValue(Control.BorderBrushProperty);
                    _applyBtns[i].ClearValue(Control.ForegroundProperty);
                    
                    // Swap styles to ensure the triggers are fully active
                    if (isActive && activeBtnStyle != null)
                    {
                        _applyBtns[i].Style = activeBtnStyle;
                    }
                    else if (actionBtnStyle != null)
                    {
                        _applyBtns[i].Style = actionBtnStyle;
                    }
                }
            }
        }

        private void Card_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only a string Tag holding an integer counts as a widget index; any other tag is
            // ignored.
            if (sender is Border border && border.Tag is string s && int.TryParse(s, out int index))
            {
                SetActiveWidgetUI(index);
                _host?.RequestSelectWidget(index);
            }
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            // Set before parsing, so the routed Click stops bubbling to ancestor handlers even
            // when the tag is not a valid index.
            e.Handled = true;
            if (sender is Button btn && btn.Tag is string s && int.TryParse(s, out int index))
            {
                SetActiveWidgetUI(index);
                _host?.RequestSelectWidget(index);
            }
        }

        private void BtnSetupWizard_Click(object sender, RoutedEventArgs e)
        {
            _host?.OpenStartupWizard();
        }

        private void BtnWidgetSettings_Click(object sender, RoutedEventArgs e)
        {
             _host?.NavigateToSettings(true);
        }

        private void BtnCenterWidget_Click(object sender, RoutedEventArgs e)
        {
            // Re-sends the stored index to the host without changing the highlight.
            _host?.RequestSelectWidget(_currentActiveIndex);
        }
    }
}
