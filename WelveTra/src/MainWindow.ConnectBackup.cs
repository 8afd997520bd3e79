/*
 * Sends a connect command for a backup VPN server to a local service over a named pipe, then
 * updates the window from the reply. The JSON command is built by string concatenation, with every
 * value passed through EscapeBackupCommandValue. The protocol comes from stealth mode or the
 * backup combo box. The reply is either one JSON object or several joined by "||", and each is
 * checked for a connect code, a failure code or a speed report. Along the way the method sets
 * shared window state such as Connected, vpn_protocol, protocol_name and last_protocol_name.
 */
using System;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;

namespace WelveTra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Json.NET turns the value into a quoted JSON string literal and the outer quotes are cut
        /// off, so the result can sit between quotes in hand-built JSON; for example a"b becomes
        /// "a\"b" and then a\"b, and null becomes an empty string.
        /// </summary>
        private static string EscapeBackupCommandValue(string value)
        {
            string quoted = Newtonsoft.Json.JsonConvert.ToString(value ?? "");
            return quoted.Substring(1, quoted.Length - 2);
        }

        /// <summary>
        /// The WireGuard-only arguments default to empty strings, so when they are not given they
        /// are sent as empty JSON strings.
        /// </summary>
        private async Task<bool> SendConnectBackupCommand(string hostname, string ip_address, string protocol, string port, string wg_pubkey = "", string ipv6_prefix = "", string WireGuardPort = "", string SS2port = "")
        {
            bool conn = false;
            // Set when a reply carries err -1; ShowTimeoutError runs only after the pipe has been
            // disposed.
            bool timeout_occured = false;
            try
            {
                String param = "";
                // Stealth mode forces OpenVPN with the given protocol and port, whatever is
                // selected in the combo box.
                if (stealth_mode)
                {
                    protocol_name = "OpenVPN";
                    param = "{\"cmd\":3, \"data\": {\"ip_addr\":\"" + EscapeBackupCommandValue(ip_address) + "\",\"proto\":\"" + EscapeBackupCommandValue(protocol) + "\",\"port\":\"" + EscapeBackupCommandValue(port) + "\",\"ipv6_leak\":1,\"kill_switch\":0}}";
                    vpn_protocol = "0";
                }
                else
                {

                    // The index maps to a protocol: 0 OpenVPN, 1 IKEv2-IPSec, 2 WireGuard, 3
                    // ShadowSocks. Any other index leaves param empty and protocol_name at its
                    // previous value.
                    switch (this.BackupVPNCB.SelectedIndex)
                    {
                        case 1:
                            vpn_protocol = "1";
                            protocol_name = "IKEv2-IPSec";
                            param = "{\"cmd\":3, \"data\": {\"server_name\":\"" + EscapeBackupCommandValue(hostname) + "\",\"ip_addr\":\"" + EscapeBackupCommandValue(ip_address) + "\",\"ipv6_leak\":1,\"kill_switch\":0}}";
                            break;
                        case 2:
                            vpn_protocol = "2";
                            protocol_name = "WireGuard";
                            param = "{\"cmd\":3, \"data\": {\"ip_addr\":\"" + EscapeBackupCommandValue(ip_address) + "\",\"wg_pubkey\":\"" + EscapeBackupCommandValue(wg_pubkey) + "\",\"ipv6_leak\":1,\"kill_switch\":0,\"port\":\"" + EscapeBackupCommandValue(WireGuardPort) + "\",\"ipv6_prefix\":\"" + EscapeBackupCommandValue(ipv6_prefix) + "\"}}";
                            break;
                        case 3:
                            protocol_name = "ShadowSocks";
                            vpn_protocol = "3";
                            param = "{\"cmd\":3, \"data\": {\"ip_addr\":\"" + EscapeBackupCommandValue(ip_address) + "\",\"ipv6_leak\":1,\"kill_switch\":0}}";
                            break;
                        case 0:
                            protocol_name = "OpenVPN";
                            vpn_protocol = "0";
                            param = "{\"cmd\":3, \"data\": {\"ip_addr\":\"" + EscapeBackupCommandValue(ip_address) + "\",\"proto\":\"" + EscapeBackupCommandValue(protocol) + "\",\"port\":\"" + EscapeBackupCommandValue(port) + "\",\"ipv6_leak\":1,\"kill_switch\":0}}";
                            break;
                    }
                    // For indexes 0 to 3 this gives the same text the switch already set; for any
                    // other index it stores that index as text.
                    this.vpn_protocol = this.BackupVPNCB.SelectedIndex.ToString();

                }

                this.ShowGreenNotification("Trying to connect backup connection to " + hostname + " using " + protocol_name, true);
                this.VPNConnecting();
                last_protocol_name = protocol_name;
                log.LogWrite("sending a command: " + param);
                // "." names the local machine; Connect throws if the server does not answer within
                // timeout, and the catch below handles it as a failed connection.
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "dpvpnpipe", PipeDirection.InOut))
                {
                    pipe.Connect(timeout);
                    // ReadMode can only be set once the pipe is connected, so this must follow
                    // Connect.
                    pipe.ReadMode = PipeTransmissionMode.Message;
                    // The request is encoded with Encoding.Default, while the reply below is
                    // decoded as UTF-8.
                    byte[] messageBytes = System.Text.Encoding.Default.GetBytes(param);
                    pipe.Write(messageBytes, 0, messageBytes.Length);
                    // ReadMessage runs on the thread pool so the UI thread is not blocked while
                    // waiting for the service's reply.
                    byte[] replyBytes = await Task.Run(() => ReadMessage(pipe));
                    connStatus = 0;
                    string resp = System.Text.Encoding.UTF8.GetString(replyBytes);
                    log.LogWrite("Connect result:" + resp);
                    // When several status messages arrive joined by "||", each part is parsed and
                    // handled in order, so a later part can act after an earlier one; for example
                    // code 4 followed by code 19 marks the connection as up and then fills in the
                    // speeds.
                    if (resp.Contains("||"))
                    {
                        string[] resp_arr = resp.Split("||", StringSplitOptions.None);
                        foreach (string item in resp_arr)
                        {
                            // A part that is not valid JSON throws, and the catch then reports the
                            // whole attempt as a failure.
                            dynamic? data = Newtonsoft.Json.JsonConvert.DeserializeObject(item);
                            if (data != null && data["code"] == 4)
                            {
                                Connected = true;
                                this.log.LogWrite("Connected to " + hostname + " ip_address:" + ip_address + " - " + data);
                                this.ShowGreenNotification("Connected to " + hostname + " ip_address:" + ip_address + " using " + protocol_name, true);
                                this.SaveDataChanges(hostname, ip_address, "tcp", wg_pubkey, ipv6_prefix, port, vpn_protocol);
                                this.VPNConnected("Connected to " + hostname + " using " + protocol_name);
                                // SetSpeed is started without being awaited, so this method goes
                                // on and returns while speed updates run separately.
                                System.Threading.Tasks.Task.Run(async () =>
                                {
                                    await SetSpeed();
                                });
                            }
                            else if (data != null && (data["code"] == 6 || data["code"] == 7 || data["err"] == -1))
                            {
                                this.log.LogWrite("Connection Failed to " + hostname + " ip_address:" + ip_address + " - " + data);
                                this.ShowRedNotification("Connection failed to " + hostname + " ip_address:" + ip_address + " using " + protocol_name);
                                Connected = false;
                                this.DownloadSpeed.Text = "0 Mbps";
                                this.UploadSpeed.Text = "0 Mbps";
                                this.VPNDisconnected(false);
                                // The failure UI runs first; err -1 also marks a timeout, whose
                                // dialog is shown after the pipe is closed.
                                if (data["err"] == -1)
                                {
                                    timeout_occured = true;
                                }
                            }
                            else if (data != null && data["code"] == 19)
                            {
                                dynamic stats = data["data"];
                                // Byte counts are divided by 1024 twice and rounded to two
                                // decimals; for example speed_in 5242880 gives 5 and shows "5
                                // Mbps". double.Parse uses the current culture.
                                double download_speed = Math.Round(double.Parse(stats["speed_in"].ToString()) / 1024.0 / 1024.0, 2);
                                double upload_speed = Math.Round(double.Parse(stats["speed_out"].ToString()) / 1024.0 / 1024.0, 2);
                                this.DownloadSpeed.Text = download_speed.ToString() + " Mbps";
                                this.UploadSpeed.Text = upload_speed.ToString() + " Mbps";
                            }
                        }
                    }
                    else
                    {
                        // The single-message path repeats the connect and failure handling of the
                        // loop but ignores code 19 speed reports.
                        dynamic? datas = Newtonsoft.Json.JsonConvert.DeserializeObject(resp);
                        if (datas != null && datas["code"] == 4)
                        {
                            this.Connected = true;
                            this.log.LogWrite("Connected to " + hostname + " ip_address:" + ip_address + " - " + datas);
                            this.ShowGreenNotification("Connected to " + hostname + " ip_address:" + ip_address + " using " + protocol_name, true);
                            this.SaveDataChanges(hostname, ip_address, "tcp", wg_pubkey, ipv6_prefix, port, vpn_protocol);
                            this.VPNConnected("Connected to " + hostname + " using " + protocol_name);
                            System.Threading.Tasks.Task.Run(async () =>
                            {
                                await SetSpeed();
                            });
                        }
                        else if (datas != null && (datas["code"] == 6 || datas["code"] == 7 || datas["err"] == -1))
                        {
                            this.DownloadSpeed.Text = "0 Mbps";
                            this.UploadSpeed.Text = "0 Mbps";
                            this.Connected = false;
                            this.log.LogWrite("Connection Failed to " + hostname + " ip_address:" + ip_address + " - " + datas);
                            this.ShowRedNotification("Connection failed to " + hostname + " ip_address:" + ip_address + " using " + protocol_name);
                            this.VPNDisconnected(false);
                            if (datas["err"] == -1)
                            {
                                timeout_occured = true;
                            }
                        }
                    }
                }
                if (timeout_occured)
                {
                    this.ShowTimeoutError();
                }
            }
            catch (Exception)
            {
                this.Connected = false;
                this.log.LogWrite("Connection Failed to " + hostname + " ip_address:" + ip_address);
                this.ShowRedNotification("Connection failed to " + hostname + " ip_address:" + ip_address + " using " + protocol_name);
                this.VPNDisconnected(false);
            }

            return conn;
        }
    }
}
