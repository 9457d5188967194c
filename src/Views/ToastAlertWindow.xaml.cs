/*
 * Shows a toast-style notification window with a title, a message, an optional banner image and an
 * action button. The constructor fills the content, starts loading the banner without waiting for
 * it, and sets up a 12-second auto-close timer. The Loaded handler places the window, fades it in
 * and starts that timer. A click on the card or the action button, a click on the close button, or
 * the timer firing each stops the timer and goes through CloseSmoothly. The shared _isClosing flag
 * keeps those paths from starting a second close, and only the close button reports a dismissal.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using SpeedMonitor.Services.UltimateAdmin.Models;

namespace SpeedMonitor.Views
{
    public partial class ToastAlertWindow : Window
    {
        private readonly NotificationDto _notification;
        private readonly Action<NotificationDto> _onOpenAction;
        private readonly Action<NotificationDto> _onDismissAction;
        private readonly DispatcherTimer _autoCloseTimer;
        /// <summary>
        /// Set once the fade-out starts, so later clicks and timer ticks do nothing.
        /// </summary>
        private bool _isClosing = false;

        public ToastAlertWindow(NotificationDto notification, Action<NotificationDto> onOpenAction = null, Action<NotificationDto> onDismissAction = null, string cachedBannerPath = null)
        {
            InitializeComponent();
            _notification = notification;
            _onOpenAction = onOpenAction;
            _onDismissAction = onDismissAction;

            // Bind dynamic content
            TxtTitle.Text = notification.Title;
            TxtMessage.Text = notification.Message;

            // Load optional banner image
            LoadBannerImage(notification, cachedBannerPath);

            // Pick action button text based on ActionUrl
            if (!string.IsNullOrWhiteSpace(notification.ActionUrl))
            {
                BtnAction.Visibility = Visibility.Visible;
                // "update" is checked before "support", so a URL containing both words gets
                // "Update Now"; any other non-blank URL gets "View Details".
                BtnAction.Content = notification.ActionUrl.Contains("update", StringComparison.OrdinalIgnoreCase)
                    ? "Update Now"
                    : notification.ActionUrl.Contains("support", StringComparison.OrdinalIgnoreCase)
                        ? "Open Support"
                        : "View Details";
            }
            else
            {
                // With no ActionUrl the button is still shown, labelled "Open", and it runs the
                // same open callback.
                BtnAction.Visibility = Visibility.Visible;
                BtnAction.Content = "Open";
            }

            // Prepare window for fade animation
            this.Opacity = 0;
            // Positioning needs ActualWidth and ActualHeight, which are only known after layout,
            // so it is done in the Loaded handler.
            this.Loaded += ToastAlertWindow_Loaded;

            // Auto-close timer (fallback if user doesn't interact)
            _autoCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
            _autoCloseTimer.Tick += (s, e) =>
            {
                _autoCloseTimer.Stop();
                CloseSmoothly(false);
            };
        }

        /// <summary>
        /// Runs without being awaited from the constructor, so the banner can appear after the
        /// window is already visible.
        /// </summary>
        private async void LoadBannerImage(NotificationDto notification, string cachedBannerPath)
        {
            string bannerPath = cachedBannerPath;
            if (string.IsNullOrWhiteSpace(bannerPath) && !string.IsNullOrWhiteSpace(notification.BannerUrl))
            {
                // A caller-supplied cached path is preferred; the remote BannerUrl is resolved to
                // a local file only when no such path is given.
                bannerPath = await Helpers.BannerCacheHelper.GetLocalBannerPathAsync(notification.BannerUrl);
            }

            if (!string.IsNullOrWhiteSpace(bannerPath) && File.Exists(bannerPath))
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the image no longer depends
                    // on the file stream after loading.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.UriSource = new Uri(Path.GetFullPath(bannerPath), UriKind.Absolute);
                    bmp.EndInit();
                    // Freezing makes the bitmap read-only, so it can be used from threads other
                    // than the one that created it.
                    bmp.Freeze();
                    
                    ImgBanner.Source = bmp;
                    BorderBanner.Visibility = Visibility.Visible;
                }
                catch
                {
                    // A file that exists but cannot be decoded hides the banner instead of
                    // stopping the toast.
                    BorderBanner.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                BorderBanner.Visibility = Visibility.Collapsed;
            }
        }

        private void ToastAlertWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var workArea = SystemParameters.WorkArea;
                // Places the toast in the bottom-right corner of the work area, 16 pixels in from
                // the edge, so it stays clear of the taskbar.
                this.Left = workArea.Right - this.ActualWidth - 16;
                this.Top = workArea.Bottom - this.ActualHeight - 16;

                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250));
                this.BeginAnimation(Window.OpacityProperty, fadeIn);

                // The 12 seconds are counted from when the window is shown, not from when it is
                // created.
                _autoCloseTimer.Start();
            }
            catch { }
        }

        private void ToastCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_isClosing) return;
            _autoCloseTimer.Stop();
            // Clicking the card counts as opening: the open callback runs, the dismiss callback
            // does not.
            _onOpenAction?.Invoke(_notification);
            CloseSmoothly(false);
        }

        private void BtnAction_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true; // Prevent bubbling to card border
            if (_isClosing) return;
            _autoCloseTimer.Stop();
            _onOpenAction?.Invoke(_notification);
            CloseSmoothly(false);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true; // Prevent bubbling to card border
            if (_isClosing) return;
            _autoCloseTimer.Stop();
            CloseSmoothly(true);
        }

        private void CloseSmoothly(bool userDismissed)
        {
            // A non-user close is ignored once closing has begun; a user dismissal still goes
            // ahead and reports itself.
            if (_isClosing && !userDismissed) return;
            _isClosing = true;

            if (userDismissed)
            {
                _onDismissAction?.Invoke(_notification);
            }

            try
            {
                // Fades out from the current opacity, so a close during the fade-in does not jump
                // back to fully visible first.
                var fadeOut = new DoubleAnimation(this.Opacity, 0, TimeSpan.FromMilliseconds(200));
                fadeOut.Completed += (s, e) =>
                {
                    try { this.Close(); } catch { }
                };
                this.BeginAnimation(Window.OpacityProperty, fadeOut);
            }
            catch
            {
                // If the animation cannot be started, the window is closed at once without a fade.
                try { this.Close(); } catch { }
            }
        }
    }
}
