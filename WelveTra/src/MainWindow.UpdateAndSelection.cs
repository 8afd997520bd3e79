/*
 * Handles the service's update prompt, the update-check timer and the main window's protocol,
 * stealth-mode and location selectors. For command 51 it dims the window and shows a modal update
 * dialog. If the user accepts, it sends command 53 over the local named pipe, logs out and shuts
 * the app down. The selection handlers share window fields such as vpn_protocol, hostname,
 * stealth_mode, first_run and Connected with the rest of the class: they load a server list with
 * ReadServersFile, copy the chosen server's details into those fields and persist them through
 * SaveDataChanges. The ComboBox Loaded handlers make a click open a list and a click on its top
 * strip close it.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Security.AccessControl;


namespace WelveTra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    /// 
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Only command 51 is handled here; any other cmd value falls through the switch and does
        /// nothing. Because this is async void, the caller does not wait for the dialog or the
        /// shutdown.
        /// </summary>
        private async void ProcessUpdateResponse(int cmd, string msg)
        {
            switch (cmd)
            {
                case 51:
                    ShadowOverlay.Visibility = Visibility.Visible;
                    UpdateWindow window = new UpdateWindow();
                    window.Owner = this;
                    window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    window.WindowState = WindowState.Normal;
                    // The overlay is hidden on Closed, so it goes away whether the dialog was
                    // accepted, cancelled or closed from the title bar.
                    window.Closed += (s, e) =>
                    {
                        ShadowOverlay.Visibility = Visibility.Hidden;
                    };
                    // Shutdown needs both a true dialog result and UserAcceptedUpdate; otherwise
                    // the window just returns to normal.
                    if (window.ShowDialog() == true && window.UserAcceptedUpdate)
                    {
                        // SendConfirmUpdate only queues the pipe write on the thread pool and
                        // returns at once, so the logout below can start before the confirmation
                        // has been written.
                        SendConfirmUpdate();
                        if (display_desktop_notifications)
                        {
                            if (App.notifyTrayIcon != null && display_desktop_notifications)
                            {
                                App.notifyTrayIcon.ShowBalloonTip(5000, "TelteRia VPN", "Exiting the app, please wait", System.Windows.Forms.ToolTipIcon.Info);
                            }
                            // Pauses 2 seconds after the notice, and only when notifications are
                            // on, before logout is started. The pauses here are awaited, so the
                            // window keeps responding while the app exits.
                            await Task.Delay(2000);
                        }
                        // Logout runs on the thread pool and t1 is never awaited; the loop below
                        // watches the LogoutSuccess field instead of the task result.
                        Task<bool> t1 = Task.Run(async () => await SendLogoutCommandAsync());

                        int x = 0;
                        // Polls every 500 ms while x goes from 0 to 25, so the wait is at most 25
                        // × 500 ms = 12.5 s. After that the app shuts down even if logout never
                        // reported success.
                        while (LogoutSuccess != true && x <= 24)
                        {
                            await Task.Delay(500);
                            x++;
                            // The notice is repeated when x reaches 12 and 24, about every 6
                            // seconds of waiting.
                            if (x % 12 == 0)
                            {
                                if (App.notifyTrayIcon != null && display_desktop_notifications)
                                {
                                    App.notifyTrayIcon.ShowBalloonTip(5000, "TelteRia VPN", "Exiting the app, please wait", System.Windows.Forms.ToolTipIcon.Info);
                                }
                            }

                        }

                        App.notifyTrayIcon?.Dispose();
                        System.Windows.Application.Current.Shutdown();
                    };
                    break;
            }
        }

        public void SendConfirmUpdate()
        {
            Task.Run(() =>
            {
                // "." names the local machine, so the command goes to a pipe server on this
                // computer. The using block disposes the pipe after the reply is read.
                using (var pipeClient = new NamedPipeClientStream(".", "dpvpnpipe", PipeDirection.InOut))
                {
                    string json = "{\"cmd\":53}"; //confirm update
                    log.LogWrite("Sending a command: " + json + "\n");

                    // Connect throws if no server answers within timeout. The exception stays
                    // inside the unobserved task and is not logged here.
                    pipeClient.Connect(timeout);
                    pipeClient.ReadMode = System.IO.Pipes.PipeTransmissionMode.Message;
                    // last_command_result is cleared before the write so that ReadMessage fills it
                    // with this command's reply, not an older one.
                    last_command_result = "";

                    //write bytes to the pipe
                    byte[] message_bytes = System.Text.Encoding.Default.GetBytes(json);
                    pipeClient.Write(message_bytes, 0, message_bytes.Length);
                    ReadMessage(pipeClient);
                }
            });
        }

        private async void FirstRun_Tick(object sender, EventArgs e)
        {
            // The timer is stopped before the await so no second tick can start another check
            // while this one runs.
            updateTimer.Stop();
            await CheckForUpdateThreadAsync();
            // After the first check, the handler swaps itself for DailyRun_Tick and the timer
            // restarts with a 24-hour interval, so later checks run once a day.
            updateTimer.Tick -= FirstRun_Tick;
            updateTimer.Tick += DailyRun_Tick;
            updateTimer.Interval = TimeSpan.FromHours(24);
            updateTimer.Start();
        }

        private async void DailyRun_Tick(object sender, EventArgs e)
        {
            await CheckForUpdateThreadAsync();
        }
        private async void ToggleButtonOn_Click(object sender, RoutedEventArgs e)
        {
            // disconnecting is set before the await so that LocationCB_SelectionChanged will not
            // start a reconnect while the disconnect is in progress.
            disconnecting = true;
            await DisconnectAsync();
            VPNDisconnected(false);
        }
        private void ComboBox3_Loaded(object sender, RoutedEventArgs e)
        {
            ComboBox cmb = sender as ComboBox;
            // Passing true as handledEventsToo means this handler runs even when a child element
            // of the ComboBox has already handled the click.
            cmb.AddHandler(PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler((ss, ee) =>
                {
                    if (!cmb.IsDropDownOpen)
                    {
                        cmb.IsDropDownOpen = true;
                        ee.Handled = true;
                    }
                    else
                    {
                        Point p = ee.GetPosition(cmb);
                        // With the list open, a click between Y = 0 and 45 on the closed part
                        // closes it. For example, Y = 30 closes the list, while Y = 80 or a
                        // negative Y passes through to the rest of the control.
                        if (p.Y <= 45 && p.Y >= 0)
                        {
                            cmb.IsDropDownOpen = false;
                            ee.Handled = true;
                        }
                    }
                }), true);
        }

        private void ComboBox2_Loaded(object sender, RoutedEventArgs e)
        {
            ComboBox cmb = sender as ComboBox;
            cmb.AddHandler(PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler((ss, ee) =>
                {
                    if (!cmb.IsDropDownOpen)
                    {
                        cmb.IsDropDownOpen = true;
                        ee.Handled = true;
                    }
                    else
                    {
                        Point p = ee.GetPosition(cmb);
                        if (p.Y <= 45 && p.Y >= 0)
                        {
                            cmb.IsDropDownOpen = false;
                            ee.Handled = true;
                        }
                    }
                }), true);
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item_val = (sender as ComboBox).SelectedItem;
        }

        private async void LocationCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // In every branch the new selection is stored, either to reconnect to it or to save
            // its details as the target server.
            log.LogWrite($"LocationCB_SelectionChanged discon: {disconnecting} switch: {switching} minimized: {minimized} connected: {Connected}");
            selection_changed = true;
            selectedLocation = LocationCB.SelectedItem as Location;
            // A live connection is switched to the new location only when no disconnect or switch
            // is already under way.
            if (!disconnecting && Connected && !switching)
            {
                log.LogWrite("LocationCB_SelectionChanged trying to connect...");
                await TryToConnectAsync(true);
            }
            else
            {
                Location location = LocationCB.SelectedItem as Location;
                string hostname = null;

                if (location != null)
                {
                    hostname = location.HostName;
                }
                else
                {
                    //select first item with current country code
                    List<Location> items = LocationCB.Items.Cast<Location>().ToList();
                    // With nothing selected, the first location matching country_code is picked,
                    // or index 0 when none matches. An empty list leaves nothing selected, and so
                    // no hostname and no server.
                    int index = items.FindIndex(x => x.Country == country_code);
                    // Changing SelectedIndex here raises SelectionChanged again, so this handler
                    // runs a second time with a non-null location.
                    LocationCB.SelectedIndex  = index >= 0 ? index:0;
                    location = LocationCB.SelectedItem as Location;
                    hostname = location?.HostName;
                }

                // If no server in ServerList has this hostname, nothing is copied or saved.
                Server server = ServerList.FirstOrDefault(s => s.hostname == hostname);
                if (server != null)
                {
                    ip_address = server.ip;
                    // this.hostname is the field; the plain hostname in this method is the local
                    // variable. Both hold the same value once a server has matched.
                    this.hostname = server.hostname;
                    wp_pubkey = server.wg_public;
                    // As on connect, protocol is the transport name and port is tcp_port1.
                    port = server.tcp_port1;
                    // The transport is reset to tcp on every location change, whatever it was
                    // before.
                    this.protocol = "tcp"; //default to tcp
                    ipv6_prefix = server.ipv6_prefix;
                    SaveDataChanges(hostname, ip_address, protocol, wp_pubkey, ipv6_prefix, port, vpn_protocol);
                }
            }
        }

        private async void StealthModeChK_Checked(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // stealth_mode is set even while connected; the server list and the protocol combos
            // only change when disconnected.
            stealth_mode = true;
            if (!Connected)
            {
                DefaultVPNCB.IsEnabled = false;
                BackupVPNCB.IsEnabled = false;
                // Stealth mode loads list 3 when SS2 is set and list 0 otherwise.
                ReadServersFile(SS2 ? 3 : 0);
                SaveDataChanges(7);
            }
        }

        private async void StealthModeChK_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking while autoconnect is on or while connected leaves stealth_mode true and
            // the combos disabled.
            if (!autoconnect && !Connected)
            {
                DefaultVPNCB.IsEnabled = true;
                BackupVPNCB.IsEnabled = true;
                stealth_mode = false;
                // Converts the combo index to a server-list number using the same mapping as
                // DefaultVPNCB_SelectionChanged. For example, with SS2 off, index 2 gives 3, which
                // is past 2, so it becomes 0 (OpenVPN). An index of -1 gives 0.
                int index = DefaultVPNCB.SelectedIndex + 1;
                if (SS2 && index > 3)
                {
                    index = 0;
                }
                if (!SS2 && index > 2)
                {
                    index = 0;
                }
                ReadServersFile(index);
                SaveDataChanges(6);
            }
        }

        private void DefaultVPNCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The first selection change, or any change while autoconnect is on, only sets
            // first_run and saves nothing; later changes apply the protocol.
            if (!autoconnect && first_run)
            {

                // The vpn_protocol string always equals the list number passed to ReadServersFile.
                // Entry 2 means ShadowSocks only when SS2 is set; otherwise it means OpenVPN, like
                // entry 3.
                switch (DefaultVPNCB.SelectedIndex)
                {
                    case 0://IKev2
                        last_protocol_name = "IKEv2-IPSec";
                        ReadServersFile(1);
                        vpn_protocol = "1";
                        break;
                    case 1://WireGuard
                        last_protocol_name = "WireGuard";
                        vpn_protocol = "2";
                        ReadServersFile(2);
                        break;
                    case 2://shadowsocks
                        if (SS2)
                        {
                            last_protocol_name = "ShadowSocks";
                            ReadServersFile(3);
                            vpn_protocol = "3";
                        }
                        else
                        {
                            last_protocol_name = "OpenVPN";
                            vpn_protocol = "0";
                            ReadServersFile(0);
                        }
                        break;
                    case 3://OpenVPN
                        last_protocol_name = "OpenVPN";
                        vpn_protocol = "0";
                        ReadServersFile(0);
                        break;
                }
                SaveDataChanges(hostname, ip_address, protocol, wp_pubkey, ipv6_prefix, port, vpn_protocol);
            }
            else
            {
                first_run = true;
            }
        }
        private void BackupVPNCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The backup protocol is stored as the raw combo index, so no selection is saved as
            // "-1".
            backup_vpn_protocol = BackupVPNCB.SelectedIndex.ToString();
            SaveDataChanges(vpn_protocol, backup_vpn_protocol, protocol);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            this.Template.FindName("PART_EditableTextBox", this);
        }

        private void ComboBox1_Loaded2(object sender, RoutedEventArgs e)
        {
            ComboBox cmb = sender as ComboBox;
            // The lookup returns null when the applied template has no part with that name, and
            // then no handler is attached.
            TextBox textbox = cmb.Template.FindName("PART_EditableTextBox", cmb) as TextBox;
            if (textbox != null)
            {
                // Unlike the AddHandler versions, this += subscription is skipped when an inner
                // element has already handled the click.
                textbox.PreviewMouseLeftButtonDown += (ss, ee) =>
                {
                    if (!cmb.IsDropDownOpen)
                    {
                        cmb.IsDropDownOpen = true;
                        ee.Handled = true;
                    }
                    else
                    {
                        Point p = ee.GetPosition(cmb);
                        if (p.Y <= 45 && p.Y >= 0)
                        {
                            cmb.IsDropDownOpen = false;
                            ee.Handled = true;
                        }
                    }
                };
            }

        }
        private void ComboBox1_Loaded(object sender, RoutedEventArgs e)
        {
            ComboBox cmb = sender as ComboBox;
            cmb.AddHandler(PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler((ss, ee) =>
                {
                    if (!cmb.IsDropDownOpen)
                    {
                        cmb.IsDropDownOpen = true;
                        ee.Handled = true;
                    }
                    else
                    {
                        Point p = ee.GetPosition(cmb);
                        if (p.Y <= 45 && p.Y >= 0)
                        {
                            cmb.IsDropDownOpen = false;
                            ee.Handled = true;
                        }
                    }
                }), true);
        }

        private void AutoConnect(bool connect = true, bool getServers = false)
        {
            try
            {
                log.LogWrite("AutoConnect");
                // int.Parse throws when vpn_protocol is not a number. That error, and any error
                // thrown synchronously by AutoLogin, is logged and shown in an error window
                // instead of escaping.
                current_protocol = int.Parse(vpn_protocol);
                AutoLogin(connect, getServers);
            }
            catch (Exception ex)
            {
                log.LogWrite("AutoConnect error:" + ex.Message);
                ShowInfoWindow(ex.Message, "Error");
            }
        }
    }
}
