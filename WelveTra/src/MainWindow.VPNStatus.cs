/*
 * Asks a local VPN service for its connection state over the named pipe "dpvpnpipe" and logs the
 * result. The command is written as one message, and the reply is read off the UI thread and
 * decoded as UTF-8. The reply holds one JSON object or several joined by "||". Code 4 is logged as
 * connected, and codes 5 or 7 as disconnected.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
namespace WelveTra {
    public partial class MainWindow {
        private async Task CheckVPNStatus() {
            try {
                using (var pipe = new NamedPipeClientStream(".", "dpvpnpipe", PipeDirection.InOut)) {
                    // Connect blocks the calling thread for up to timeout milliseconds and throws
                    // if no server answers, which ends in the catch.
                    pipe.Connect(timeout);
                    // Message read mode can only be set after connecting, so this must follow
                    // Connect.
                    pipe.ReadMode = PipeTransmissionMode.Message;
                    var get_vpn_status = Encoding.Default.GetBytes(get_vpn_status_cmd);
                    pipe.Write(get_vpn_status, 0, get_vpn_status.Length);
                    // The blocking read runs on the thread pool so awaiting it keeps the window
                    // responsive.
                    byte[] res = await Task.Run(() => ReadMessage(pipe));
                    string resp = Encoding.UTF8.GetString(res);
                    log.LogWrite("VPN Status:" + resp);
                    // For example, a reply like {"code":4}||{"code":5} logs connected and then
                    // disconnected, in order.
                    if (resp.Contains("||")) {
                        var strings = resp.Split("||");
                        foreach (var line in strings) {
                            dynamic obj = JsonConvert.DeserializeObject(line);
                            if (obj != null
                                    && (obj["code"] == 5
                                    || obj["code"] == 7)) {

                                log.LogWrite("Disconnected");

                            } else if (obj != null
                                    && obj["code"] == 4) {
                                log.LogWrite("Cconnected");

                            }
                        }
                        

                    } else {
                        // Codes other than 4, 5 or 7 log nothing beyond the raw reply.
                        dynamic obj = JsonConvert.DeserializeObject(resp);
                        if( obj != null
                            && (obj["code"] == 5
                            || obj["code"] == 7)) {

                            log.LogWrite("Disconnected");

                        } else if ( obj != null
                            && obj["code"] == 4) {
                            log.LogWrite("Connected");

                        }
                    }
                }

            } catch (Exception) {
                // Connect timeouts, pipe errors and malformed JSON all show the same timeout
                // error.
                ShowTimeoutError();
            }
        }
    }
}
