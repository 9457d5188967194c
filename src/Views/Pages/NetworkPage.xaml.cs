/*
 * Drives a page that lists network adapters and nearby Wi-Fi networks, shows live speed and
 * details of the active connection, and runs Wi-Fi connect, forget, disconnect and share actions
 * through one WifiManagerEngine. The host hands itself in through Initialize and pushes readings
 * through UpdateMetrics and SetAdapters. Navigating to the page or pressing scan runs
 * ScanWifiNetworks on a worker thread, and that method sends every control change back through the
 * Dispatcher. Connect and forget work in two steps: the row click stores the SSID in a pending
 * field and opens a modal, and the confirm handler reads that field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SpeedMonitor.Helpers;
using SpeedMonitor.Models;

namespace SpeedMonitor.Views.Pages
{
    public partial class NetworkPage : UserControl, IPageLifecycle
    {
        /// <summary>
        /// Single engine instance shared by every scan, connect, forget, disconnect and
        /// saved-password lookup on this page.
        /// </summary>
        private readonly WifiManagerEngine _wifiEngine = new WifiManagerEngine();
        /// <summary>
        /// Null until Initialize runs. Each host call goes through a null check or ?., so before
        /// that the handlers still work but show no alerts and send no requests.
        /// </summary>
        private IMainWindowHost? _host;
        /// <summary>
        /// Set when the connect modal opens and read by BtnConfirmWifiConnect_Click, so the confirm
        /// acts on the network whose row opened the modal. An empty value makes the confirm return
        /// without doing anything.
        /// </summary>
        private string _pendingConnectSsid = string.Empty;
        /// <summary>
        /// Same pattern for the forget modal: set by BtnForgetWifiItem_Click and read by
        /// BtnConfirmWifiForget_Click, which returns early when it is empty.
        /// </summary>
        private string _pendingForgetSsid = string.Empty;

        public NetworkPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only stores the host, which is later used for alerts, session reset and adapter refresh
        /// requests.
        /// </summary>
        public void Initialize(IMainWindowHost host)
        {
            _host = host;
        }

        public void OnNavigatedTo()
        {
            // The scan starts on a pool thread. ScanWifiNetworks switches to the Dispatcher itself
            // for each control update, so it can run off the UI thread.
            Task.Run(() => ScanWifiNetworks());
        }

        /// <summary>
        /// Scans started by OnNavigatedTo are not cancelled here and run to completion after the
        /// page is left.
        /// </summary>
        public void OnNavigatedFrom() { }

        /// <summary>
        /// Sets Text directly without a Dispatcher hop, so the caller must already be on the UI
        /// thread.
        /// </summary>
        public void UpdateMetrics(SpeedMetricsModel metrics)
        {
            if (TxtActiveNetSpeed != null)
            {
                // Example: download 12.5 Mbps and upload 1.2 Mbps are shown as "12.5 Mbps / 1.2
                // Mbps".
                TxtActiveNetSpeed.Text = $"{metrics.DownloadValue} {metrics.DownloadUnit} / {metrics.UploadValue} {metrics.UploadUnit}";
            }
        }

        public void SetAdapters(List<NetworkAdapterModel> adapters)
        {
            if (GridAdapters != null)
            {
                // Names containing Loopback, Teredo or isatap are dropped, ignoring case.
                // OrderByDescending on a bool puts true first, so adapters whose StatusDisplay is
                // exactly "Up" come first and each group is then sorted by name. For example,
                // Wi-Fi (Up), Ethernet (Down) and Bluetooth (Down) become Wi-Fi, Bluetooth,
                // Ethernet.
                var filtered = adapters.Where(a => !a.Name.Contains("Loopback", StringComparison.OrdinalIgnoreCase) &&
                                                   !a.Name.Contains("Teredo", StringComparison.OrdinalIgnoreCase) &&
                                                   !a.Name.Contains("isatap", StringComparison.OrdinalIgnoreCase))
                                      .OrderByDescending(a => a.StatusDisplay == "Up")
                                      .ThenBy(a => a.Name)
                                      .ToList();

                // A new list is assigned on every call, replacing the grid's rows as a whole.
                GridAdapters.ItemsSource = filtered;
            }
        }

        #region Event Handlers

        private void BtnResetSession_Click(object sender, RoutedEventArgs e)
        {
            // Reset is forwarded to the host; this page keeps no session state of its own.
            _host?.RequestResetSession();
        }

        private void BtnScanWifi_Click(object sender, RoutedEventArgs e)
        {
            // The scan button refreshes the host's adapter list as well as the Wi-Fi list. The
            // scan runs on a pool thread so the window stays responsive.
            _host?.RequestRefreshAdapters();
            Task.Run(() => ScanWifiNetworks());
        }

        /// <summary>
        /// Works in three phases: a blocking Dispatcher call puts the button into its busy state,
        /// the engine scan and detail lookup run on the calling thread, and a second Dispatcher
        /// call fills the grid and the active-connection panel. The panel is filled from wired
        /// interface data, from the engine's Wi-Fi details, or from the scanned list, in that order
        /// of preference.
        /// </summary>
        public async Task ScanWifiNetworks()
        {
            // Invoke blocks until the UI thread has disabled the button, so no further click can
            // start another scan until the last Dispatcher block re-enables it.
            Dispatcher.Invoke(() =>
            {
                if (BtnScanWifi != null)
                {
                    BtnScanWifi.IsEnabled = false;
                    BtnScanWifi.Content = "Scanning...";
                }
                if (TxtWifiStatusNotice != null)
                {
                    TxtWifiStatusNotice.Text = "Broadcasting probe & scanning...";
                }
            });

            // Neither this engine call nor GetActiveWifiDetails touches controls, so both can run
            // off the UI thread.
            var networks = await _wifiEngine.ScanNetworksAsync(performScan: true);

            var details = _wifiEngine.GetActiveWifiDetails();
            // Each network's IsConnected is set by a case-insensitive SSID match with the active
            // Wi-Fi SSID. When there is no active SSID the loop is skipped and the flags stay as
            // the engine set them.
            if (details.IsConnected && !string.IsNullOrWhiteSpace(details.Ssid))
            {
                foreach (var n in networks)
                {
                    n.IsConnected = n.Ssid.Equals(details.Ssid, StringComparison.OrdinalIgnoreCase);
                }
            }

            Dispatcher.Invoke(() =>
            {
                if (BtnScanWifi != null)
                {
                    BtnScanWifi.IsEnabled = true;
                    BtnScanWifi.Content = "Scan Wi-Fi";
                }

                if (GridWifiNetworks != null)
                {
                    // Setting null first makes the grid rebuild its rows even when the engine
                    // returns the same list instance, because assigning an identical reference
                    // raises no property change.
                    GridWifiNetworks.ItemsSource = null;
                    GridWifiNetworks.ItemsSource = networks;
                }

                if (TxtWifiStatusNotice != null)
                {
                    TxtWifiStatusNotice.Text = $"Found {networks.Count} networks";
                }

                // A null interface maps to "Disconnected", so the wired branch below only runs
                // with a non-null interface. That is why activeIface! cannot be null there.
                var activeIface = NetworkSpeedMonitorEngine.FindActiveInternetInterface(null);
                string connType = activeIface != null
                    ? NetworkSpeedMonitorEngine.GetConnectionType(activeIface)
                    : "Disconnected";

                // The wired panel is used only when the active interface is Ethernet and no Wi-Fi
                // SSID is connected. If both are present, the Wi-Fi details win.
                if (connType.Equals("Ethernet", StringComparison.OrdinalIgnoreCase))
                {
                    bool isWifiConnected = details.IsConnected && !string.IsNullOrWhiteSpace(details.Ssid);
                    if (!isWifiConnected)
                    {
                        var props = activeIface!.GetIPProperties();
                        // Only IPv4 is shown: the first IPv4 unicast address, the first IPv4
                        // gateway, and every IPv4 DNS server joined with commas.
                        var unicast = props.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                        var gateway = props.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                        var dnsList = props.DnsAddresses.Where(d => d.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(d => d.ToString()).ToList();
                        var physAddr = activeIface.GetPhysicalAddress().GetAddressBytes();
                        // Bytes are formatted as uppercase hex pairs joined by colons, so 0x00,
                        // 0x1A, 0x2B gives "00:1A:2B". An empty address gives "--".
                        string macStr = physAddr.Length > 0 ? string.Join(":", physAddr.Select(b => b.ToString("X2"))) : "--";
                        // Speed is in bits per second, so 1_000_000_000 shows "1000 Mbps". A speed
                        // of zero or less shows the fixed "1000 Mbps" text.
                        string linkSpeedStr = activeIface.Speed > 0 ? $"{activeIface.Speed / 1_000_000} Mbps" : "1000 Mbps";

                        if (TxtActiveNetName != null) TxtActiveNetName.Text = string.IsNullOrEmpty(activeIface.Name) ? "Ethernet Connection" : activeIface.Name;
                        if (TxtActiveNetType != null) TxtActiveNetType.Text = "Ethernet (High-Speed Wired)";
                        if (TxtActiveNetSignal != null) TxtActiveNetSignal.Text = "Speed: " + linkSpeedStr + " • Wired";

                        if (TxtActiveNetIp != null) TxtActiveNetIp.Text = unicast?.Address.ToString() ?? "--";
                        // With no IPv4 address or mask reported, the mask line shows
                        // 255.255.255.0.
                        if (TxtActiveNetMask != null) TxtActiveNetMask.Text = "Mask: " + (unicast?.IPv4Mask?.ToString() ?? "255.255.255.0");
                        if (TxtActiveNetGateway != null) TxtActiveNetGateway.Text = gateway?.Address.ToString() ?? "--";
                        if (TxtActiveNetDns != null) TxtActiveNetDns.Text = dnsList.Count > 0 ? string.Join(", ", dnsList) : "--";
                        if (TxtActiveNetMac != null) TxtActiveNetMac.Text = macStr;
                        if (TxtActiveNetLinkSpeed != null) TxtActiveNetLinkSpeed.Text = linkSpeedStr + " Full-Duplex";
                        if (TxtActiveNetProtocol != null) TxtActiveNetProtocol.Text = "IEEE 802.3 Ethernet";
                        if (TxtActiveNetController != null) TxtActiveNetController.Text = activeIface.Description;

                        // The same status-dot colour is used in both connected Wi-Fi branches. The
                        // disconnected branch uses a different colour.
                        if (DotActiveNetStatus != null) DotActiveNetStatus.Fill = new SolidColorBrush(Color.FromRgb(56, 189, 248));

                        // The driver, BSSID, channel and signal fields get fixed wired text,
                        // because no driver or radio data is read for the wired interface.
                        if (TxtActiveNetDriver != null) TxtActiveNetDriver.Text = activeIface.Description;
                        if (TxtActiveNetDriverVendor != null) TxtActiveNetDriverVendor.Text = "Network Interface";
                        if (TxtActiveNetDriverVersion != null) TxtActiveNetDriverVersion.Text = "NDIS 6.0+";
                        if (TxtActiveNetDriverDate != null) TxtActiveNetDriverDate.Text = "System Driver";
                        if (TxtActiveNetBssid != null) TxtActiveNetBssid.Text = "Direct Wired Cable";
                        if (TxtActiveNetChannelWidth != null) TxtActiveNetChannelWidth.Text = "RJ-45 Physical Link";
                        if (TxtActiveNetRssi != null) TxtActiveNetRssi.Text = "100% Signal (Wired)";
                        if (TxtActiveNetQuality != null) TxtActiveNetQuality.Text = "Optimal (Zero Interference)";

                        // The password, QR and disconnect buttons act only on Wi-Fi, so they are
                        // hidden while the wired panel is shown.
                        if (BtnShowSavedPassword != null) BtnShowSavedPassword.Visibility = Visibility.Collapsed;
                        if (BtnShareWifiQr != null) BtnShareWifiQr.Visibility = Visibility.Collapsed;
                        if (BtnDisconnectWifi != null) BtnDisconnectWifi.Visibility = Visibility.Collapsed;

                        // Leaving the delegate here stops the Wi-Fi branches below from
                        // overwriting the wired panel.
                        return;
                    }
                }

                // Every panel field comes from the engine's details, and the three Wi-Fi action
                // buttons are shown.
                if (details.IsConnected)
                {
                    if (BtnShowSavedPassword != null) BtnShowSavedPassword.Visibility = Visibility.Visible;
                    if (BtnShareWifiQr != null) BtnShareWifiQr.Visibility = Visibility.Visible;
                    if (BtnDisconnectWifi != null) BtnDisconnectWifi.Visibility = Visibility.Visible;

                    if (TxtActiveNetName != null) TxtActiveNetName.Text = details.Ssid;
                    if (TxtActiveNetType != null) TxtActiveNetType.Text = details.InterfaceName + " (" + details.Authentication + ")";
                    if (TxtActiveNetSignal != null) TxtActiveNetSignal.Text = details.FormattedSignal;

                    // An empty IP or "--" is treated as an address not yet assigned.
                    if (TxtActiveNetIp != null) TxtActiveNetIp.Text = string.IsNullOrEmpty(details.IpAddress) || details.IpAddress == "--" ? "Obtaining IP..." : details.IpAddress;
                    if (TxtActiveNetMask != null) TxtActiveNetMask.Text = "Mask: " + (string.IsNullOrEmpty(details.SubnetMask) ? "255.255.255.0" : details.SubnetMask);
                    if (TxtActiveNetGateway != null) TxtActiveNetGateway.Text = string.IsNullOrEmpty(details.Gateway) ? "--" : details.Gateway;
                    if (TxtActiveNetDns != null) TxtActiveNetDns.Text = string.IsNullOrEmpty(details.DnsServers) ? "--" : details.DnsServers;

                    if (TxtActiveNetMac != null) TxtActiveNetMac.Text = string.IsNullOrEmpty(details.PhysicalAddress) ? "--" : details.PhysicalAddress;
                    if (TxtActiveNetLinkSpeed != null) TxtActiveNetLinkSpeed.Text = details.FormattedRates;
                    if (TxtActiveNetProtocol != null) TxtActiveNetProtocol.Text = details.ProtocolDisplay + " • " + details.Cipher;
                    if (TxtActiveNetController != null) TxtActiveNetController.Text = string.IsNullOrEmpty(details.AdapterDescription) ? details.InterfaceName : details.AdapterDescription;

                    if (DotActiveNetStatus != null) DotActiveNetStatus.Fill = new SolidColorBrush(Color.FromRgb(56, 189, 248));

                    if (TxtActiveNetDriver != null) TxtActiveNetDriver.Text = details.DriverName;
                    if (TxtActiveNetDriverVendor != null) TxtActiveNetDriverVendor.Text = "Vendor: " + details.DriverVendor;
                    if (TxtActiveNetDriverVersion != null) TxtActiveNetDriverVersion.Text = details.DriverVersion;
                    if (TxtActiveNetDriverDate != null) TxtActiveNetDriverDate.Text = "Date: " + details.DriverDate;
                    if (TxtActiveNetBssid != null) TxtActiveNetBssid.Text = details.Bssid;
                    if (TxtActiveNetChannelWidth != null) TxtActiveNetChannelWidth.Text = $"Band: {details.Band} ({details.ChannelWidth})";
                    // An RSSI of 0 is treated as missing and falls back to the percentage. For
                    // example, -55 shows "-55 dBm", and 0 with SignalPercent 80 shows "80%".
                    if (TxtActiveNetRssi != null) TxtActiveNetRssi.Text = details.RssiDbm != 0 ? $"{details.RssiDbm} dBm" : $"{details.SignalPercent}%";
                    if (TxtActiveNetQuality != null) TxtActiveNetQuality.Text = "Quality: " + details.SignalQuality;
                }
                else
                {
                    // Used when the engine reports no active Wi-Fi but a scanned network is still
                    // flagged IsConnected. Only name, type, signal, protocol and status dot are
                    // updated. The other fields and the button visibility keep their earlier
                    // values.
                    var connectedNet = networks.FirstOrDefault(n => n.IsConnected);
                    if (connectedNet != null)
                    {
                        if (TxtActiveNetName != null) TxtActiveNetName.Text = connectedNet.Ssid;
                        if (TxtActiveNetType != null) TxtActiveNetType.Text = "Wi-Fi (" + connectedNet.Authentication + ")";
                        if (TxtActiveNetSignal != null) TxtActiveNetSignal.Text = connectedNet.FormattedSignal;
                        if (TxtActiveNetProtocol != null) TxtActiveNetProtocol.Text = connectedNet.ProtocolDisplay;
                        if (DotActiveNetStatus != null) DotActiveNetStatus.Fill = new SolidColorBrush(Color.FromRgb(56, 189, 248));
                    }
                    else
                    {
                        // The disconnected state resets only these four fields and hides the Wi-Fi
                        // action buttons. IP, DNS and driver fields keep the text from the last
                        // connected state.
                        if (TxtActiveNetName != null) TxtActiveNetName.Text = "No Active Connection";
                        if (TxtActiveNetType != null) TxtActiveNetType.Text = "Disconnected";
                        if (TxtActiveNetSignal != null) TxtActiveNetSignal.Text = "No Signal";
                        if (DotActiveNetStatus != null) DotActiveNetStatus.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68));

                        if (BtnShowSavedPassword != null) BtnShowSavedPassword.Visibility = Visibility.Collapsed;
                        if (BtnShareWifiQr != null) BtnShareWifiQr.Visibility = Visibility.Collapsed;
                        if (BtnDisconnectWifi != null) BtnDisconnectWifi.Visibility = Visibility.Collapsed;
                    }
                }
            });
        }

        /// <summary>
        /// The clicked row's DataContext supplies the network. Senders without a WifiNetworkModel
        /// context are ignored.
        /// </summary>
        private async void BtnConnectWifiItem_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is WifiNetworkModel network)
            {
                // A network that is already connected gets an info alert instead of the modal, and
                // the pending SSID is left unchanged.
                if (network.IsConnected)
                {
                    if (_host != null)
                    {
                        await _host.ShowAlertModalAsync("Active Network", $"Already connected to '{network.Ssid}'.", "info");
                    }
                    return;
                }

                _pendingConnectSsid = network.Ssid;
                if (TxtModalConnectTitle != null) TxtModalConnectTitle.Text = $"Connect to '{network.Ssid}'";

                // Pre-fill with saved password if found
                string savedPass = !string.IsNullOrEmpty(network.SavedPassword) ? network.SavedPassword : _wifiEngine.GetSavedPassword(network.Ssid);
                // Both inputs get the same value because the confirm handler reads whichever one
                // ChkShowPassword makes visible.
                if (PwdWifiInput != null) PwdWifiInput.Password = savedPass;
                if (TxtWifiPlainInput != null) TxtWifiPlainInput.Text = savedPass;

                // For open networks both inputs are disabled, but any pre-filled text stays in
                // them and is still passed to ConnectAsync on confirm.
                if (!network.IsSecured)
                {
                    if (TxtModalConnectSub != null) TxtModalConnectSub.Text = "This network is open and does not require an encryption passphrase.";
                    if (TxtModalConnectStatus != null) TxtModalConnectStatus.Text = "Open network. Click Connect to establish association.";
                    if (PwdWifiInput != null) PwdWifiInput.IsEnabled = false;
                    if (TxtWifiPlainInput != null) TxtWifiPlainInput.IsEnabled = false;
                }
                else
                {
                    if (PwdWifiInput != null) PwdWifiInput.IsEnabled = true;
                    if (TxtWifiPlainInput != null) TxtWifiPlainInput.IsEnabled = true;

                    if (TxtModalConnectSub != null) TxtModalConnectSub.Text = $"Security: {network.Authentication} • Band: {network.BandAndChannel}";
                    if (!string.IsNullOrEmpty(savedPass))
                    {
                        if (TxtModalConnectStatus != null) TxtModalConnectStatus.Text = "Saved network profile detected. Security key is pre-filled. You may update it or click Connect.";
                    }
                    else
                    {
                        if (TxtModalConnectStatus != null) TxtModalConnectStatus.Text = "Enter network security key (passphrase) to authenticate.";
                    }
                }

                // The confirm handler disables this button while connecting and restores it when
                // finished. Resetting it here guarantees that each newly opened modal starts
                // enabled.
                if (BtnConfirmWifiConnect != null)
                {
                    BtnConfirmWifiConnect.IsEnabled = true;
                    BtnConfirmWifiConnect.Content = "Connect";
                }

                if (ModalWifiConnect != null)
                {
                    ModalWifiConnect.Visibility = Visibility.Visible;
                    if (network.IsSecured)
                    {
                        // Select-all lets typing replace a pre-filled key instead of appending to
                        // it.
                        PwdWifiInput.Focus();
                        PwdWifiInput.SelectAll();
                    }
                }
            }
        }

        private void BtnForgetWifiItem_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is WifiNetworkModel network)
            {
                // Only the SSID is stored; the actual removal waits for the confirm button in the
                // modal.
                _pendingForgetSsid = network.Ssid;
                if (TxtModalForgetMessage != null)
                {
                    TxtModalForgetMessage.Text = $"Are you sure you want to forget '{network.Ssid}'?";
                }
                if (ModalWifiForget != null)
                {
                    ModalWifiForget.Visibility = Visibility.Visible;
                }
            }
        }

        private void BtnCancelWifiForget_Click(object sender, RoutedEventArgs e)
        {
            if (ModalWifiForget != null) ModalWifiForget.Visibility = Visibility.Collapsed;
        }

        private void BtnConfirmWifiForget_Click(object sender, RoutedEventArgs e)
        {
            // The modal is hidden before the work starts. Forget and rescan then run in sequence
            // on a pool thread, so the rescan sees the profile already removed.
            if (ModalWifiForget != null) ModalWifiForget.Visibility = Visibility.Collapsed;
            string ssid = _pendingForgetSsid;
            if (string.IsNullOrEmpty(ssid)) return;

            Task.Run(async () =>
            {
                await _wifiEngine.ForgetNetworkAsync(ssid);
                await ScanWifiNetworks();
            });
        }

        private void BtnDisconnectWifi_Click(object sender, RoutedEventArgs e)
        {
            // Disconnect is awaited before the rescan, so the panel and connected flags reflect
            // the dropped association.
            Task.Run(async () =>
            {
                await _wifiEngine.DisconnectAsync();
                await ScanWifiNetworks();
            });
        }

        private void DataGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The grid would otherwise take wheel events for its own scrolling. Marking the event
            // handled and raising a new MouseWheel event on ScrollNetwork makes the outer viewer
            // scroll while the pointer is over a grid. Events already handled elsewhere are left
            // alone.
            if (!e.Handled)
            {
                e.Handled = true;
                var newEvent = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = UIElement.MouseWheelEvent,
                    Source = sender
                };
                ScrollNetwork?.RaiseEvent(newEvent);
            }
        }

        private async void BtnShowSavedPassword_Click(object sender, RoutedEventArgs e)
        {
            // The currently connected SSID is preferred. The selected grid row is used only when
            // nothing is connected.
            string ssid = _wifiEngine.GetCurrentConnectedSsid();

            if (string.IsNullOrEmpty(ssid) && GridWifiNetworks?.SelectedItem is WifiNetworkModel selectedNet)
            {
                ssid = selectedNet.Ssid;
            }

            if (string.IsNullOrEmpty(ssid))
            {
                if (_host != null)
                {
                    await _host.ShowAlertModalAsync("Notice", "Please select or connect to a Wi-Fi network to view its password.", "info");
                }
                return;
            }

            string password = _wifiEngine.GetSavedPassword(ssid);
            // A found password opens the share modal, which shows it in plain text. An empty
            // result only raises a warning, passing the extra alert arguments the host accepts.
            if (!string.IsNullOrEmpty(password))
            {
                ShowWifiQrModal(ssid, password);
            }
            else
            {
                if (_host != null)
                {
                    await _host.ShowAlertModalAsync("Password Not Found", $"Could not retrieve saved password for '{ssid}'. It may be an open network or requires administrator rights.", "warning", null, true);
                }
            }
        }

        /// <summary>
        /// Unlike the show-password handler, this opens the modal even when no password is found.
        /// The modal then labels the network as open and encodes "nopass".
        /// </summary>
        private async void BtnShareWifiQr_Click(object sender, RoutedEventArgs e)
        {
            string ssid = _wifiEngine.GetCurrentConnectedSsid();

            if (string.IsNullOrEmpty(ssid) && GridWifiNetworks?.SelectedItem is WifiNetworkModel selectedNet)
            {
                ssid = selectedNet.Ssid;
            }

            if (string.IsNullOrEmpty(ssid))
            {
                if (_host != null)
                {
                    await _host.ShowAlertModalAsync("Notice", "Please connect to or select a Wi-Fi network to share.", "info");
                }
                return;
            }

            // An empty password here leads ShowWifiQrModal to label the network as open, unless
            // the scanned list shows a different authentication.
            string password = _wifiEngine.GetSavedPassword(ssid);
            ShowWifiQrModal(ssid, password);
        }

        private void ShowWifiQrModal(string ssid, string password)
        {
            if (TxtModalShareSsid != null) TxtModalShareSsid.Text = ssid;
            if (TxtModalSharePassword != null) TxtModalSharePassword.Text = string.IsNullOrEmpty(password) ? "(Open / No Password)" : password;

            string authType = "WPA";
            // The QR auth type comes from the scanned network with an exactly matching SSID
            // (case-sensitive). "Open" maps to "nopass", "WEP" to "WEP", and anything else to
            // "WPA"; for example, "WPA2-Personal" gives "WPA".
            var match = (GridWifiNetworks?.ItemsSource as IEnumerable<WifiNetworkModel>)?.FirstOrDefault(n => n.Ssid == ssid);
            if (match != null && !string.IsNullOrEmpty(match.Authentication))
            {
                if (TxtModalShareAuth != null) TxtModalShareAuth.Text = match.Authentication;
                if (match.Authentication.Contains("Open", StringComparison.OrdinalIgnoreCase)) authType = "nopass";
                else if (match.Authentication.Contains("WEP", StringComparison.OrdinalIgnoreCase)) authType = "WEP";
                else authType = "WPA";
            }
            else
            {
                // With no match in the grid, the type is guessed from the password alone: empty
                // gives "nopass" and the open label, otherwise "WPA" with the WPA2-Personal label.
                if (TxtModalShareAuth != null) TxtModalShareAuth.Text = string.IsNullOrEmpty(password) ? "Open (No Security)" : "WPA2-Personal";
                if (string.IsNullOrEmpty(password)) authType = "nopass";
            }

            try
            {
                // If generation throws, the image keeps its previous source and the modal still
                // opens with the SSID and password text.
                var qrImage = QrCodeGeneratorHelper.GenerateWifiQrCode(ssid, password, authType, 260);
                if (ImgWifiQrCode != null)
                {
                    ImgWifiQrCode.Source = qrImage;
                }
            }
            catch (Exception)
            {
            }

            // Restores the label in case an earlier copy left "Copied to Clipboard!" showing.
            if (BtnModalCopyPassword != null)
            {
                BtnModalCopyPassword.Content = "Copy Password";
            }

            if (ModalWifiShare != null)
            {
                ModalWifiShare.Visibility = Visibility.Visible;
            }
        }

        private void BtnCopyWifiPassword_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string textToCopy = TxtModalSharePassword?.Text ?? string.Empty;
                // The placeholder texts "--" and "(Open / No Password)" are never placed on the
                // clipboard, so an open network copies nothing.
                if (!string.IsNullOrEmpty(textToCopy) && textToCopy != "--" && textToCopy != "(Open / No Password)")
                {
                    Clipboard.SetText(textToCopy);
                }

                if (BtnModalCopyPassword != null)
                {
                    BtnModalCopyPassword.Content = "Copied to Clipboard!";

                    // The timer ticks on the UI thread, restores the label after two seconds and
                    // stops itself, so it fires once. Each click creates its own timer.
                    var resetTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                    resetTimer.Tick += (s, args) =>
                    {
                        BtnModalCopyPassword.Content = "Copy Password";
                        resetTimer.Stop();
                    };
                    resetTimer.Start();
                }
            }
            catch
            {
                // Another program can hold the clipboard open, and SetText then throws.
                _ = _host?.ShowAlertModalAsync("Copy Failed", "The clipboard is in use by another program. Please try again.", "warning");
            }
        }

        private void BtnCloseWifiShare_Click(object sender, RoutedEventArgs e)
        {
            if (ModalWifiShare != null) ModalWifiShare.Visibility = Visibility.Collapsed;
        }

        private void BtnCancelWifiConnect_Click(object sender, RoutedEventArgs e)
        {
            if (ModalWifiConnect != null) ModalWifiConnect.Visibility = Visibility.Collapsed;
        }

        private void BtnConfirmWifiConnect_Click(object sender, RoutedEventArgs e)
        {
            // The key is read from whichever input is visible. The toggle handler copies text
            // across on each switch, so the visible control holds the latest edit.
            string pass = (ChkShowPassword.IsChecked == true) ? TxtWifiPlainInput.Text : PwdWifiInput.Password;
            string ssid = _pendingConnectSsid;
            if (string.IsNullOrEmpty(ssid)) return;

            if (BtnConfirmWifiConnect != null)
            {
                BtnConfirmWifiConnect.IsEnabled = false;
                BtnConfirmWifiConnect.Content = "Connecting...";
            }
            if (TxtModalConnectStatus != null) TxtModalConnectStatus.Text = $"Associating with '{ssid}'...";

            // ConnectAsync runs on a pool thread. Its result is applied through the Dispatcher
            // because the modal and button must be changed on the UI thread.
            Task.Run(async () =>
            {
                var (success, msg) = await _wifiEngine.ConnectAsync(ssid, pass);
                await Dispatcher.InvokeAsync(async () =>
                {
                    if (BtnConfirmWifiConnect != null)
                    {
                        BtnConfirmWifiConnect.IsEnabled = true;
                        BtnConfirmWifiConnect.Content = "Connect";
                    }

                    // On success the modal closes, an alert shows the engine's message, and a
                    // rescan updates the connected flags. On failure the modal stays open with the
                    // message and a re-enabled button, so the user can retry.
                    if (success)
                    {
                        if (ModalWifiConnect != null) ModalWifiConnect.Visibility = Visibility.Collapsed;
                        if (_host != null)
                        {
                            await _host.ShowAlertModalAsync("Wi-Fi Connected", msg, "success");
                        }
                        await ScanWifiNetworks();
                    }
                    else
                    {
                        if (TxtModalConnectStatus != null)
                        {
                            TxtModalConnectStatus.Text = $"{msg}\nPlease verify passphrase and try again.";
                        }
                    }
                });
            });
        }

        private void ChkShowPassword_Toggle(object sender, RoutedEventArgs e)
        {
            // A PasswordBox cannot show plain text, so a separate TextBox stands in for it. The
            // value is copied into whichever control becomes visible before the other is hidden.
            if (ChkShowPassword.IsChecked == true)
            {
                TxtWifiPlainInput.Text = PwdWifiInput.Password;
                TxtWifiPlainInput.Visibility = Visibility.Visible;
                PwdWifiInput.Visibility = Visibility.Collapsed;
                TxtWifiPlainInput.Focus();
                TxtWifiPlainInput.SelectAll();
            }
            else
            {
                PwdWifiInput.Password = TxtWifiPlainInput.Text;
                PwdWifiInput.Visibility = Visibility.Visible;
                TxtWifiPlainInput.Visibility = Visibility.Collapsed;
                PwdWifiInput.Focus();
                PwdWifiInput.SelectAll();
            }
        }

        #endregion
    }
}
