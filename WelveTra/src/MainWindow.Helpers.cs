/*
 * Holds helper members of the main window: a speed check, registering and removing the app in the
 * current user's Windows Run key, HTTP polling of a status endpoint for connection and country,
 * reading one whole pipe message, login and navigation control states, and settings persistence.
 * The three polling methods each make a bounded number of attempts and pause between them; only
 * CheckConnectionAsync writes the shared Connected field. Speed and connection results are shown
 * or kept only while Connected is true. Both save methods first reload the stored registration
 * object into the window's fields, then write every field back, so fields not reloaded are saved
 * with their in-memory values.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;
using System.IO;
using System.IO.Pipes;
using Microsoft.Win32;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Threading;
using System.Net.Http;
using System.Net.Sockets;
using System.CodeDom.Compiler;
using System.Windows.Media.Animation;
using System.Security.AccessControl;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace WelveTra
{
    public partial class MainWindow : Window
    {
        public async Task SetSpeed()
        {
            log.LogWrite("SetSpeed...");
            // With no connection the method returns before any measurement, leaving the displayed
            // speeds unchanged.
            if (!Connected) return;

            try
            {
                log.LogWrite("Checking network...");

                // Reset any previous measurements
                SpeedTest.Reset();

                log.LogWrite("Stage 1: Running GetFailsafeStats...");
                var failsafeStats = await SpeedTest.GetFailsafeStats();

                // Connected is checked again on the UI thread because it can change while
                // GetFailsafeStats is awaited; if it dropped, the test is cancelled and both
                // readings are shown as 0 instead of stale numbers.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (Connected)
                    {
                        // Math.Round to 2 places turns a reading of 12.3456 into "12.35 Mbps"; the
                        // log line keeps the unrounded values.
                        DownloadSpeed.Text = $"{Math.Round(failsafeStats!.DownloadMbps, 2)} Mbps";
                        UploadSpeed.Text = $"{Math.Round(failsafeStats!.UploadMbps, 2)} Mbps";
                        log.LogWrite($"Failsafe results - Download: {failsafeStats.DownloadMbps} Mbps, Upload: {failsafeStats.UploadMbps} Mbps");
                    }
                    else
                    {
                        SpeedTest.Cancel();
                        DownloadSpeed.Text = $"0 Mbps";
                        UploadSpeed.Text = $"0 Mbps";
                    }
                });
            }
            catch (Exception e)
            {
                log.LogWrite("Error measuring speed: " + e.Message);
                // Any failure from Reset, the measurement or the UI update is logged and the speed
                // test cancelled, so no exception reaches the caller.
                SpeedTest.Cancel();
            }
        }

        #region Startup feature

        private string CreateStartupRegistryEntry()
        {
            // The path is built from the application's base directory, so the entry points at the
            // executable in the folder the app is currently running from.
            var exePath = Path.Combine(AppContext.BaseDirectory, "WelveTra.exe");
            // Quoting the path keeps a folder with spaces in one argument; for a base directory of
            // C:\Apps\WelveTra\ the result is "C:\Apps\WelveTra\WelveTra.exe" --from-startup, and
            // the flag lets a launch from autostart be told apart.
            return $"\"{exePath}\" --from-startup";
        }

        public void AddToStartup()
        {
            string runKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            string appName = "WelveTra";

            // The Run key is opened writable, or created if it does not exist; only failures while
            // building or writing the value are caught below.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(runKey, true)
                                     ?? Registry.CurrentUser.CreateSubKey(runKey, true))
            {
                if (key == null)
                {
                    log.LogWrite("ERROR: Could not open or create registry key: " + runKey);
                    return;
                }

                try
                {
                    string startupEntry = CreateStartupRegistryEntry();

                    log.LogWrite("Setting value: " + startupEntry);

                    // SetValue replaces any value already stored under the same name, so calling
                    // this again updates the entry rather than adding a second one.
                    key.SetValue(appName, startupEntry, RegistryValueKind.String);

                    const string successMessage = "SUCCESS: Added app to autostart";

                    log.LogWrite(successMessage);
                }
                catch (Exception ex)
                {
                    const string failMessage = "ERROR: Failed to set autostart value";

                    log.LogWrite(failMessage);
                    log.LogWrite(ex.ToString());
                }
            }
        }

        public void RemoveStartup()
        {
            string runKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            string appName = "WelveTra";

            // Unlike AddToStartup, the key is never created here; a missing key just means nothing
            // to remove.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(runKey, true))
            {
                if (key == null)
                {
                    log.LogWrite("Autostart key not found");
                    return;
                }

                if (key.GetValue(appName) != null)
                {
                    // The false argument stops DeleteValue from throwing if the value vanished
                    // after the check above.
                    key.DeleteValue(appName, false);

                    const string successMessage = "SUCCESS: Removed app from autostart";

                    log.LogWrite(successMessage);
                }
                else
                {
                    const string failMessage = "App not found in autostart";

                    log.LogWrite(failMessage);
                }
            }
        }

        #endregion

        private async void EnableIOCounterCommand(bool status)
        {
        }

        private void EnableIOCounterCommand2(bool status)
        {
        }

        // check connection
        public bool CheckConnection()
        {
            log.LogWrite("Checking internet connection - start");

            // The check runs on a thread-pool thread and the caller blocks on Result until every
            // attempt has finished, which can take close to a minute with ten failing tries.
            return Task.Run(async () => await CheckConnectionAsync()).Result;
        }

        /// <summary>
        /// Makes up to max_trials requests; success needs a 2xx response whose JSON "secured" value
        /// prints as "1". A missing key, bad JSON or timeout throws, is logged, and counts as a
        /// failed attempt.
        /// </summary>
        private async Task<bool> CheckConnectionAsync(int max_trials = 10)
        {
            int counter = 0;

            while (counter < max_trials)
            {
                // A new client with a 5-second timeout is made for each attempt and disposed when
                // the iteration ends.
                using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

                try
                {
                    using var response = await httpClient.GetAsync("https://status.example/api/public/serverhost");
                    
                    response.EnsureSuccessStatusCode();

                    log.LogWrite(String.Format("Checking internet connection, {0}", counter + 1));

                    var check_connection = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(await response.Content.ReadAsStringAsync());
                    log.LogWrite(String.Format("Checking internet connection4, {0}", check_connection["secured"].ToString()));

                    // Whether the JSON holds the number 1 or the string "1", ToString yields "1",
                    // so either form counts as secured.
                    if (check_connection!["secured"].ToString() == "1")
                    {
                        Connected = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    log.LogWrite(ex.Message);
                }

                // Connected is only ever set to true here, so if it was already true before the
                // call the loop ends after the first attempt, whatever that attempt returned.
                if (Connected)
                    break;

                counter++;

                // Thread.Sleep blocks the running thread for the one-second pause; with ten failed
                // 5-second attempts the total is up to about 60 seconds.
                Thread.Sleep(1000);
            }

            return Connected;
        }

        /// <summary>
        /// Same test as CheckConnectionAsync, but the result stays in a local and the shared
        /// Connected field is never touched, so a failed poll does not change the window's state.
        /// </summary>
        private async Task<bool> CheckInternetConnectionPeriodicallyAsync(int max_trials = 3)
        {
            bool conn = false;
            int counter = 0;

            while (counter < max_trials)
            {
                // The longer 15-second timeout per attempt means three failed attempts plus pauses
                // can take about 48 seconds.
                using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

                try
                {
                    using var response = await httpClient.GetAsync("https://status.example/api/public/serverhost");

                    response.EnsureSuccessStatusCode();

                    var check_connection = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(await response.Content.ReadAsStringAsync());
                    if (check_connection!["secured"].ToString() == "1")
                    {
                        conn = true;
                        log.LogWrite(String.Format("Internet connection secured, {0}", counter + 1));

                        break;
                    }
                }
                catch (Exception ex)
                {
                    log.LogWrite(ex.Message);
                }

                counter++;

                Thread.Sleep(1000);
            }

            return conn;
        }

        /// <summary>
        /// Returns the "country" value of the first successful response, or "us" after three failed
        /// attempts; the value is taken as sent, with no check of its form.
        /// </summary>
        private async Task<string> CheckLocationAsync()
        {
            int counter = 0;
            string cc = "us";

            while (counter < 3)
            {
                log.LogWrite(String.Format("Checking location, {0}", counter + 1));

                using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

                log.LogWrite(String.Format("Checking location2, {0}", counter + 1));

                try
                {
                    using var response = await httpClient.GetAsync("https://status.example/api/public/serverhost");

                    response.EnsureSuccessStatusCode();

                    log.LogWrite(String.Format("Checking location3, {0}", counter + 1));

                    var check_location = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(await response.Content.ReadAsStringAsync());
                    log.LogWrite(String.Format("Checking location4, {0}", check_location["country"].ToString()));

                    // A response without a "country" key throws before this assignment, so cc
                    // keeps its previous value and another attempt is made.
                    cc = check_location["country"].ToString();
                    break;
                }
                catch (Exception ex)
                {
                    log.LogWrite(ex.Message);
                }

                counter++;

                Thread.Sleep(1000);
            }

            return cc;
        }

        private string GetFlag(string country)
        {
            // The code is lowercased to match resource names, so "DE" becomes "Resources/de.png";
            // a null country throws.
            return "Resources/" + country.ToLower() + ".png";
        }

        /// <summary>
        /// Collects one complete message from a message-mode pipe, reading 64000-byte chunks until
        /// IsMessageComplete; a 150000-byte message arrives as reads of 64000, 64000 and 22000
        /// bytes joined in order.
        /// </summary>
        static byte[] ReadMessage(PipeStream pipe)
        {
            byte[] buffer = new byte[64000];
            using (var ms = new MemoryStream())
            {
                do
                {
                    var readBytes = pipe.Read(buffer, 0, buffer.Length);
                    // Only the bytes actually read are copied, so a short final chunk adds no
                    // padding from the reused buffer.
                    ms.Write(buffer, 0, readBytes);
                }
                while (!pipe.IsMessageComplete);

                return ms.ToArray();
            }
        }

        // show login error
        private void ShowLoginError()
        {
            // FindResource throws if the brush key is not defined in the window's resource lookup.
            KeyBox1.BorderBrush = (Brush)this.FindResource("FieldColorBorderBrush2");
            KeyBox2.BorderBrush = (Brush)this.FindResource("FieldColorBorderBrush2");
            WrongLicenseKeyPanel.Visibility = Visibility.Visible;
            // The timer is started after the error state is applied; ShowLoginFields restores the
            // normal brushes and hides the panel.
            loginErrorTimer.Start();
        }

        // show login fields
        private void ShowLoginFields()
        {
            KeyBox1.BorderBrush = (Brush)this.FindResource("FieldColorBorderBrush");
            KeyBox2.BorderBrush = (Brush)this.FindResource("FieldColorBorderBrush");
            WrongLicenseKeyPanel.Visibility = Visibility.Collapsed;
        }

        // disable login fields
        private void DisableLoginFields()
        {
            // Dispatcher.Invoke runs the changes on the UI thread and waits for them, so this can
            // be called from background work during a login attempt.
            Dispatcher.Invoke(() =>
            {
                this.KeyBox1.IsEnabled = false;
                this.KeyBox2.IsEnabled = false;
                this.LoginButton.IsEnabled = false;
                this.PleaseWait.Visibility = Visibility.Visible;
            });
        }

        // enable login fields
        private void EnableLoginFields()
        {
            Dispatcher.Invoke(() =>
            {
                this.KeyBox1.IsEnabled = true;
                this.KeyBox2.IsEnabled = true;
                this.LoginButton.IsEnabled = true;
                // Hidden rather than Collapsed keeps the indicator's layout space, so the
                // surrounding controls do not move.
                this.PleaseWait.Visibility = Visibility.Hidden;
            });
        }

        // enable buttons
        private void EnableButtons()
        {
            // No Dispatcher is used here, so this and DisableButtons must be called on the UI
            // thread.
            this.HomeButton.IsEnabled = true;
            this.SettingsButton.IsEnabled = true;
        }

        // disable buttons
        private void DisableButtons()
        {
            this.HomeButton.IsEnabled = false;
            this.SettingsButton.IsEnabled = false;
        }

        // save data changes
        private void SaveDataChanges(int option)
        {
            RegistrationData registrationData = new RegistrationData();

            // If nothing can be read from storage, the method does nothing and the requested
            // change is not saved.
            if (registrationData.ReadFromStorage())
            {
                // Fields are refreshed from storage first so that only the one setting chosen by
                // option differs from what was stored; get_fresh_servers, dark_layout,
                // backup_vpn_protocol, text_displayed and infoVersion are not reloaded and are
                // saved from memory.
                license_key = registrationData.RegistrationObject.LicenseKey;
                activated = registrationData.RegistrationObject.Activated;
                hostname = registrationData.RegistrationObject.Hostname;
                run_on_startup = registrationData.RegistrationObject.RunOnStartup;
                auto_connect_on_startup = registrationData.RegistrationObject.AutoConnectOnStartup;
                display_desktop_notifications = registrationData.RegistrationObject.DisplayDesktopNotifications;
                stealth_mode = registrationData.RegistrationObject.StealthMode;

                ip_address = registrationData.RegistrationObject.ip_address;
                protocol = registrationData.RegistrationObject.protocol;
                port = registrationData.RegistrationObject.port;
                wp_pubkey = registrationData.RegistrationObject.wp_pubkey;
                ipv6_prefix = registrationData.RegistrationObject.ipv6_prefix;
                vpn_protocol = registrationData.RegistrationObject.vpn_protocol;

                // Options come in pairs, even for false and odd for true: option 7 sets
                // stealth_mode to true, option 10 sets dark_layout to false; any other value
                // changes nothing but the data is still written back.
                switch (option)
                {
                    case 0:
                        run_on_startup = false;
                        break;
                    case 1:
                        run_on_startup = true;
                        break;
                    case 2:
                        auto_connect_on_startup = false;
                        break;
                    case 3:
                        auto_connect_on_startup = true;
                        break;
                    case 4:
                        display_desktop_notifications = false;

                        break;
                    case 5:
                        display_desktop_notifications = true;

                        break;

                    case 6:
                        stealth_mode = false;

                        break;
                    case 7:
                        stealth_mode = true;

                        break;

                    case 8:
                        get_fresh_servers = false;

                        break;
                    case 9:
                        get_fresh_servers = true;

                        break;

                    case 10:
                        dark_layout = false;

                        break;
                    case 11:
                        dark_layout = true;

                        break;
                }

                // The refreshed and changed fields are set on the registration object, and
                // PersistToStorage then writes them out.
                registrationData.SaveRegistrationObject(license_key, activated, run_on_startup, auto_connect_on_startup, display_desktop_notifications, stealth_mode, get_fresh_servers, dark_layout, hostname, ip_address, protocol, port, wp_pubkey, ipv6_prefix, vpn_protocol, backup_vpn_protocol, text_displayed, infoVersion, false);
                registrationData.PersistToStorage();
            }
        }

        // save data text displayed
        private void SaveDataTextDisplayed()
        {
            // Same reload-and-save sequence as SaveDataChanges with no setting changed, so the
            // current in-memory text_displayed value is what gets stored.
            RegistrationData registrationData = new RegistrationData();

            if (registrationData.ReadFromStorage())
            {
                license_key = registrationData.RegistrationObject.LicenseKey;
                activated = registrationData.RegistrationObject.Activated;
                hostname = registrationData.RegistrationObject.Hostname;
                run_on_startup = registrationData.RegistrationObject.RunOnStartup;
                auto_connect_on_startup = registrationData.RegistrationObject.AutoConnectOnStartup;
                display_desktop_notifications = registrationData.RegistrationObject.DisplayDesktopNotifications;
                stealth_mode = registrationData.RegistrationObject.StealthMode;

                ip_address = registrationData.RegistrationObject.ip_address;
                protocol = registrationData.RegistrationObject.protocol;
                port = registrationData.RegistrationObject.port;
                wp_pubkey = registrationData.RegistrationObject.wp_pubkey;
                ipv6_prefix = registrationData.RegistrationObject.ipv6_prefix;
                vpn_protocol = registrationData.RegistrationObject.vpn_protocol;

                registrationData.SaveRegistrationObject(license_key, activated, run_on_startup, auto_connect_on_startup, display_desktop_notifications, stealth_mode, get_fresh_servers, dark_layout, hostname, ip_address, protocol, port, wp_pubkey, ipv6_prefix, vpn_protocol, backup_vpn_protocol, text_displayed, infoVersion, false);
                registrationData.PersistToStorage();
            }
        }
    }
}
