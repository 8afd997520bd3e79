/*
 * Asks a local service over a named pipe to disconnect and, if the reply reports a disconnect,
 * resets the window's connection state and speed readouts. The command is written synchronously,
 * and the reply is read on a worker thread through ReadMessage. The reply is then parsed either as
 * one JSON object or as several joined by "||". Any exception, including a connect timeout, shows
 * the timeout error and leaves the result false.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Http;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace WelveTra;



public partial class MainWindow : Window
{
    public async Task<bool> DisconnectAsync()
    {
        var disconnected = false;
        try
        {
            // "." targets the local machine, and the using block closes the pipe even when parsing
            // throws.
            using (var pipeClient = new NamedPipeClientStream(".", "dpvpnpipe", PipeDirection.InOut))
            {

                // Connect blocks the calling thread for up to timeout milliseconds and throws if
                // no server accepts, which lands in the catch.
                pipeClient.Connect(timeout);
                // Message mode lets ReadMessage return one whole reply instead of an arbitrary
                // byte-stream fragment.
                pipeClient.ReadMode = PipeTransmissionMode.Message;

                byte[] messageSend = Encoding.Default.GetBytes(disconnect_cmd);
                log.LogWrite("Sending a command: {\"cmd\":4}\n");
                pipeClient.Write(messageSend, 0, messageSend.Length);
                // After the await, execution returns to the UI context, so the control updates
                // below run on the right thread.
                byte[] messageReceived = await Task.Run(() => ReadMessage(pipeClient));
                string response = Encoding.UTF8.GetString(messageReceived);
                log.LogWrite("Response: " + response);
                // Each "||"-separated part is checked on its own, so a matching code in any part
                // counts as a disconnect.
                if (response.Contains("||"))
                {
                    var rp = response.Split("||");
                    foreach (var r in rp)
                    {
                        dynamic responseObject2 = JsonConvert.DeserializeObject(r);
                        // Only codes 5 and 7 are treated as a completed disconnect, and any other
                        // code leaves the state unchanged.
                        if (responseObject2 != null && (responseObject2["code"] == 5 || responseObject2["code"] == 7))
                        {
                            log.LogWrite("Disconnected  from " + last_hostname + " ip_address:" + last_ip_address + " - " + responseObject2);
                            Connected = false;
                            DownloadSpeed.Text = "0 Mbps";
                            UploadSpeed.Text = "0 Mbps";
                            _disconnected = true;
                            disconnected = true;
                            if (display_desktop_notifications && WindowState == WindowState.Minimized)
                            {
                                App.notifyTrayIcon.ShowBalloonTip(2000, "TelteRia VPN", "Disconnected from " + last_hostname + " using " + protocol_name, System.Windows.Forms.ToolTipIcon.Info);
                            }
                        }
                    }
                }
                else
                {
                    dynamic responseObject = JsonConvert.DeserializeObject(response);
                    if (responseObject != null && (responseObject["code"] == 5 || responseObject["code"] == 7))
                    {
                        log.LogWrite("Disconnected  from " + last_hostname + " ip_address:" + last_ip_address + " - " + responseObject);
                        Connected = false;
                        DownloadSpeed.Text = "0 Mbps";
                        UploadSpeed.Text = "0 Mbps";
                        _disconnected = true;
                        disconnected = true;
                        if (display_desktop_notifications && WindowState == WindowState.Minimized)
                        {
                            App.notifyTrayIcon.ShowBalloonTip(2000, "TelteRia VPN", "Disconnected from " + last_hostname + " using " + protocol_name, System.Windows.Forms.ToolTipIcon.Info);
                        }
                    }
                }

            }
            // This line runs only when no exception was thrown.
            disconnecting = false;
        }
        catch (Exception)
        {
            ShowTimeoutError();
        }
        // Returns true when at least one parsed message carried code 5 or 7.
        return disconnected;
    }
}
