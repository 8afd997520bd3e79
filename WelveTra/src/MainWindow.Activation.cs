/*
 * Handles the activation button: it joins the two key boxes into a license key, sends it as a
 * login command to a local service over a named pipe, and reads back one or more JSON replies. On
 * a successful reply it picks the default VPN protocol, makes sure a server list exists and loads
 * it, copies stored registration settings into the window's fields and saves them back with the
 * key. Attempts repeat with a two-second pause until success, an error code 4, or three other
 * errors. Finally the window switches from the login panel to the status panel and may
 * auto-connect.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media.Animation;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;

namespace WelveTra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Async void because it is a WPF event handler; exceptions from the pipe work are caught
        /// inside, so none escape to the dispatcher.
        /// </summary>
        private async void ActivationButton_Click(object sender, RoutedEventArgs e)
        {
            // Set only on a successful reply; it decides after the try block whether the panels
            // switch to the status view.
            bool LoginSuccess = false;

            try
            {
                // Fields are disabled first so the key cannot change while a request is in flight;
                // every later path that finishes the attempt re-enables them itself.
                DisableLoginFields();
                string key = KeyBox1.Text + "-" + KeyBox2.Text;

                // A valid key is 15 characters including the dash, e.g. 4 characters in the first
                // box plus "-" plus 10 in the second gives 4 + 1 + 10 = 15.
                if (key != string.Empty && key.Length == 15)
                {
                    // The key is sent as both username and password in a command with cmd 1, built
                    // by plain concatenation into JSON text.
                    string login_cmd = "{\"cmd\":1, \"data\": {\"username\":\"" + key + "\", \"password\":\"" + key + "\"}}";

                    // The key is replaced by "***" so it never appears in the log.
                    log.LogWrite("Sending a command: " + login_cmd.Replace(key, "***") + "\n");
                    // Counts failed attempts; setting it to 10 is how success or a fatal error
                    // ends the loop without triggering the check after the loop, which tests for
                    // exactly 3.
                    int login = 0;

                    while (login < 3)
                    {
                        // A new pipe connection to the local machine is opened for each attempt
                        // and disposed at the end of it.
                        using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "dpvpnpipe", PipeDirection.InOut))
                        {
                            // Connect throws if the service does not answer within the timeout;
                            // the catch block below then shows the timeout error.
                            pipe.Connect(timeout);
                            pipe.ReadMode = PipeTransmissionMode.Message;
                            // Cleared before sending so other code reading this field cannot see a
                            // reply from an earlier command.
                            last_command_result = string.Empty;
                            byte[] request_data = Encoding.Default.GetBytes(login_cmd);
                            pipe.Flush();
                            pipe.Write(request_data, 0, request_data.Length);
                            // The blocking read runs on a worker thread so the UI stays responsive
                            // while waiting; the request is written with the system default
                            // encoding but the reply is decoded as UTF-8.
                            var responseBytes = await Task.Run(() => ReadMessage(pipe));
                            string result_str = Encoding.UTF8.GetString(responseBytes);
                            log.LogWrite("Command result: " + result_str + "\n");
                            last_command_result = result_str;

                            // The service may return several JSON objects joined by "||"; each is
                            // parsed in turn and the first success ends the search.
                            if (result_str.Contains("||"))
                            {
                                string[] results = result_str.Split(new string[] { "||" }, StringSplitOptions.None);

                                foreach (var r in results)
                                {
                                    dynamic jsonObj = JsonConvert.DeserializeObject(r);

                                    // Success is code 1 with err 0.
                                    if (jsonObj != null && jsonObj["code"] == 1 && jsonObj["err"] == 0)
                                    {
                                        // The stored protocol number is one-based; subtracting 1
                                        // gives the combo index, and a stored value of 0 gives -1,
                                        // which falls back to 3 when SS2 is set or 2 otherwise.
                                        dynamic selected_client_protocol = int.Parse(vpn_protocol) - 1;

                                        if (selected_client_protocol < 0)
                                        {
                                            if (SS2)
                                                selected_client_protocol = 3;
                                            else
                                                selected_client_protocol = 2;
                                        }

                                        // Stealth mode overrides any stored choice with index 3
                                        // under SS2 or 0 otherwise.
                                        if (stealth_mode)
                                        {
                                            if (SS2)
                                                selected_client_protocol = 3;
                                            else
                                                selected_client_protocol = 0;
                                        }

                                        // Outside stealth mode the combo always starts at its
                                        // first entry, so the protocol computed above only takes
                                        // effect in stealth mode.
                                        if (!stealth_mode)
                                            DefaultVPNCB.SelectedIndex = 0;
                                        else
                                            DefaultVPNCB.SelectedIndex = selected_client_protocol;

                                        // A server list is requested before it is read when fresh
                                        // servers are wanted or no file exists yet.
                                        if (get_fresh_servers || !File.Exists(servers_path))
                                            SendGetServersCommand(get_servers);

                                        if (stealth_mode)
                                        {
                                            ReadServersFile(SS2 ? 3 : 0);
                                        }
                                        else
                                        {
                                            // Converts the combo index back to the one-based
                                            // number ReadServersFile takes, e.g. index 0 gives 1;
                                            // numbers past 3 with SS2, or past 2 without it,
                                            // become 0.
                                            int sel = DefaultVPNCB.SelectedIndex + 1;

                                            if (SS2 && sel > 3)
                                                sel = 0;
                                            if (!SS2 && sel > 2)
                                                sel = 0;

                                            ReadServersFile(sel);
                                        }

                                        RegistrationData obj = new RegistrationData();

                                        // Stored settings are copied and saved back only when
                                        // existing registration data could be read; otherwise the
                                        // login still counts as successful but nothing is
                                        // persisted.
                                        if (obj.ReadFromStorage())
                                        {
                                            license_key = key;
                                            activated = true;
                                            hostname = obj.RegistrationObject.Hostname;
                                            run_on_startup = obj.RegistrationObject.RunOnStartup;
                                            auto_connect_on_startup = obj.RegistrationObject.AutoConnectOnStartup;
                                            display_desktop_notifications = obj.RegistrationObject.DisplayDesktopNotifications;

                                            // Saves the stored preferences together with the new
                                            // key and the activated flag, then writes them out.
                                            obj.SaveRegistrationObject(license_key, activated, run_on_startup, auto_connect_on_startup, display_desktop_notifications, stealth_mode, get_fresh_servers, dark_layout,
                                                                       hostname, ip_address, protocol, port, wp_pubkey, ipv6_prefix, vpn_protocol, backup_vpn_protocol, text_displayed, infoVersion, false);
                                            obj.PersistToStorage();
                                        }

                                        EnableButtons();
                                        EnableLoginFields();
                                        LoginSuccess = true;

                                        // 10 ends the outer loop; the break leaves the foreach, so
                                        // the two-second sleep still runs once before the loop
                                        // exits.
                                        login = 10;
                                        break;
                                    }

                                    if (jsonObj != null && jsonObj["code"] == 1 && jsonObj["err"] != 0)
                                    {
                                        // Error 4 is treated as final: the login error is shown
                                        // and no retry follows; any other error only counts an
                                        // attempt.
                                        if (jsonObj["err"] == 4)
                                        {
                                            EnableLoginFields();
                                            ShowLoginError();

                                            login = 10;
                                        }
                                        else
                                        {
                                            login++;
                                        }

                                        DisableButtons();
                                    }
                                }
                            }
                            else
                            {
                                // A reply without "||" is a single JSON object and is handled the
                                // same way as each part above.
                                dynamic json = JsonConvert.DeserializeObject(result_str);

                                if (json != null && json["code"] == 1 && json["err"] == 0)
                                {
                                    dynamic selected_client_protocol = int.Parse(vpn_protocol) - 1;

                                    if (selected_client_protocol < 0)
                                    {
                                        if (SS2)
                                            selected_client_protocol = 3;
                                        else
                                            selected_client_protocol = 2;
                                    }

                                    if (stealth_mode)
                                    {
                                        if (SS2)
                                            selected_client_protocol = 3;
                                        else
                                            selected_client_protocol = 0;
                                    }

                                    if (!stealth_mode)
                                        DefaultVPNCB.SelectedIndex = 0;
                                    else
                                        DefaultVPNCB.SelectedIndex = selected_client_protocol;

                                    if (get_fresh_servers || !File.Exists(servers_path))
                                        SendGetServersCommand(get_servers);

                                    if (stealth_mode)
                                    {
                                        ReadServersFile(SS2 ? 3 : 0);
                                    }
                                    else
                                    {
                                        int sel = DefaultVPNCB.SelectedIndex + 1;

                                        if (SS2 && sel > 3)
                                            sel = 0;
                                        if (!SS2 && sel > 2)
                                            sel = 0;

                                        ReadServersFile(sel);
                                    }

                                    RegistrationData obj = new RegistrationData();

                                    if (obj.ReadFromStorage())
                                    {
                                        license_key = key;
                                        activated = true;
                                        hostname = obj.RegistrationObject.Hostname;
                                        run_on_startup = obj.RegistrationObject.RunOnStartup;
                                        auto_connect_on_startup = obj.RegistrationObject.AutoConnectOnStartup;
                                        display_desktop_notifications = obj.RegistrationObject.DisplayDesktopNotifications;

                                        obj.SaveRegistrationObject(license_key, activated, run_on_startup, auto_connect_on_startup, display_desktop_notifications, stealth_mode, get_fresh_servers, dark_layout,
                                                                   hostname, ip_address, protocol, port, wp_pubkey, ipv6_prefix, vpn_protocol, backup_vpn_protocol, text_displayed, infoVersion, false);
                                        obj.PersistToStorage();
                                    }

                                    EnableButtons();
                                    EnableLoginFields();
                                    LoginSuccess = true;

                                    login = 10;
                                    // Here the break leaves the while loop directly, so no sleep
                                    // follows a success.
                                    break;
                                }

                                // Unlike the split branch, any non-null reply that is not a
                                // success is treated as an error, whatever its code.
                                if (json != null)
                                {
                                    if (json["err"] == 4)
                                    {
                                        EnableLoginFields();
                                        ShowLoginError();

                                        login = 10;
                                    }
                                    else
                                    {
                                        login++;
                                    }

                                    DisableButtons();
                                }
                            }
                        }

                        // Pauses two seconds between attempts; Thread.Sleep blocks the thread this
                        // handler resumed on.
                        System.Threading.Thread.Sleep(2000);
                    }

                    // Reached only after three non-fatal errors; success and error 4 both leave
                    // the counter at 10.
                    if (login == 3)
                    {
                        ShowLoginError();
                    }
                }
                else if (KeyBox1.Text == string.Empty && KeyBox2.Text == string.Empty)
                {
                    Dispatcher.Invoke(() =>
                    {
                        PleaseWait.Visibility = Visibility.Hidden;
                        ShowInfoWindow("Please type in your license key!", "Empty license key");
                        EnableLoginFields();
                    });
                }
                else if (KeyBox1.Text.Length < 4 || KeyBox2.Text.Length < 10)
                {
                    Dispatcher.Invoke(() =>
                    {
                        PleaseWait.Visibility = Visibility.Hidden;
                        ShowInfoWindow("Please enter a valid license key!", "Invalid license key");
                        EnableLoginFields();
                    });
                }
            }
            catch (Exception)
            {
                // Any failure in the attempt, such as a pipe connect timeout or a reply that is
                // not valid JSON, is reported as a timeout.
                ShowTimeoutError();
            }

            // The panel switch happens outside the try block, so errors raised here are not
            // reported as a timeout.
            if (LoginSuccess)
            {
                EnableLoginFields();
                LogoutSuccess = false;
                SettingsPanel.Visibility = Visibility.Collapsed;
                LoginPanel.Visibility = Visibility.Collapsed;
                StatusPanel.Visibility = Visibility.Visible;

                // Connection starts only when the stored auto-connect preference read during
                // activation is set.
                if (auto_connect_on_startup)
                    await TryToConnectAsync(false);
            }
        }
    }
}
