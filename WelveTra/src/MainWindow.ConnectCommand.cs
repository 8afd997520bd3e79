/*
 * Builds a JSON connect request for the selected VPN protocol, makes the service switch to that
 * protocol if it differs from current_protocol, then sends the request over a local named pipe and
 * reads the reply to update the window. The protocol comes from stealth_mode, the SS2 flag and
 * DefaultVPNCB, mapped to the service's numbering: 0 OpenVPN, 1 IKEv2, 2 WireGuard, 3 ShadowSocks.
 * A reply code of 4 marks Connected, saves settings and starts speed updates, while codes 6, 7
 * (and 12 for a single reply) or err -1 are reported as failures. If the connection did not come
 * up and no timeout was reported, the backup protocol is selected and SendConnectBackupCommand
 * takes over. Any exception resets the speed display and reports the window as disconnected.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using Forms = System.Windows.Forms;
using WPF = System.Windows;
using Color = System.Windows.Media.Color;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Net.NetworkInformation;
using System.Windows.Media.Effects;
using System.Security.Principal;
using System.Reflection.Emit;
using System.Net.Http;
using Win32 = Microsoft.Win32;
using System.Security.AccessControl;
using System.IO.Pipes;
using System.Threading;
using Application = System.Windows.Application;
using System.Diagnostics.Eventing.Reader;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Windows.Interop;
using System.Text.Json;
using System.Text.Json.Nodes;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.IO.Compression;
using Trace = System.Diagnostics.Trace;
using System.Text.Json.Serialization;
using System.Drawing;

namespace WelveTra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The protocol-specific arguments are optional: wg_pubkey, ipv6_prefix and WireGuardPort
        /// go only into the WireGuard request, while WireGuardPort and SS2_port are also used as
        /// the port when the backup protocol is WireGuard or ShadowSocks.
        /// </summary>
        private async Task<bool> SendConnectCommand(string hostname, string ip_address, string protocol, string port, string wg_pubkey = "", string ipv6_prefix = "", string WireGuardPort = "", string SS2_port = "")
        {
            // conn is returned on every exit path; timeout_occured is set only when the service
            // replies with err -1, and it suppresses the backup attempt.
            bool conn = false;
            bool timeout_occured = false;
            try
            {
                string connect_cmd = "";
                // protocol_name is cleared first so that the failure text in the catch block never
                // names a protocol left over from an earlier call.
                protocol_name = string.Empty;
                VPNConnecting();
                DownloadSpeed.Text = "0 Mbps";
                UploadSpeed.Text = "0 Mbps";

                // This default of the combo index plus one is replaced in every branch below; it
                // stays only when disconnecting is set or the combo index is outside 0 to 3.
                int protocol_index = DefaultVPNCB.SelectedIndex + 1;

                // When disconnecting is set, this whole block is skipped, so connect_cmd stays
                // empty and the pipe write below sends zero bytes.
                if (!disconnecting)
                {
                    // Stealth mode ignores DefaultVPNCB and always uses ShadowSocks when SS2 is
                    // set, or OpenVPN otherwise.
                    if(stealth_mode)
                    {
                        if(SS2)
                        {
                            protocol_name = "ShadowSocks";
                            protocol_index = 3;
                            // JsonConvert.ToString writes each value as a quoted, escaped JSON
                            // string, so an address containing quotes cannot break the request;
                            // every value, including ports, therefore reaches the service as a
                            // string.
                            connect_cmd = "{\"cmd\":3, \"data\": {\"ip_addr\":" + JsonConvert.ToString(ip_address) + ",\"ipv6_leak\":1,\"kill_switch\":0}}";
                        }
                        else
                        {
                            protocol_index = 0;
                            protocol_name = "OpenVPN";
                            connect_cmd = "{\"cmd\":3, \"data\": {\"ip_addr\":" + JsonConvert.ToString(ip_address) + ",\"proto\":" + JsonConvert.ToString(protocol) + ",\"port\":" + JsonConvert.ToString(port) + ",\"ipv6_leak\":1,\"kill_switch\":0}}";
                        }
                        
                    }
                    else
                    {
                        // The combo index and the service protocol number differ: combo 0 gives
                        // protocol 1, combo 1 gives 2, combo 2 gives 3 or 0 depending on SS2, and
                        // combo 3 gives 0.
                        switch (DefaultVPNCB.SelectedIndex)
                        {
                            case 0:
                                //IKEv2
                                protocol_index = 1;
                                protocol_name = "IKEv2-IPSec";
                                // IKEv2 is the only request that also carries the server name
                                // alongside the IP address.
                                connect_cmd = "{\"cmd\":3, \"data\": {\"server_name\":" + JsonConvert.ToString(hostname) + ",\"ip_addr\":" + JsonConvert.ToString(ip_address) + ",\"ipv6_leak\":1,\"kill_switch\":0}}";
                                break;
                            case 1:
                                //WireGuard
                                protocol_index = 2;
                                protocol_name = "WireGuard";
                                // The WireGuard request uses WireGuardPort and ipv6_prefix rather
                                // than the port parameter.
                                connect_cmd = "{\"cmd\":3, \"data\": {\"ip_addr\":" + JsonConvert.ToString(ip_address) + ",\"wg_pubkey\":" + JsonConvert.ToString(wg_pubkey) + ",\"ipv6_leak\":1,\"kill_switch\":0,\"port\":" + JsonConvert.ToString(WireGuardPort) + ",\"ipv6_prefix\":" + JsonConvert.ToString(ipv6_prefix) + "}}";
                                break;
                            case 2:
                                //ShadowSocks or OpenVPN
                                 if(SS2)
                                {
                                    protocol_index = 3;
                                    protocol_name = "ShadowSocks";
                                    connect_cmd = "{\"cmd\":3, \"data\": {\"ip_addr\":" + JsonConvert.ToString(ip_address) + ",\"ipv6_leak\":1,\"kill_switch\":0}}";
                                }
                                else
                                {
                                    protocol_index = 0;
                                    protocol_name = "OpenVPN";
                                    connect_cmd = "{\"cmd\":3, \"data\": {\"ip_addr\":" + JsonConvert.ToString(ip_address) + ",\"proto\":" + JsonConvert.ToString(protocol) + ",\"port\":" + JsonConvert.ToString(port) + ",\"ipv6_leak\":1,\"kill_switch\":0}}";
                                }
                                
                                break;
                            case 3:
                                //OpenVPN
                                protocol_index = 0;
                                protocol_name = "OpenVPN";
                                connect_cmd = "{\"cmd\":3, \"data\": {\"ip_addr\":" + JsonConvert.ToString(ip_address) + ",\"proto\":" + JsonConvert.ToString(protocol) + ",\"port\":" + JsonConvert.ToString(port) + ",\"ipv6_leak\":1,\"kill_switch\":0}}";
                                break;
                        }
                    }
                    

                    log.LogWrite("Current protocol:" + current_protocol.ToString() + " vpn_protocol:" + protocol_index.ToString());

                    // Both sides are compared as strings, so protocol 2 matches a current_protocol
                    // of 2. The service is asked to change protocol only when they differ.
                    if (protocol_index.ToString() != current_protocol.ToString())
                    {
                        // If the protocol switch fails, the request is never sent: the UI is reset
                        // and the method returns at once.
                        if(!await SetVPNCommandAsync(protocol_index))
                        {
                            DownloadSpeed.Text = "0 Mbps";
                            UploadSpeed.Text = "0 Mbps";
                            Connected = false;
                            log.LogWrite("Connection Failed to " + hostname + " ip_address:" + ip_address);
                            ShowRedNotification("Connection failed to " + hostname + " ip_address:" + ip_address + " using " + protocol_name);
                            VPNDisconnected(false);
                            return conn;
                        }
                        else
                        {
                            // vpn_protocol is updated only after a successful switch;
                            // SaveDataChanges later stores this value.
                            vpn_protocol = protocol_index.ToString();
                        }
                    }
                    // last_protocol_name is recorded before the pipe exchange, so it holds the
                    // attempted protocol even if the connection then fails.
                    last_protocol_name = protocol_name;
                    log.LogWrite("sending a command: " + connect_cmd);
                    ShowGrayNotification("Connecting to " + hostname + " ip_address:" + ip_address + " using " + protocol_name, true);
                }
                // The service status is refreshed before the pipe is opened; this also runs on the
                // disconnecting path.
                await CheckVPNStatus();

                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "dpvpnpipe", PipeDirection.InOut))
                {
                    // Connect blocks for up to timeout milliseconds and throws if the pipe server
                    // does not answer; the catch block then reports the failure.
                    pipe.Connect(timeout);

                    // Message mode lets ReadMessage return one complete reply rather than an
                    // arbitrary chunk of bytes.
                    pipe.ReadMode = PipeTransmissionMode.Message;

                    // The request is encoded with the system default code page, but the reply
                    // below is decoded as UTF-8.
                    byte[] command = Encoding.Default.GetBytes(connect_cmd);
                    pipe.Write(command, 0, command.Length);

                    // The blocking read runs on a worker thread so the UI thread stays responsive
                    // while the service connects.
                    byte[] resultBytes = await Task.Run(() => { return ReadMessage(pipe); }); 

                    connStatus = 0;

                    string strResult = System.Text.Encoding.UTF8.GetString(resultBytes);

                    log.LogWrite("Connect result:" + strResult);

                    // The service may return several JSON objects joined by "||", such as a
                    // progress message followed by a final status; each is parsed in turn.
                    if (strResult.Contains("||"))
                    {
                        string[] strConns = strResult.Split("||");
                        foreach (string strConn in strConns)
                        {
                            // A part that is not valid JSON throws here, and the catch block then
                            // treats the whole attempt as failed.
                            dynamic json_part = JsonConvert.DeserializeObject(strConn);

                            
                            // Parts are handled in order, so a failure code in a later part sets
                            // Connected back to false after an earlier code 4.
                            if (json_part != null && json_part["code"] == 4)
                            {
                                Connected = true;
                                log.LogWrite("Connected to " + hostname + " ip_address:" + ip_address + " - " + json_part);
                                ShowGreenNotification("Connected to " + hostname + " ip_address:" + ip_address + " using " + protocol_name, true);
                                
                                //Save Settings
                                SaveDataChanges(hostname, ip_address, "tcp", wg_pubkey, ipv6_prefix, port, vpn_protocol);

                                VPNConnected("Connected to " + hostname + " using " + protocol_name);

                                // SetSpeed is started without awaiting it, so the speed display
                                // updates in the background while this method goes on.
                                Task.Run(async () =>
                                {
                                    await SetSpeed();
                                });
                                
                            }
                            else
                            {
                                // Unlike the single-reply branch, code 12 is not treated as a
                                // failure here.
                                if (json_part != null && (json_part["code"] == 6 || json_part["code"] == 7 || json_part["err"] == -1))
                                {
                                    log.LogWrite("Connection Failed to " + hostname + " ip_address:" + ip_address + " - " + json_part);

                                    ShowRedNotification("Connection failed to " + hostname + " ip_address:" + ip_address + " using " + protocol_name);
                                    Connected = false;

                                    //Timeout
                                    if (json_part["err"] == -1)
                                    {
                                        timeout_occured = true;
                                    }                                    
                                }
                            }

                        }
                    }
                    else
                    {
                        // A reply without "||" is parsed as a single JSON object; the handling
                        // matches the loop above apart from the extra failure code 12.
                        dynamic json_parsed = JsonConvert.DeserializeObject(strResult);

                        if (json_parsed != null && json_parsed["code"] == 4)
                        {
                            Connected = true;

                            Task.Run(async () =>
                            {
                                await SetSpeed();
                            });

                            ShowGreenNotification("Connected to " + hostname + " ip_address:" + ip_address + " using " + protocol_name, true);
                            VPNConnected("Connected to " + hostname + " using " + protocol_name);

                            //Save Settings
                            SaveDataChanges(hostname, ip_address, "tcp", wg_pubkey, ipv6_prefix, port, vpn_protocol);

                            log.LogWrite("Connected to " + hostname + " ip_address:" + ip_address + " - " + json_parsed);
                        }
                        else
                        {
                            // A reply that matches neither success nor these codes changes nothing
                            // here, and Connected keeps whatever value it already had.
                            if (json_parsed != null && (json_parsed["code"] == 6 || json_parsed["code"] == 7 || json_parsed["code"] == 12 || json_parsed["err"] == -1))
                            {
                                Connected = false;
                                ShowRedNotification("Connection failed to " + hostname + " ip_address:" + ip_address + " using " + protocol_name);
                                DownloadSpeed.Text = "0 Mbps";
                                UploadSpeed.Text = "0 Mbps";

                                //Timeout
                                if (json_parsed["err"] == -1)
                                {
                                    timeout_occured = true;
                                }                                

                                log.LogWrite("Connection Failed to " + hostname + " ip_address:" + ip_address + " - " + json_parsed);
                            }
                        }

                    }

                    //Try different protocols
                    if (!Connected && !timeout_occured)
                    {
                        // The backup attempt runs when the connection did not come up and no
                        // timeout was reported, including replies that carried no recognized code.
                        log.LogWrite("Trying the backup protocol - stealth mode:" + stealth_mode.ToString() + " - " + BackupVPNCB.SelectedIndex);
                        
                        // In stealth mode the backup is always protocol 0 (OpenVPN), chosen only
                        // if the service is not already using it.
                        if(stealth_mode)
                        {
                            if (current_protocol != 0)
                            {
                                if (!await SetVPNCommandAsync(0))
                                {
                                    DownloadSpeed.Text = "0 Mbps";
                                    UploadSpeed.Text = "0 Mbps";
                                    Connected = false;
                                    log.LogWrite("Connection Failed to " + hostname + " ip_address:" + ip_address);
                                    ShowRedNotification("Connection failed to " + hostname + " ip_address:" + ip_address + " using " + protocol_name);
                                    VPNDisconnected(false);
                                    return conn;
                                }
                            }
                        }
                        else
                        {
                            // The backup combo index is passed to SetVPNCommandAsync directly,
                            // without the plus-one mapping used for DefaultVPNCB.
                            if (current_protocol != BackupVPNCB.SelectedIndex)
                            {
                                if (!await SetVPNCommandAsync(BackupVPNCB.SelectedIndex))
                                {
                                    DownloadSpeed.Text = "0 Mbps";
                                    UploadSpeed.Text = "0 Mbps";
                                    Connected = false;
                                    log.LogWrite("Connection Failed to " + hostname + " ip_address:" + ip_address);
                                    ShowRedNotification("Connection failed to " + hostname + " ip_address:" + ip_address + " using " + protocol_name);
                                    VPNDisconnected(false);
                                    return conn;
                                }
                            }
                            // For example, a backup index of 2 sends WireGuardPort as the port,
                            // and 3 sends SS2_port; any other index keeps the original port.
                            if (BackupVPNCB.SelectedIndex == 2)
                            {
                                port = WireGuardPort;
                            }
                            else if (BackupVPNCB.SelectedIndex == 3)
                            {
                                port = SS2_port;
                            }
                        }
                        

                        // The backup attempt receives the same server details and "tcp"; its
                        // result is not used, and this method returns straight after.
                        await SendConnectBackupCommand(hostname, ip_address, "tcp", port, wg_pubkey, ipv6_prefix, WireGuardPort, SS2_port);
                        
                        return conn;
                    }

                    // A timeout skips the backup attempt and shows a dedicated error instead.
                    if (timeout_occured)
                    {
                        ShowTimeoutError();
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, such as the pipe connect timing out or a reply failing to parse,
                // resets the speeds and reports the window as disconnected.
                DownloadSpeed.Text = "0 Mbps";
                UploadSpeed.Text = "0 Mbps";
                Connected = false;
                log.LogWrite("Connection Failed to " + hostname + " ip_address:" + ip_address);
                ShowRedNotification("Connection failed to " + hostname + " ip_address:" + ip_address + " using " + protocol_name);
                VPNDisconnected(false);
            }
            return conn;
        }
    }
}
