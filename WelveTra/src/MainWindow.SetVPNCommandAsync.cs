/*
 * Asks the local VPN service over the "dpvpnpipe" named pipe to switch tunnel protocol, then
 * reports whether the reply signalled success. The request is a fixed JSON message chosen by
 * protocol number, and the reply is read off the UI thread and logged before it is checked.
 */
using Microsoft.Win32;
using System;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Newtonsoft.Json;
namespace WelveTra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Maps 0 to OpenVPN, 1 to IKEv2, 2 to WireGuard and 3 to ShadowSocks, and returns true
        /// only when the service answers with code 46 and err 0.
        /// </summary>
        private async Task<bool> SetVPNCommandAsync(int vpn_type)
        {
            bool conn = false;
            try
            {
                string vpn_type_text = "";
                string cmd = "";
                // The protocol is recorded before the pipe call, so current_protocol changes even
                // when the request later fails.
                current_protocol = vpn_type;
                switch (vpn_type)
                {
                    case 0:
                        vpn_type_text = "OpenVPN";
                        cmd = "{\"cmd\":51, \"data\": {\"vpn_type\":0}}";
                        break;
                    case 1:
                        vpn_type_text = "IKEv2 - IPSec";
                        cmd = "{\"cmd\":51, \"data\": {\"vpn_type\":1}}";
                        break;
                    case 2:
                        vpn_type_text = "WireGuard";
                        cmd = "{\"cmd\":51, \"data\": {\"vpn_type\":2}}";
                        break;
                    case 3:
                        vpn_type_text = "ShadowSocks";
                        cmd = "{\"cmd\":51, \"data\": {\"vpn_type\":3}}";
                        break;
                    // Any other number leaves cmd empty, and an empty message is still written to
                    // the pipe.
                    default: break;
                }
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "dpvpnpipe", PipeDirection.InOut))
                {
                    // Connect throws if the service does not accept within timeout; the catch
                    // below turns that into an error dialog and a false result.
                    pipe.Connect(timeout);
                    pipe.ReadMode = PipeTransmissionMode.Message;
                    var message = Encoding.Default.GetBytes(cmd);
                    pipe.Write(message, 0, message.Length);
                    // ReadMessage runs on a worker thread so the blocking read does not freeze the
                    // window.
                    var result = await Task.Run(() => ReadMessage(pipe));
                    var text_result = Encoding.UTF8.GetString(result);
                    log.LogWrite($"VPN Type is set to {vpn_type_text}: result:{text_result}\n");
                    dynamic parsed = JsonConvert.DeserializeObject(text_result);
                    // A reply without code 46 leaves conn false.
                    if (parsed != null && parsed["code"] == 46 && parsed["err"] != 0)
                        conn = false;
                    else if (parsed != null && parsed["code"] == 46 && parsed["err"] == 0)
                        conn = true;
                }
            }
            catch (Exception) { ShowTimeoutError(); }
            // Returns false on every failure path, including exceptions.
            return conn;
        }
    }
}
