/*
 * Lets the user edit application settings. LoadSettings fills the controls from a settings model
 * and an adapter list and keeps the model in _currentSettings. Choosing a theme radio or moving
 * the opacity slider previews the change at once, through ThemeManager and PreviewOpacityChanged.
 * Save builds a new model from the controls, applies its theme, raises SettingsSaved and closes.
 * Cancel reapplies the theme and opacity from _currentSettings before closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SpeedMonitor.Helpers;
using SpeedMonitor.Models;

namespace SpeedMonitor.Views
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Save copies window position and CompactMode from here because no control edits them, and
        /// Cancel restores the previews from it.
        /// </summary>
        private AppSettingsModel _currentSettings = new AppSettingsModel();
        /// <summary>
        /// Backs ComboAdapter; after LoadSettings its first element is the AUTO entry.
        /// </summary>
        private readonly List<NetworkAdapterModel> _adapters = new();
        /// <summary>
        /// While true, RadioTheme_Checked skips its preview, so loading values into the radios does
        /// not call ThemeManager.
        /// </summary>
        private bool _suppressThemePreview = false;

        public event Action<AppSettingsModel>? SettingsSaved;
        /// <summary>
        /// Raised on each slider change that reaches the text update, and by Cancel with the saved
        /// opacity.
        /// </summary>
        public event Action<double>? PreviewOpacityChanged;

        public SettingsWindow()
        {
            InitializeComponent();
        }

        public void LoadSettings(AppSettingsModel settings, List<NetworkAdapterModel> adapters)
        {
            // Setting a radio's IsChecked below fires RadioTheme_Checked; the flag keeps that from
            // applying the theme while loading.
            _suppressThemePreview = true;

            _currentSettings = settings;
            _adapters.Clear();
            // Inserted first so the fallback _adapters[0] below selects it.
            _adapters.Add(new NetworkAdapterModel { Id = "AUTO", Name = "Auto-Detect Active Adapter", Description = "Dynamically monitors the active connection" });
            _adapters.AddRange(adapters);

            ComboAdapter.ItemsSource = null;
            ComboAdapter.ItemsSource = _adapters;
            // A saved id that matches no listed adapter falls back to the AUTO entry.
            ComboAdapter.SelectedItem = _adapters.FirstOrDefault(a => a.Id == settings.SelectedAdapterId) ?? _adapters[0];

            // Select units
            for (int i = 0; i < ComboUnit.Items.Count; i++)
            {
                // Each item's Tag is parsed as a SpeedUnit name; items whose tag does not parse
                // are skipped.
                if (ComboUnit.Items[i] is ComboBoxItem item && item.Tag is string tag &&
                    Enum.TryParse<SpeedUnit>(tag, out var parsedUnit) && parsedUnit == settings.SpeedDisplayUnit)
                {
                    ComboUnit.SelectedItem = item;
                    break;
                }
            }
            // No match selects the first item.
            if (ComboUnit.SelectedItem == null) ComboUnit.SelectedIndex = 0;

            // Select interval
            for (int i = 0; i < ComboInterval.Items.Count; i++)
            {
                if (ComboInterval.Items[i] is ComboBoxItem item && item.Tag is string tag &&
                    int.TryParse(tag, out int intVal) && intVal == settings.RefreshIntervalMs)
                {
                    ComboInterval.SelectedItem = item;
                    break;
                }
            }
            // No match selects the second item, index 1.
            if (ComboInterval.SelectedItem == null) ComboInterval.SelectedIndex = 1;

            // Theme
            switch (settings.Theme)
            {
                case "Light": RadioThemeLight.IsChecked = true; break;
                case "Dark": RadioThemeDark.IsChecked = true; break;
                // Any other theme value, null included, selects System.
                default: RadioThemeSystem.IsChecked = true; break;
            }

            // This can fire SliderOpacity_ValueChanged, which the theme flag does not suppress, so
            // the opacity preview may be raised during loading.
            SliderOpacity.Value = settings.WindowOpacity;
            // The cast truncates, so 0.855 shows as 85%.
            TxtOpacityPercent.Text = $"{(int)(settings.WindowOpacity * 100)}%";

            ChkAlwaysOnTop.IsChecked = settings.AlwaysOnTop;
            ChkLockPosition.IsChecked = settings.LockPosition;
            ChkStartWithWindows.IsChecked = settings.StartWithWindows;
            ChkStartMinimized.IsChecked = settings.StartMinimized;

            _suppressThemePreview = false;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void RadioTheme_Checked(object sender, RoutedEventArgs e)
        {
            if (_suppressThemePreview) return;
            if (sender is RadioButton radio && radio.Tag is string theme)
            {
                ThemeManager.ApplyTheme(theme);
            }
        }

        private void SliderOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider can raise ValueChanged while InitializeComponent is still building
            // controls, before this TextBlock exists; the preview is skipped then too.
            if (TxtOpacityPercent != null)
            {
                TxtOpacityPercent.Text = $"{(int)(e.NewValue * 100)}%";
                PreviewOpacityChanged?.Invoke(e.NewValue);
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // An indeterminate check box maps AlwaysOnTop to true and the other options to false.
            var newSettings = new AppSettingsModel
            {
                AlwaysOnTop = ChkAlwaysOnTop.IsChecked ?? true,
                LockPosition = ChkLockPosition.IsChecked ?? false,
                StartWithWindows = ChkStartWithWindows.IsChecked ?? false,
                StartMinimized = ChkStartMinimized.IsChecked ?? false,
                WindowOpacity = SliderOpacity.Value,
                WindowPositionX = _currentSettings.WindowPositionX,
                WindowPositionY = _currentSettings.WindowPositionY,
                CompactMode = _currentSettings.CompactMode,
                Theme = GetSelectedTheme()
            };

            // With no adapter selected, the setting falls back to AUTO.
            if (ComboAdapter.SelectedItem is NetworkAdapterModel selectedAdapter)
                newSettings.SelectedAdapterId = selectedAdapter.Id;
            else
                newSettings.SelectedAdapterId = "AUTO";

            // If the tag does not parse, SpeedDisplayUnit keeps the new model's default.
            if (ComboUnit.SelectedItem is ComboBoxItem selUnit && selUnit.Tag is string unitTag && Enum.TryParse<SpeedUnit>(unitTag, out var parsedUnit))
                newSettings.SpeedDisplayUnit = parsedUnit;

            if (ComboInterval.SelectedItem is ComboBoxItem selInt && selInt.Tag is string intTag && int.TryParse(intTag, out var parsedInt))
                newSettings.RefreshIntervalMs = parsedInt;

            ThemeManager.ApplyTheme(newSettings.Theme);
            SettingsSaved?.Invoke(newSettings);
            Close();
        }

        private void BtnResetDefaults_Click(object sender, RoutedEventArgs e)
        {
            var defaults = new AppSettingsModel();
            var saved = _currentSettings;
            // The AUTO entry is filtered out because LoadSettings prepends its own; otherwise the
            // list would show it twice.
            LoadSettings(defaults, _adapters.Where(a => a.Id != "AUTO").ToList());
            // Only the controls show the defaults; the saved settings stay for Cancel and Save.
            _currentSettings = saved;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel reverts the live theme and opacity previews to the saved settings, also after
            // Reset Defaults, which keeps _currentSettings.
            ThemeManager.ApplyTheme(_currentSettings.Theme);
            PreviewOpacityChanged?.Invoke(_currentSettings.WindowOpacity);
            Close();
        }

        private string GetSelectedTheme()
        {
            // Neither Light nor Dark checked yields System.
            if (RadioThemeLight?.IsChecked == true) return "Light";
            if (RadioThemeDark?.IsChecked == true) return "Dark";
            return "System";
        }
    }
}
