/*
 * Maps a protocol number to a JSON command with cmd 51, sends it as one message over the local
 * named pipe "dpvpnpipe", then reads and logs the reply. Any exception, including failing to
 * connect within timeout, ends in ShowTimeoutError.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Newtonsoft.Json;
using System.Net.Http;
using System.IO.Pipes;

namespace WelveTra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private void SetVPNCommand(int vpn_type)
        {
            try
            {
                string vpn_type_string = "";
                string cmd = "";
                // Stored before the pipe exchange, so it keeps the new value even when sending
                // fails.
                current_protocol = vpn_type;
                // Values outside 0 to 3 leave both strings empty, and the empty command is still
                // written to the pipe.
                switch (vpn_type)
                {
                    case 0:
                        vpn_type_string = "OpenVPN";
                        cmd = "{\"cmd\":51, \"data\": {\"vpn_type\":0}}";
                        break;
                    case 1:
                        vpn_type_string = "IKEv2 - IPSec";
                        cmd = "{\"cmd\":51, \"data\": {\"vpn_type\":1}}";
                        break;
                    case 2:
                        vpn_type_string = "WireGuard";
                        cmd = "{\"cmd\":51, \"data\": {\"vpn_type\":2}}";
                        break;
                    case 3:
                        vpn_type_string = "ShadowSocks";
                        cmd = "{\"cmd\":51, \"data\": {\"vpn_type\":3}}";
                        break;
                }
                using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", "dpvpnpipe", PipeDirection.InOut))
                {
                    pipeClient.Connect(timeout);
                    // Message mode lets ReadMessage take one complete reply from the service.
                    pipeClient.ReadMode = PipeTransmissionMode.Message;

                    byte[] buffer = Encoding.Default.GetBytes(cmd);
                    pipeClient.Write(buffer, 0, buffer.Length);
                    byte[] readBuf = ReadMessage(pipeClient);
                    String line = UTF8Encoding.UTF8.GetString(readBuf);
                    log.LogWrite("VPN Type is set to " + vpn_type_string + ": result:" + line + "\n");

                    // The reply is parsed as untyped JSON, and a null result skips the code and
                    // err checks.
                    dynamic check = JsonConvert.DeserializeObject(line);
                    if (check != null && check["code"] == 46 && check["err"] != 0)
                    {
                    }
                }
            }
            catch(Exception ex)
            {
                this.ShowTimeoutError();
                return;
            }
        }
    }
}
