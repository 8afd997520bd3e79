/*
 * Tracks the main window's connection lifecycle: it starts a connect or server switch to the
 * server picked in the location list, moves the UI through connecting, connected and disconnected
 * states, and writes the chosen server back to stored registration data. TryToConnect blocks on
 * TryToConnectAsync through a nested dispatcher frame. The async path calls VPNConnecting, then
 * sends a switch or connect command. VPNConnected starts status polling and a ten-second internet
 * monitor, and a failed check while Connected ends in ShowInternetError and VPNDisconnected.
 * Shared fields such as hostname, ip_address, port and vpn_protocol are set here and saved by the
 * SaveDataChanges overloads, each of which rereads storage first.
 */
using WelveTra;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml.Serialization;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using ListViewItem = System.Windows.Forms.ListViewItem;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Timer = System.Timers.Timer;
using ToolTip = System.Windows.Controls.ToolTip;
using Window = System.Windows.Window;
using System.Text.Json.Serialization;
using System.Windows.Media.TextFormatting;

namespace WelveTra
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Saves only when the stored registration can be read; if ReadFromStorage fails, nothing
        /// changes, not even the hostname field. License key, activation, the three startup and
        /// notification flags and the port are refreshed from storage. The ip_address parameter
        /// hides the field of the same name, so the given address is saved while the ip_address
        /// field keeps its old value.
        /// </summary>
        void SaveDataChanges(string name, string ip_address)
        {
            RegistrationData rd = new RegistrationData();
            if (rd.ReadFromStorage())
            {
                license_key = rd.RegistrationObject.LicenseKey;
                activated = rd.RegistrationObject.Activated;

                hostname = name;
                run_on_startup = rd.RegistrationObject.RunOnStartup;
                auto_connect_on_startup = rd.RegistrationObject.AutoConnectOnStartup;
                display_desktop_notifications = rd.RegistrationObject.DisplayDesktopNotifications;

                port = rd.RegistrationObject.port;

                // Values not reloaded above, such as stealth_mode, dark_layout, protocol and
                // text_displayed, come straight from the current fields, so in-memory state is
                // written along with the new host.
                rd.SaveRegistrationObject(license_key, activated,
                                         run_on_startup,
                                         auto_connect_on_startup,
                                         display_desktop_notifications,
                                         stealth_mode,
                                         get_fresh_servers, dark_layout, hostname, ip_address, protocol, port, wp_pubkey, ipv6_prefix, vpn_protocol, backup_vpn_protocol, text_displayed, infoVersion, exited);
                rd.PersistToStorage();
            }
        }
        /// <summary>
        /// Only the license key and activation are refreshed from storage; every other saved value
        /// comes from the fields. The vpn_protocol and backup_protocol parameters hide the fields,
        /// so the given values are saved while those fields themselves are not updated.
        /// </summary>
        void SaveDataChanges(string vpn_protocol, string backup_protocol, string prot)
        {
            RegistrationData rd = new RegistrationData();
            if (rd.ReadFromStorage())
            {
                license_key = rd.RegistrationObject.LicenseKey;
                activated = rd.RegistrationObject.Activated;

                rd.SaveRegistrationObject(license_key, activated,
                                         run_on_startup,
                                         auto_connect_on_startup,
                                         display_desktop_notifications,
                                         stealth_mode,
                                         get_fresh_servers, dark_layout, hostname, ip_address, protocol, port, wp_pubkey, ipv6_prefix, vpn_protocol, backup_protocol, text_displayed, infoVersion, exited);
                rd.PersistToStorage();
            }
        }
        /// <summary>
        /// Assigns name, ip and _port to the hostname, ip_address and port fields. The protocol,
        /// wp_pubkey, ipv6_prefix and vpn_protocol parameters hide their fields, so the given
        /// values are saved but the fields stay as they were. TryToConnectAsync passes the fields
        /// themselves, so there the two agree.
        /// </summary>
        void SaveDataChanges(string name, string ip, string protocol, string wp_pubkey, string ipv6_prefix, string _port, string vpn_protocol)
        {

            RegistrationData rd = new RegistrationData();
            if (rd.ReadFromStorage())
            {
                license_key = rd.RegistrationObject.LicenseKey;
                activated = rd.RegistrationObject.Activated;

                hostname = name;
                run_on_startup = rd.RegistrationObject.RunOnStartup;
                auto_connect_on_startup = rd.RegistrationObject.AutoConnectOnStartup;
                display_desktop_notifications = rd.RegistrationObject.DisplayDesktopNotifications;
                ip_address = ip;
                port = _port;

                rd.SaveRegistrationObject(license_key, activated,
                                         run_on_startup,
                                         auto_connect_on_startup,
                                         display_desktop_notifications,
                                         stealth_mode,
                                         get_fresh_servers, dark_layout, hostname, ip_address, protocol, port, wp_pubkey, ipv6_prefix, vpn_protocol, backup_vpn_protocol, text_displayed, infoVersion, exited);

                rd.PersistToStorage();
            }

        }
        /// <summary>
        /// Waits until the asynchronous attempt completes, and returns whatever that attempt
        /// returns. The attempt runs on the UI thread, since it reads and sets controls, and the UI
        /// thread keeps handling its messages meanwhile, so the attempt's awaits can resume there.
        /// </summary>
        public bool TryToConnect(bool switchServer = false)
        {
            return Dispatcher.Invoke(() =>
            {
                Task<bool> attempt = TryToConnectAsync(switchServer);
                DispatcherFrame frame = new DispatcherFrame();
                // The continuation may run on any thread. Clearing Continue is what makes
                // PushFrame return once the attempt has finished, whether it succeeded or failed.
                attempt.ContinueWith(_ => frame.Continue = false);
                // PushFrame runs a nested message loop on the UI thread. Awaits inside the attempt
                // that resume on this thread can still run, which a plain blocking wait on Result
                // here could not allow.
                Dispatcher.PushFrame(frame);
                // The frame ends only after the attempt has completed, so Result returns at once
                // rather than blocking.
                return attempt.Result;

            });

        }

        /// <summary>
        /// Connects, or with switchServer switches, to the server picked in LocationCB. If there
        /// are no locations, or a disconnect is in progress, nothing is connected and only the
        /// selected server's details are saved. Any exception ends in the timeout error display.
        /// </summary>
        async Task<bool> TryToConnectAsync(bool switchServer = false)
        {

            // The switchServer flag is written into the log text as True or False.
            log.LogWrite($"Trying to connect to VPN {switchServer}");
           
            bool conn = false;

            try
            {
                // A connect needs at least one location and no disconnect in progress. Otherwise
                // the else branch only records the selected server's details.
                if (LocationCB.HasItems && !disconnecting)
                {
                    // Both fields keep the host in use before this attempt. last_hostname is then
                    // overwritten with the target once it is known.
                    old_hostname = hostname;
                    last_hostname = hostname;

                    Location selectedItem = LocationCB.SelectedItem as Location;
                    string name = null;
                    if (selectedItem != null)
                    {
                        name = selectedItem.HostName;
                    }

                    else
                    {
                        // With no selection, the first location in the user's country is chosen,
                        // falling back to the first item.
                        var ix = LocationCB.Items.Cast<Location>().ToList().FindIndex(x => x.Country == this.country_code);
                        // FindIndex gives -1 when no location matches the country, so the first
                        // item is chosen instead. HasItems guarantees that index 0 exists here.
                        if (ix >= 0)
                            LocationCB.SelectedIndex = ix;
                        else
                            LocationCB.SelectedIndex = 0;
                        selectedItem = LocationCB.SelectedItem as Location;
                        name = selectedItem.HostName;

                    }

                    last_hostname = name;
                    if (name != null)
                    {
                        connStatus = 9;
                        // The first server whose hostname equals the location's host is used. With
                        // no match, nothing is connected and the UI state is left unchanged.
                        Server server = ServerList.FirstOrDefault(s => s.hostname == name);
                        if (server != null)
                        {
                            last_hostname = name;
                            last_ip_address = server.ip;

                            // Both hostname and ip_address are set before VPNConnecting, because
                            // VPNConnecting selects the location entry by hostname. The location
                            // list stays disabled and switching stays set while the switch command
                            // is awaited.
                            if (switchServer)
                            {

                                LocationCB.IsEnabled = false;
                                switching = true;

                                ip_address = server.ip;
                                hostname = server.hostname;
                                VPNConnecting();

                                await SendSwitchCommand();

                                // If SendSwitchCommand throws, this line is skipped. The catch
                                // block's timeout path still re-enables the list through
                                // VPNDisconnected.
                                LocationCB.IsEnabled = true;
                                

                            }
                            else
                            {
                                if (!disconnecting)
                                {
                                    VPNConnecting();

                                    // The combo index is shifted by one. For example,
                                    // SelectedIndex 2 gives 3, which is kept only when SS2 is set
                                    // and otherwise drops to 0. SelectedIndex 3 gives 4, which is
                                    // above 3 and so becomes 0. No selection (-1) gives 0.
                                    int index = DefaultVPNCB.SelectedIndex + 1;

                                    if (!stealth_mode)
                                    {
                                        if (index > 3)
                                            index = 0;

                                        if (!SS2 && index > 2)
                                            index = 0;

                                        // The protocol command is sent only when the chosen index
                                        // differs from current_protocol, so reconnecting with an
                                        // unchanged protocol skips SetVPNCommandAsync.
                                        if (current_protocol != index)
                                        {
                                            log.LogWrite("Current protocol-index:" + current_protocol + "-" + index);
                                            await SetVPNCommandAsync(index);
                                        }
                                    }
                                    else
                                    {
                                        // Stealth mode ignores the combo box: index 3 with SS2
                                        // set, otherwise 0. In this branch no protocol command is
                                        // sent.
                                        if (SS2)
                                            index = 3;
                                        else
                                            index = 0;
                                    }

                                    // These fields are set before the connect command, so later
                                    // saves use this server. The protocol is fixed to tcp with
                                    // tcp_port1 as the port, and vpn_protocol holds the index as
                                    // text, such as "3".
                                    ip_address = server.ip;
                                    protocol = "tcp";
                                    port = server.tcp_port1;
                                    wp_pubkey = server.wg_public;
                                    ipv6_prefix = server.ipv6_prefix;
                                    vpn_protocol = index.ToString();

                                    // The flag is checked again because a disconnect may have
                                    // begun while SetVPNCommandAsync was awaited.
                                    if (!disconnecting)
                                    {
                                        // The WireGuard port and the second TCP port are converted
                                        // to strings and sent along with the TCP connect details.
                                        await SendConnectCommand(name, server.ip, "tcp", server.tcp_port1,
                                                                 server.wg_public, server.ipv6_prefix, server.wg_port.ToString(), server.tcp_port2.ToString()
                                         );
                                    }
                                }

                            }
                        }
                    }

                }
                else
                {
                    // This branch also handles an empty list or a disconnect in progress. It does
                    // not connect; it only records the server that matches the current selection.
                    var selectedItem = LocationCB.SelectedItem as Location;
                    string name = null;
                    if (selectedItem != null)
                    {
                        name = selectedItem.HostName;
                    }

                    else
                    {
                        var ix = LocationCB.Items.Cast<Location>().ToList().FindIndex(x => x.Country == this.country_code);
                        if (ix >= 0)
                            LocationCB.SelectedIndex = ix;
                        else
                            LocationCB.SelectedIndex = 0;
                        // An empty list leaves nothing selected, and so no name and no server.
                        selectedItem = LocationCB.SelectedItem as Location;
                        // The null-conditional keeps an empty list from throwing here. name stays
                        // null.
                        name = selectedItem?.HostName;

                    }
                    Server server = ServerList.FirstOrDefault(s => s.hostname == name);
                    if (server != null)
                    {
                        ip_address = server.ip;
                        hostname = server.hostname;
                        wp_pubkey = server.wg_public;
                        protocol = "tcp";
                        port = server.tcp_port1;
                        ipv6_prefix = server.ipv6_prefix;
                        // This is persisted only if the stored registration reads successfully.
                        // Only a matched server reaches this save.
                        SaveDataChanges(hostname, ip_address, protocol, wp_pubkey, ipv6_prefix, port, vpn_protocol);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception in the attempt, including failures of the awaited commands, ends
                // here. ShowTimeoutError resets the UI to disconnected and shows a red banner.
                ShowTimeoutError();
            }

            return conn;
        }

        /// <summary>
        /// Each call replaces _connectionTimer with a new DispatcherTimer that ticks every ten
        /// seconds on the UI thread. VPNConnecting, VPNDisconnected and the check itself stop it
        /// through this field.
        /// </summary>
        void StartConnectionMonitor()
        {
            log.LogWrite("Checking internet connection timer");

            _connectionTimer = new DispatcherTimer();
            _connectionTimer.Interval = TimeSpan.FromSeconds(10);
            _connectionTimer.Tick += async (s, e) =>
            {
                await CheckInternetConnectionAndUpdateUI();
            };
            _connectionTimer.Start();

        }
        /// <summary>
        /// The timer is restarted only when Connected is still true and the check finds internet.
        /// In every other case it stays stopped, so monitoring ends until a later VPNConnected
        /// calls StartConnectionMonitor again.
        /// </summary>
        async Task CheckInternetConnectionAndUpdateUI()
        {
            // Disable the timer to prevent re-entrancy
            _connectionTimer.Stop();

            // Perform the connection check on a background thread
            bool hasInternet = await Task.Run(() => CheckInternetConnectionPeriodicallyAsync(3));

            // Connected is read after the background check, so a disconnect or logout that happens
            // during the check is taken into account.
            if (Connected)
            {

                if (!hasInternet)
                {
                    log.LogWrite("Internet connection lost");


                    // The disconnect is routed through the dispatcher because the UI is updated
                    // after a background check. ShowInternetError resets the UI through
                    // VPNDisconnected itself, so the disconnect is counted once.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // The timer stays stopped after this error, so no further checks run until
                        // a new connection starts another monitor.
                        _connectionTimer.Stop();
                        ShowInternetError();

                    });



                }
                else
                {
                    _connectionTimer.Start();

                }

            }
            else
            {
                // When not connected, the monitor stops for good and any running speed test is
                // cancelled.
                SpeedTest.Cancel();
                _connectionTimer.Stop();
            }
        }

        /// <summary>
        /// This goes through Dispatcher.Invoke, so it can be called from any thread. Protocol and
        /// stealth controls stay locked, but the location list is enabled so a connected user can
        /// pick another server; TryToConnectAsync's switch path handles that change.
        /// </summary>
        void VPNConnected(string text = "")
        {
            Dispatcher.Invoke(() =>
            {

                log.LogWrite("VPNConnected");
                DefaultVPNCB.IsEnabled = false;
                BackupVPNCB.IsEnabled = false;
                LocationCB.IsEnabled = true;
              
                StealthModeChK.IsEnabled = false;
                TextB4.IsEnabled = false;
                StealthModePanel.IsEnabled = false;
                disconnecting = false;

                ToggleButtonOn.Visibility = Visibility.Visible;
                ToggleButtonOff.Visibility = Visibility.Collapsed;

                StatusTextRed.Visibility = Visibility.Collapsed;
                Description.Visibility = Visibility.Collapsed;
                Description1.Visibility = Visibility.Collapsed;
                Description2.Visibility = Visibility.Collapsed;
                StatusTextGreen.Visibility = Visibility.Visible;
                StatusConnecting.Visibility = Visibility.Collapsed;



                // A balloon appears only when notifications are on, a tray icon exists and the
                // window is minimized. An empty text falls back to a fixed connected message.
                if (display_desktop_notifications)
                    if (App.notifyTrayIcon != null)
                        if (WindowState == WindowState.Minimized)
                            if (text != "")
                                App.notifyTrayIcon.ShowBalloonTip(2000, "TelteRia VPN", text, ToolTipIcon.Info);
                            else
                                App.notifyTrayIcon.ShowBalloonTip(2000, "TelteRia VPN", "Connected to VPN", ToolTipIcon.Info);

                // Polling and the internet monitor start only after the UI shows the connected
                // state.
                StartPolling(status_cmd, 5);
                StartConnectionMonitor();

            });

        }
        /// <summary>
        /// The monitor timer is stopped first, so no internet check can report a loss while the
        /// connection is being set up.
        /// </summary>
        void VPNConnecting()
        {
            Dispatcher.Invoke(() =>
            {
                log.LogWrite("VPNConnecting");

                if (_connectionTimer != null)
                    _connectionTimer.Stop();

                // With no hostname, the location for the user's country is selected. FindIndex
                // returns -1 when nothing matches, and setting SelectedIndex to -1 clears the
                // selection.
                if (hostname == "")
                {
                    int location_combo_index = LocationList.FindIndex(p => p.Country == country_code);
                    LocationCB.SelectedIndex = location_combo_index;
                }
                else
                {
                    int location_combo_index = LocationList.FindIndex(p => p.HostName == hostname);
                    LocationCB.SelectedIndex = location_combo_index;
                }

                SpeedTest.Cancel();
                DownloadSpeed.Text = "0" + " Mbps";
                UploadSpeed.Text = "0" + " Mbps";

                // All settings controls and the toggle are disabled, so nothing can be changed or
                // restarted until VPNConnected or VPNDisconnected re-enables them.
                DefaultVPNCB.IsEnabled = false;
                BackupVPNCB.IsEnabled = false;
                LocationCB.IsEnabled = false;
               
                StealthModeChK.IsEnabled = false;
                TextB4.IsEnabled = false;
                StealthModePanel.IsEnabled = false;

                ToggleButtonOn.Visibility = Visibility.Collapsed;
                ToggleButtonOff.Visibility = Visibility.Visible;
                ToggleButtonOff.IsEnabled = false;

                StatusTextRed.Visibility = Visibility.Collapsed;
                Description.Visibility = Visibility.Collapsed;
                Description1.Visibility = Visibility.Collapsed;
                Description2.Visibility = Visibility.Collapsed;
                StatusTextGreen.Visibility = Visibility.Collapsed;
                StatusConnecting.Visibility = Visibility.Visible;


                if (display_desktop_notifications)
                    if (App.notifyTrayIcon != null)
                        if (WindowState == WindowState.Minimized)
                            App.notifyTrayIcon.ShowBalloonTip(2000, "TelteRia VPN", "Connecting to VPN", ToolTipIcon.Info);


            });
        }
        /// <summary>
        /// When keepNotification is false, the three banners are hidden. Passing true keeps a
        /// banner that is already showing.
        /// </summary>
        void VPNDisconnected(bool keepNotification = false)
        {
            Dispatcher.Invoke(() =>
            {
                log.LogWrite("VPNDisconnected");
                if (_connectionTimer != null)
                    _connectionTimer.Stop();

                SpeedTest.Cancel();
                // text_displayed counts disconnects and is saved each time. Description and
                // Description1 show for the first three: for example, from a stored 0 the third
                // disconnect gives 3 and the banners still show, while the fourth gives 4 and they
                // are hidden. Description2 is only ever hidden here.
                text_displayed++;
                if (text_displayed > 3)
                {
                    Description.Visibility = Visibility.Collapsed;
                    Description1.Visibility = Visibility.Collapsed;
                    Description2.Visibility = Visibility.Collapsed;
                }
                else
                {
                    Description.Visibility = Visibility.Visible;
                    Description1.Visibility = Visibility.Visible;
                }
                SaveDataTextDisplayed();

                DefaultVPNCB.IsEnabled = true;
                BackupVPNCB.IsEnabled = true;
                LocationCB.IsEnabled = true;
              
                StealthModeChK.IsEnabled = true;
                TextB4.IsEnabled = true;
                StealthModePanel.IsEnabled = true;

                ToggleButtonOn.Visibility = Visibility.Collapsed;
                ToggleButtonOff.Visibility = Visibility.Visible;
                ToggleButtonOff.IsEnabled = true;

                StatusTextRed.Visibility = Visibility.Visible;
                StatusTextGreen.Visibility = Visibility.Collapsed;
                StatusConnecting.Visibility = Visibility.Collapsed;

                if (!keepNotification)
                {
                    RedNotification.Visibility = Visibility.Hidden;
                    GreenNotification.Visibility = Visibility.Hidden;
                    GrayNotification.Visibility = Visibility.Hidden;
                }

                DownloadSpeed.Text = "0" + " Mbps";
                UploadSpeed.Text = "0" + " Mbps";

                LocationCB.IsEnabled = true;
            });
        }
        /// <summary>
        /// Connected is cleared before the UI reset, so a monitor check that is still running sees
        /// a disconnected state and stops its timer.
        /// </summary>
        public void Logout()
        {
            log.LogWrite("Logout");

            Connected = false;
            VPNDisconnected();

            RegistrationData rd = new();
            if (rd.ReadFromStorage())
            {
                // Activation is cleared in storage only if the stored registration can be read.
                rd.SetActivated(false);
                rd.PersistToStorage();
            }

            // The logout command runs on the thread pool and is not awaited, so the login fields
            // appear before it finishes.
            Task.Run(async () =>
            {
                return await SendLogoutCommandAsync();

            });
            DisableButtons();
            ShowLoginFields();

        }
        /// <summary>
        /// VPNDisconnected runs first because it hides all banners; the red notification shown
        /// afterwards then stays visible. The message uses the hostname, ip_address and
        /// protocol_name values as they stand at that moment.
        /// </summary>
        private void ShowTimeoutError()
        {
            Dispatcher.Invoke(() =>
            {
                log.LogWrite("ShowTimeoutError");
                VPNDisconnected();

                if (hostname != "")
                    ShowRedNotification("Timeout to " + hostname + " ip_address:" + ip_address + " using " + protocol_name);
                else
                    ShowRedNotification("Timeout occured");


                DownloadSpeed.Text = "0" + " Mbps";
                UploadSpeed.Text = "0" + " Mbps";

            });

        }

        /// <summary>
        /// The order here is the same as in ShowTimeoutError: the UI reset comes first, then the
        /// red banner. Without a hostname, a general message is shown instead.
        /// </summary>
        private void ShowInternetError()
        {
            Dispatcher.Invoke(() =>
            {
                log.LogWrite("ShowInternetError");
                VPNDisconnected();
                if (hostname != "")
                    ShowRedNotification("Disconnected from " + hostname + " ip_address:" + ip_address + " using " + protocol_name);
                else
                    ShowRedNotification("VPN disconnected. Check your internet connection or try switching servers.");
            });
        }

        public static string GetBrowser()
        {
            return string.Empty;
        }
        /// <summary>
        /// Each branch starts a process for the URL. Any exception falls back to a plain
        /// Process.Start of the URL.
        /// </summary>
        public static void NavigatetoUrl(string url)
        {
            // The value is a constant that starts with chr, so the first branch runs and the URL
            // opens through the shell's default handler. The other branches take effect only if
            // this value changes.
            string browser = "chr";

            try
            {
                if (browser != string.Empty)
                {
                    if (browser.StartsWith("chr"))
                    {
                        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    }
                    else if (browser.StartsWith("fi"))
                    {
                        Process.Start("firefox", url);
                    }
                    else if (browser.Contains("edge"))
                    {
                        Process.Start("microsoft-edge:" + url);
                    }
                    else if (browser.StartsWith("ie"))
                    {
                        Process.Start("iexplore", url);
                    }
                    else if (browser.StartsWith("saf"))
                    {
                        Process.Start("safari", url);
                    }
                    else
                    {
                        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    }
                }
                else
                {
                    Process.Start(url);
                }
            }
            catch
            {
                Process.Start(url);
            }
        }
        /// <summary>
        /// Shows a modal dialog centred on this window. WPF's nullable DialogResult is mapped as
        /// follows: true gives Yes, false gives No, and no result gives None.
        /// </summary>
        internal System.Windows.Forms.DialogResult ShowCustomMessageBox(string message, string caption = "Default caption", bool dialog = false)
        {
            var prompt = new CustomDialogWindow(caption, message, dialog);
            prompt.Owner = this;
            prompt.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            prompt.WindowState = WindowState.Normal;

            prompt.ShowDialog();
            if (prompt.DialogResult.HasValue)
                if (prompt.DialogResult.Value)
                    return System.Windows.Forms.DialogResult.Yes;
                else
                    return System.Windows.Forms.DialogResult.No;
            else
                return System.Windows.Forms.DialogResult.None;

        }

        /// <summary>
        /// The dialog is shown only when _shown is set; otherwise the call does nothing. Unlike
        /// ShowInfoMessageBox, this version shows no shadow overlay.
        /// </summary>
        internal void ShowInfoMessageBox2(string message, string caption = "Default caption")
        {
            if (_shown)
            {
                var prompt = new CustomInfoWindow(caption, message);
                prompt.Owner = this;
                prompt.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                prompt.WindowState = WindowState.Normal;

                prompt.ShowDialog();
            }
        }

        internal void ShowInfoMessageBox(string message, string caption = "Error")
        {
            if (_shown)
            {
                var prompt = new CustomInfoWindow(caption, message);
                prompt.Owner = this;
                prompt.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                prompt.WindowState = WindowState.Normal;

                // The overlay is hidden in the Closed handler, so it clears however the dialog is
                // closed. The handler is attached before ShowDialog, because ShowDialog blocks
                // until the window closes.
                ShadowOverlay.Visibility = Visibility.Visible;
                prompt.Closed += (s, e) =>
                {
                    ShadowOverlay.Visibility = Visibility.Collapsed;

                };
                prompt.ShowDialog();

            }
        }

        void ShowInfoWindow(string message, string caption)
        {
            ShowInfoMessageBox(message, caption);
        }

        /// <summary>
        /// Only the red banner is shown, with the given text. When the window is not minimized,
        /// dispatcherTimer is started. When it is minimized, all three banners are collapsed at
        /// once, so none remains on screen.
        /// </summary>
        private void ShowRedNotification(string text)
        {
            log.LogWrite("ShowRedNotification");
            RedNotification.Visibility = Visibility.Visible;
            GreenNotification.Visibility = Visibility.Collapsed;
            GrayNotification.Visibility = Visibility.Collapsed;
            RedNotification.Text = text;

            if (!this.minimized)
                dispatcherTimer.Start();
            else
            {
                RedNotification.Visibility = Visibility.Collapsed;
                GreenNotification.Visibility = Visibility.Collapsed;
                GrayNotification.Visibility = Visibility.Collapsed;
            }

        }

        private void ShowGreenNotification(string text, bool vanish = true)
        {
            log.LogWrite("ShowGreenNotification");

            GreenNotification.Visibility = Visibility.Visible;
            RedNotification.Visibility = Visibility.Collapsed;
            GrayNotification.Visibility = Visibility.Collapsed;
            GreenNotification.Text = text;

            log.LogWrite("minimized=" + minimized);
            // dispatcherTimer is started only when vanish is true and the window is not minimized.
            if (vanish && !minimized)
                dispatcherTimer.Start();
            else
            {
                RedNotification.Visibility = Visibility.Collapsed;
                GreenNotification.Visibility = Visibility.Collapsed;
                GrayNotification.Visibility = Visibility.Collapsed;

            }
            log.LogWrite("ShowGreenNotification exit");

        }

        private void ShowGrayNotification(string text, bool vanish = false)
        {
            log.LogWrite("ShowGrayNotification");

            GreenNotification.Visibility = Visibility.Collapsed;
            RedNotification.Visibility = Visibility.Collapsed;
            GrayNotification.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// The int overloads of SaveDataChanges use odd codes for on and even codes for off: 1/0
        /// for run on startup, 3/2 for auto connect, 5/4 for notifications and 11/10 for dark
        /// layout. Here the startup entry is added before the setting is saved.
        /// </summary>
        void RunOnStartupChk_Checked(object sender, RoutedEventArgs e)
        {
            AddToStartup();
            SaveDataChanges(1);
        }
        void RunOnStartupChk_Unchecked(object sender, RoutedEventArgs e)
        {
            RemoveStartup();
            SaveDataChanges(0);
        }
        void AutoConnectChk_Checked(object sender, RoutedEventArgs e)
        {
            SaveDataChanges(3);
        }

        void AutoConnectChk_Unchecked(object sender, RoutedEventArgs e)
        {
            SaveDataChanges(2);
        }

        void DisplayDesktopNotChk_Checked(object sender, RoutedEventArgs e)
        {
            SaveDataChanges(5);
        }

        void DisplayDesktopNotChk_Unchecked(object sender, RoutedEventArgs e)
        {

            SaveDataChanges(4);
        }

        void DarkLayoutChK_Checked(object sender, RoutedEventArgs e)
        {

            SaveDataChanges(11);
        }
        void DarkLayoutChK_Unchecked(object sender, RoutedEventArgs e)
        {
            SaveDataChanges(10);
        }

        void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;


            WindowState = WindowState.Minimized;
            // minimized is read by the notification methods to decide whether to start the banner
            // timer or collapse the banners.
            minimized = true;
        }

        /// <summary>
        /// Clicking the label toggles the checkbox and saves the matching code. Setting IsChecked
        /// also raises the box's Checked or Unchecked event, so any handler attached to that event
        /// runs as well. IsChecked.Value throws if the box is indeterminate.
        /// </summary>
        private void TextBlock1_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (RunOnStartupChk.IsChecked.Value)
            {
                RunOnStartupChk.IsChecked = false;
                SaveDataChanges(0);
            }
            else
            {
                RunOnStartupChk.IsChecked = true;
                SaveDataChanges(1);
            }
        }

        private void TextBlock2_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (AutoConnectChk.IsChecked.Value)
            {
                AutoConnectChk.IsChecked = false;
                SaveDataChanges(2);
            }
            else
            {
                AutoConnectChk.IsChecked = true;
                SaveDataChanges(3);
            }
        }

        private void TextBlock3_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (DisplayDesktopNotChk.IsChecked.Value)
            {
                DisplayDesktopNotChk.IsChecked = false;
                SaveDataChanges(4);
            }
            else
            {
                DisplayDesktopNotChk.IsChecked = true;
                SaveDataChanges(5);
            }
        }

        /// <summary>
        /// After logging out, the settings and status panels are hidden and the login panel is
        /// shown.
        /// </summary>
        private void Logout_text_click(object sender, MouseButtonEventArgs e)
        {
            Logout();
            SettingsPanel.Visibility = Visibility.Collapsed;
            StatusPanel.Visibility = Visibility.Collapsed;
            LoginPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The async measurement runs on the thread pool and the caller blocks on Result. Because
        /// the await does not capture the UI context, blocking from the UI thread here does not
        /// wait on itself.
        /// </summary>
        public string GetInternetSpeed()
        {
            return Task.Run(async () =>
            {
                return await GetInternetSpeedAsync();

            }).Result;

        }
        /// <summary>
        /// Tries up to three times, each with a new HttpClient, and stops after the first success.
        /// Every exception, including cancellation through ct, counts as one failed try. After
        /// three failures the result is an empty string.
        /// </summary>
        public async Task<string> GetInternetSpeedAsync(CancellationToken ct = default(CancellationToken))
        {

            string ret_value = string.Empty;

            int count = 0;

            while (ret_value == string.Empty && count < 3)
            {
                try
                {
                    using (HttpClient client = new HttpClient())
                    {
                        int numberOfBytesRead = 0;
                        // Reads are made in chunks of up to 64,000 bytes. Only the total count is
                        // kept, not the content.
                        Memory<byte> buffer = new byte[64 * 1000];
                        using Stream stream = await client.GetStreamAsync("https://www.google.com", ct);


                        // Timing starts only after GetStreamAsync has returned with the response
                        // headers, so connection setup is not counted in the measured time.
                        DateTime dt1 = DateTime.UtcNow;
                        for (int i = 0; i < 10; i++)
                        {
                            int count1;
                            // Each read adds its byte count, and a read of 0 marks the end of the
                            // stream.
                            while ((count1 = await stream.ReadAsync(buffer, ct)) >= 1)
                            {
                                numberOfBytesRead += count1;
                            }
                        }
                        DateTime dt2 = DateTime.UtcNow;

                        // For example, 2,097,152 bytes read in 0.5 seconds are 16 megabits, and
                        // 16 / 0.5 = 32 is shown as "32 Mbps".
                        var bytesInMb = 1024.0 * 1024.0;
                        var mb = numberOfBytesRead * 8 / bytesInMb;
                        var seconds = (dt2 - dt1).TotalSeconds;
                        // The rate is rounded to two decimals and formatted with the current
                        // culture.
                        ret_value = String.Format("{0} Mbps", Math.Round(mb / seconds, 2));

                        break;
                    }
                }
                catch (Exception ex)
                {
                    count++;
                }
            }
            return ret_value;
        }

        /// <summary>
        /// The body is returned only for a success status code; any other status gives null.
        /// Exceptions from the request are not caught here and reach the caller.
        /// </summary>
        public static async Task<string> HttpGetAsync(string uri)
        {
            string content = null;
            using HttpClient client = new HttpClient();
            using var response = await client.GetAsync(uri);
            if (response.IsSuccessStatusCode)
            {
                content = await response.Content.ReadAsStringAsync();
            }
            return content;
        }

    }

}
