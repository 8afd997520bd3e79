/*
 * Connect sends a connect request over the local named pipe "dpvpnpipe" and turns the reply into
 * window state. It reads the protocol number from vpn_protocol, builds a JSON command with cmd 3
 * and that protocol's fields (JsonText escapes each value), writes the command, waits, and then
 * reads the reply with ReadMessage. The reply is either a single JSON object or several joined by
 * "||". Each object's "code" (or "err") value chooses between the connected path and the failure
 * path. Both paths set Connected, connect_text, the speed labels, notifications and the
 * VPNConnected/VPNDisconnected calls.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Net.NetworkInformation;
using System.Windows.Controls;
using System.Net.Http;
using System.Windows.Documents;
using System.Text.Json;
using System.IO.Pipes;
using Newtonsoft.Json;
using System.Threading;
using System.Security.Cryptography;

namespace WelveTra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Turns any value into a quoted, escaped JSON string literal, so the port 1194 is sent as
        /// "1194" and not as a bare number. A null value gives "" because Convert.ToString returns
        /// an empty string for null.
        /// </summary>
        private static string JsonText(object value)
        {
            return JsonConvert.ToString(Convert.ToString(value) ?? "");
        }

        /// <summary>
        /// The method contains no await, so the whole exchange, including the sleep, runs
        /// synchronously on the caller's thread. Because it sets WPF controls such as
        /// DownloadSpeed.Text, it has to be called on the UI thread.
        /// </summary>
        private async Task Connect()
        {
            string command = "";
            int cmd = 0;

            // Cleared before parsing, so an early return does not leave the previous protocol name
            // in place.
            this.protocol_name = string.Empty;
            this.VPNConnecting();
            try
            {
                // If vpn_protocol is missing or not a number, the message box asks for a default
                // connection, and nothing is sent.
                cmd = int.Parse(this.vpn_protocol);
            }
            catch (Exception e)
            {
                // int.Parse throws on null, non-numeric or out-of-range text such as "abc". In
                // that case no pipe is opened.
                System.Windows.Forms.MessageBox.Show("Please set up the default connection first", "Error");
                VPNDisconnected();
                return;
            }

            // Called with the parsed number before the command text is built, including when the
            // number is outside 0 to 3.
            this.SetVPNCommand(cmd);
            switch (cmd)
            {
                case 0:
                    this.EnableIOCounterCommand2(true);
                    protocol_name = "OpenVPN";
                    command = "{\"cmd\":3, \"data\": {\"ip_addr\":" + JsonText(this.ip_address) + ",\"proto\":" + JsonText(this.protocol) + ",\"port\":" + JsonText(this.port) + ",\"ipv6_leak\":1,\"kill_switch\":0}}";
                    break;
                case 1:
                    this.EnableIOCounterCommand2(true);
                    protocol_name = "IKEv2-IPSec";
                    command = "{\"cmd\":3, \"data\": {\"server_name\":" + JsonText(this.hostname) + ",\"ip_addr\":" + JsonText(this.ip_address) + ",\"ipv6_leak\":1,\"kill_switch\":0}}";
                    break;
                case 2:
                    this.EnableIOCounterCommand2(true);
                    protocol_name = "WireGuard";
                    command = "{\"cmd\":3, \"data\": {\"ip_addr\":" + JsonText(this.ip_address) + ",\"wg_pubkey\":" + JsonText(this.wp_pubkey) + ",\"ipv6_leak\":1,\"kill_switch\":0,\"port\":" + JsonText(this.port) + ",\"ipv6_prefix\":" + JsonText(this.ipv6_prefix) + "}}";
                    break;
                case 3:
                    // ShadowSocks is the only protocol that passes false here; the other three
                    // pass true.
                    this.EnableIOCounterCommand2(false);
                    protocol_name = "ShadowSocks";
                    command = "{\"cmd\":3, \"data\": {\"ip_addr\":" + JsonText(this.ip_address) + ",\"ipv6_leak\":1,\"kill_switch\":0}}";
                    break;
                // For any other number, command and protocol_name stay empty, yet the empty
                // command is still written to the pipe below.
                default:
                    break;
            }
            // Recorded before the reply is known, so it holds the attempted protocol even if the
            // connection fails, and it is empty for unknown numbers.
            this.last_protocol_name = protocol_name;
            this.log.LogWrite("protocol name:" + protocol_name);
            this.log.LogWrite("sending a command: " + command);

                using (var pipeClient = new NamedPipeClientStream(".", "dpvpnpipe",
                PipeDirection.InOut))
                {
                    // The timeout is in milliseconds. If the server side of the pipe is not
                    // available in time, the TimeoutException is not caught here and leaves
                    // Connect.
                    pipeClient.Connect(this.timeout);
                    // Message read mode can only be set on a connected pipe, so this must follow
                    // Connect.
                    pipeClient.ReadMode = PipeTransmissionMode.Message;

                    byte[] commandBytes = System.Text.Encoding.Default.GetBytes(command);
                    pipeClient.Write(commandBytes, 0, commandBytes.Length);

                    // Blocks the calling thread for half a second between the write and the read.
                    Thread.Sleep(500);

                    byte[] data = ReadMessage(pipeClient);
                    // Reset as soon as any reply is read, whatever that reply says.
                    this.connStatus = 0;
                    string line = Encoding.UTF8.GetString(data);
                    EnableButtons();
                    this.log.LogWrite("Connect result:" + line);


                    // Stored after every reply, successful or not, so later code sees the server
                    // that was last tried.
                    this.last_hostname = this.hostname;
                    this.last_ip_address = this.ip_address;

                    // The parts are handled in order and each one can overwrite the state set by
                    // the one before. For example, a code-4 part followed by a code-6 part leaves
                    // Connected false and shows both the green and the red notification.
                    if (line.Contains("||"))
                    {
                        string[] lines = line.Split("||");
                        foreach (string line2 in lines)
                        {
                            dynamic? response = JsonConvert.DeserializeObject(line2);
                            // The code checks are done through dynamic on the deserialized JSON,
                            // so a part without a "code" key is compared as a missing value rather
                            // than skipped up front.
                            if (response != null && response["code"] == 4)
                            {
                                this.Connected = true;
                                log.LogWrite("Connected to " + hostname + " ip_address:" + ip_address + " - " + protocol_name + " " + response);
                                this.connect_text = "Connected to " + hostname + " using " + protocol_name;


                                // Both branches only write to the log; the notification below is
                                // shown whether or not the tray icon exists.
                                if (App.notifyTrayIcon != null)
                                {
                                    this.log.LogWrite("display_desktop_notifications:" + this.display_desktop_notifications.ToString());
                                }
                                else
                                {
                                    this.log.LogWrite("App.notifyTrayIcon is still null , display_desktop_notifications:" + this.display_desktop_notifications.ToString());
                                }

                                this.VPNConnected("Connected to " + hostname + " using " + protocol_name);
                                this.ShowGreenNotification("Connected to " + hostname + " ip_address:" + this.ip_address + " using " + protocol_name, true);


                                // SetSpeed runs on the thread pool and its task is discarded, so
                                // Connect returns without waiting for it and its exceptions are
                                // not observed here.
                                _ = Task.Run(async () =>
                                {
                                    await SetSpeed();

                                });

                            }
                            else if (response != null && (response["code"] == 6 || response["code"] == 7 || response["err"] == -1))
                            {
                                log.LogWrite("Connection Failed to " + hostname + " ip_address:" + ip_address + " - " + protocol_name + " " + response);

                                this.Connected = false;
                                this.DownloadSpeed.Text = "0 Mbps";
                                this.UploadSpeed.Text = "0 Mbps";

                                this.connect_text = "Connection failed to " + hostname + " using " + protocol_name;

                                this.VPNDisconnected(false);
                                this.ShowRedNotification("Connection failed to " + hostname + " ip_address:" + this.ip_address + " using " + protocol_name);

                            }
                            else if (response != null && (response["code"] == 5 || response["code"] != 3))
                            {
                                log.LogWrite("Connection Failed to " + hostname + " ip_address:" + ip_address + " - " + protocol_name + " " + response);

                                this.Connected = false;
                                this.DownloadSpeed.Text = "0 Mbps";
                                this.UploadSpeed.Text = "0 Mbps";

                                this.connect_text = "Connection failed to " + hostname + " using " + protocol_name;

                                this.VPNDisconnected(false);
                                this.ShowRedNotification("Connection failed to " + hostname + " ip_address:" + this.ip_address + " using " + protocol_name);
                            }
                        }
                    }
                    else
                    {
                        // With no separator, the whole reply is parsed as one object.
                        dynamic response = JsonConvert.DeserializeObject(line);
                        if (response != null && response["code"] == 4)
                        {
                            this.Connected = true;
                            log.LogWrite("Connected to " + hostname + " ip_address:" + ip_address + " - " + protocol_name + " " + response);
                            this.connect_text = "Connected to " + hostname + " using " + protocol_name;


                            this.VPNConnected("Connected to " + hostname + " using " + protocol_name);

                            if (App.notifyTrayIcon != null)
                            {
                                this.log.LogWrite("display_desktop_notifications:" + this.display_desktop_notifications.ToString());
                            }
                            else
                            {
                                this.log.LogWrite("App.notifyTrayIcon is still null , display_desktop_notifications:" + this.display_desktop_notifications.ToString());
                            }

                            this.ShowGreenNotification("Connected to " + hostname + " ip_address:" + this.ip_address + " using " + protocol_name, true);

                            _ = Task.Run(async () => {
                                await SetSpeed();

                            });
                        }
                        else if (response != null && (response["code"] == 6 || response["code"] == 7 || response["err"] == -1))
                        {
                            this.VPNDisconnected(false);
                            this.DownloadSpeed.Text = "0 Mbps";
                            this.UploadSpeed.Text = "0 Mbps";
                            this.Connected = false;

                            this.connect_text = "Connection failed to " + hostname + " using " + protocol_name;
                            log.LogWrite("Connection Failed to " + hostname + " ip_address:" + ip_address + " - " + protocol_name + " " + response);

                            this.ShowRedNotification("Connection failed to " + hostname + " ip_address:" + this.ip_address + " using " + protocol_name);


                        }
                        else
                        {
                            log.LogWrite("Connection Failed to " + hostname + " ip_address:" + ip_address + " - " + protocol_name + " " + response);
                            this.Connected = false;
                            this.DownloadSpeed.Text = "0 Mbps";
                            this.UploadSpeed.Text = "0 Mbps";

                            this.connect_text = "Connection failed to " + hostname + " using " + protocol_name;

                            this.VPNDisconnected(false);
                            this.ShowRedNotification("Connection failed to " + hostname + " ip_address:" + this.ip_address + " using " + protocol_name);
                        }
                    }


                }
        }

    }
}
