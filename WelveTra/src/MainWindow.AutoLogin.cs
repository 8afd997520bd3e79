/*
 * Logs in to a local service over the named pipe "dpvpnpipe" using the license key, and on success
 * switches the window from the login view to the status view. AutoLogin sends one login command
 * per attempt, for up to three attempts, each over a fresh pipe connection. It reads the reply
 * either as one JSON object or as several joined by "||". A successful reply makes it fetch the
 * servers file if absent, load it, pick the default VPN entry, and then either connect or just
 * enable the buttons. After three rejections it brings the window forward, shows the login error
 * and returns 1; otherwise it returns 0.
 */
using System;
using System.Data;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace WelveTra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// connect chooses between calling Connect and EnableButtons after a successful login. The
        /// method returns 1 only when all three attempts were rejected; success and any caught
        /// exception both give 0.
        /// </summary>
        private int AutoLogin(bool connect = true, bool getServers = false)
        {
            int retval = 0;

            try
            {
                log.LogWrite("AutoLogin");
                
                // cp becomes the index selected in DefaultVPNCB on a non-stealth success. For
                // example, current_protocol 3 gives 2, while current_protocol 0 gives -1, which is
                // replaced by 3 when SS2 is set and by 2 otherwise.
                int cp = current_protocol - 1;

                if (cp < 0)
                {
                    if (SS2)
                    {
                        cp = 3;
                    }
                    else
                    {
                        cp = 2;
                    }
                }


                if (stealth_mode)
                {
                    if (SS2)
                    {
                        cp = 3;
                    }
                    else
                    {
                        cp = 0;
                    }
                }
                
                // Builds {"cmd":1,"data":{"username":K,"password":K}} with the license key K in
                // both fields; a null key is sent as empty strings.
                var cmd_us = JsonConvert.SerializeObject(new { cmd = 1, data = new { username = license_key ?? "", password = license_key ?? "" } });
                
                int fail = 0;
                // fail counts rejected replies; the loop ends after three of them, or when a
                // success sets it to 10.
                while (fail < 3)
                {
                    using (var pipeClient = new NamedPipeClientStream(".", "dpvpnpipe", PipeDirection.InOut))
                    {
                        // Connect throws TimeoutException if no server answers within timeout
                        // milliseconds; that lands in the catch below, so the method returns 0
                        // without showing the login error.
                        pipeClient.Connect(timeout);

                        // Message mode can only be set on a connected pipe, so this must stay
                        // after Connect.
                        pipeClient.ReadMode = PipeTransmissionMode.Message;

                        // Cleared first, so an exchange that throws leaves no reply from an
                        // earlier attempt behind.
                        last_command_result = "";
                        
                        var cl = Encoding.Default.GetBytes(cmd_us);
                        
                        // Only the command number is logged, not the serialized text holding the
                        // license key.
                        log.LogWrite("Sending a command: {\"cmd\":1}\n");

                        pipeClient.Flush();

                        pipeClient.Write(cl, 0, cl.Length);

                        var buffer = ReadMessage(pipeClient);

                        var ps = Encoding.UTF8.GetString(buffer);

                        log.LogWrite("Command result: " + ps + "\n");

                        last_command_result = ps;

                        if(ps.Contains("||"))
                        {
                            // Each part is parsed on its own; the first part with code 1 and err 0
                            // wins, and later parts are not examined.
                            string[] awa1 = ps.Split("||");

                            foreach (string s in awa1)
                            {
                                dynamic info = JsonConvert.DeserializeObject(s);

                                if (info != null && info["code"] == 1 && info["err"] == 0)
                                {
                                    ((StackPanel)SettingsPanel).Visibility = Visibility.Collapsed;
                                    ((StackPanel)LoginPanel).Visibility = Visibility.Collapsed;
                                    ((StackPanel)StatusPanel).Visibility = Visibility.Visible;

                                    if (!File.Exists(servers_path))
                                    {
                                        // The server list is requested only when its file is
                                        // absent, and ReadServersFile is then given
                                        // current_protocol, not cp.
                                        SendGetServersCommand(get_servers);
                                    }

                                    ReadServersFile(current_protocol);

                                    if (stealth_mode)
                                    {
                                        // In stealth mode the first entry is always selected,
                                        // whatever cp holds.
                                        DefaultVPNCB.SelectedIndex = 0;
                                    }
                                    else
                                    {
                                        DefaultVPNCB.SelectedIndex = cp;
                                    }

                                    if (connect)
                                    {
                                        Connect();
                                    }
                                    else
                                    {
                                        EnableButtons();
                                    }

                                    // 10 is a marker above 3: it ends the while loop and keeps the
                                    // fail == 3 check below from firing.
                                    fail = 10;

                                    // This break leaves only the foreach; the while loop stops
                                    // because fail is now 10.
                                    break;
                                }
                            }

                            // A "||" reply with no successful part counts as one rejection,
                            // however many of its parts reject the login.
                            if (fail != 10)
                            {
                                fail++;
                            }
                        }
                        else
                        {
                            dynamic info = JsonConvert.DeserializeObject(ps);

                            if (info != null && info["code"] == 1 && info["err"] == 0)
                            {
                                ((StackPanel)SettingsPanel).Visibility = Visibility.Collapsed;
                                ((StackPanel)LoginPanel).Visibility = Visibility.Collapsed;
                                ((StackPanel)StatusPanel).Visibility = Visibility.Visible;

                                if (!File.Exists(servers_path))
                                {
                                    SendGetServersCommand(get_servers);
                                }

                                ReadServersFile(current_protocol);

                                if (stealth_mode)
                                {
                                    DefaultVPNCB.SelectedIndex = 0;
                                }
                                else
                                {
                                    DefaultVPNCB.SelectedIndex = cp;
                                }

                                if (connect)
                                {
                                    Connect();
                                }
                                else
                                {
                                    EnableButtons();
                                }

                                fail = 10;

                                // Here break leaves the while loop directly, disposing the pipe on
                                // the way out.
                                break;
                            }
                            else
                            {
                                // In a single reply, any reply other than success counts as a
                                // rejection, whatever its code, and so does an empty reply.
                                fail++;
                            }
                        }
                    }
                }

                // fail equals 3 only when every attempt was rejected.
                if(fail == 3)
                {
                    // Restores the window before the error is shown, and minimized is reset to
                    // match.
                    base.Show();
                    this.WindowState = WindowState.Normal;
                    minimized = false;
                    this.Activate();

                    ShowLoginError();

                    retval = 1;
                }
            }
            catch (Exception err)
            {
                // Only the message is logged, and retval stays 0.
                log.LogWrite("AutoLogin error " + err.Message);
            }


            log.LogWrite("AutoLogin exit");


            return retval;
        }
    }
}
