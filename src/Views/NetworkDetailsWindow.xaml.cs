using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using SpeedMonitor.Helpers;
using SpeedMonitor.Models;

namespace SpeedMonitor.Views
{
    public partial class NetworkDetailsWindow : Window
    {
        /// <summary>
        /// Peak values tracked locally since the window was last opened or reset.
        /// These drive the relative bar values so the bar fills proportionally
        /// to the session high.
        /// </summary>
        private double _peakDlBytesPerSec = 0;
        private double _peakUlBytesPerSec = 0;

        public event Action? RequestResetStats;
        public event Action? RequestRefreshAdapters;

        public NetworkDetailsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Updates all display TextBlocks and sets the two ProgressBars
        /// relative to the session peaks.
        /// </summary>
        public void UpdateMetrics(SpeedMetricsModel metrics)
        {
            // --- Text updates ---
            TxtLiveDlValue.Text = metrics.DownloadValue;
            TxtLiveDlUnit.Text = metrics.DownloadUnit;
            TxtLiveUlValue.Text = metrics.UploadValue;
            TxtLiveUlUnit.Text = metrics.UploadUnit;

            TxtActiveAdapterName.Text = metrics.ActiveAdapterName;
            TxtTotalDl.Text = metrics.FormattedTotalDownload;
            TxtTotalUl.Text = metrics.FormattedTotalUpload;
            TxtPeakSpeeds.Text = $"{metrics.FormattedPeakDownload} / {metrics.FormattedPeakUpload}";
            TxtDuration.Text = metrics.FormattedSessionDuration;

            // --- ProgressBar updates ---
            // Track session peaks so the bar is always relative to a known maximum.
            if (metrics.DownloadBytesPerSec > _peakDlBytesPerSec)
                _peakDlBytesPerSec = metrics.DownloadBytesPerSec;
            // Peaks only ever rise here; only BtnReset_Click lowers them, back to zero.
            if (metrics.UploadBytesPerSec > _peakUlBytesPerSec)
                _peakUlBytesPerSec = metrics.UploadBytesPerSec;

            // The bar is the current speed as a percentage of the session peak, e.g. 2 MB/s
            // against a 8 MB/s peak gives 25. While the peak is still zero nothing is set, which
            // avoids dividing by zero.
            if (ProgressLiveDl != null && _peakDlBytesPerSec > 0)
                ProgressLiveDl.Value = Math.Clamp(
                    metrics.DownloadBytesPerSec / _peakDlBytesPerSec * 100.0, 0, 100);

            if (ProgressLiveUl != null && _peakUlBytesPerSec > 0)
                ProgressLiveUl.Value = Math.Clamp(
                    metrics.UploadBytesPerSec / _peakUlBytesPerSec * 100.0, 0, 100);
        }

        public void SetAdapters(List<NetworkAdapterModel> adapters)
        {
            // Clearing ItemsSource first makes the grid rebind even when the same list instance is
            // passed again.
            GridAdapters.ItemsSource = null;
            GridAdapters.ItemsSource = adapters;
            if (TxtAdapterCount != null)
                TxtAdapterCount.Text = $"{adapters.Count} adapter{(adapters.Count == 1 ? "" : "s")} found";
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the state check.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            // Reset local bar peaks alongside session totals so the bars
            // restart cleanly rather than showing a stale baseline.
            _peakDlBytesPerSec = 0;
            _peakUlBytesPerSec = 0;
            // The session totals themselves are reset by whoever handles this event; the window
            // only clears its own bar peaks.
            RequestResetStats?.Invoke();
        }

        private void BtnRefreshList_Click(object sender, RoutedEventArgs e)
        {
            RequestRefreshAdapters?.Invoke();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing is cancelled and the window hidden instead, so the same instance and its
            // peaks survive and it can be shown again.
            e.Cancel = true;
            Hide();
        }
    }
}
