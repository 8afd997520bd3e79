/*
 * Asks a local service over a named pipe to move an active connection to the server in hostname
 * and ip_address, then sets the connection flags and shows notifications based on its JSON reply.
 * The shared fields Connected, switching and connStatus are changed here, and SetSpeed is started
 * in the background when the switch succeeds. Both the normal path and the exception path save the
 * target host and address with SaveDataChanges. The method returns true only when a reply object
 * reports err 0 and code 4.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.Text.Json;
using Microsoft.Win32;
using System.IO.Pipes;
using System.Text.Json.Nodes;
using System.Xml.Serialization;
using System.Net.Sockets;
using System.Net.Mail;
using System.Web;
using System.Windows.Documents;
using System.Text.Encodings;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Windows.Shell;
using winforms = System.Windows.Forms;
using System.Windows.Controls.Primitives;

namespace WelveTra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns false without doing anything when not connected; callers must have hostname,
        /// ip_address, old_hostname and last_protocol_name set before calling.
        /// </summary>
        private async Task<bool> SendSwitchCommand()
        {
            var ok = false;
            if(Connected)
            {
                try
                {
                    // Connected is cleared before the request is sent, so it stays false unless a
                    // success reply sets it again.
                    Connected = false;
                    SpeedTest.Cancel();
                    
                    // Command 41 carries the target address and server name. The values are joined
                    // into the JSON text as they are, without escaping.
                    string json = "{\"cmd\":41, \"data\": {\"ip_addr\":\"" + ip_address + "\",\"server_name\":\"" + hostname + "\"}}";
                    log.LogWrite("sending a command: " + json);                    
                    ShowGrayNotification("Switching from " + old_hostname + " to " + hostname + ", ip_address:" + ip_address + " using " + last_protocol_name, false);
                    // The server name "." means the pipe is on the local machine.
                    using (var pipe = new NamedPipeClientStream(".", "dpvpnpipe", PipeDirection.InOut))
                    {
                        // If the pipe is not available within timeout, Connect throws, and the
                        // catch block shows the timeout error.
                        pipe.Connect(timeout);
                        // ReadMode can only be set on a connected pipe, so this must come after
                        // Connect.
                        pipe.ReadMode = PipeTransmissionMode.Message;

                        var buffer = Encoding.Default.GetBytes(json);
                        
                        pipe.Write(buffer, 0, buffer.Length);
                        // The blocking read runs on a pool thread so the caller's thread is not
                        // held while waiting for the reply.
                        var reply = await Task.Run(() => ReadMessage(pipe));

                        connStatus = 0;
                        string message = Encoding.UTF8.GetString(reply);
                        log.LogWrite("Connect result:" + message);
                        // The reply may hold several JSON objects separated by "||". They are
                        // handled in order, so later objects can change the state left by earlier
                        // ones. For example, "{"err":0,"code":4}||{"err":1}" ends with Connected
                        // false, but ok stays true.
                        if (message.Contains("||"))
                        {
                            
                            string[] list = message.Split("||");
                            foreach (var s in list)
                            {
                                dynamic obj = JsonConvert.DeserializeObject(s);
                                // An object with err 0 but a code other than 4 changes nothing, so
                                // Connected stays false and switching is left as it was.
                                if ((obj != null) && (obj["err"] == 0) && (obj["code"] == 4))
                                {
                                    switching = false;
                                    Connected = true;
                                    ok = true;
                                    
                                    // SetSpeed is started without being awaited, so this method
                                    // returns without waiting for it, and any failure in it is not
                                    // caught here.
                                    Task.Run(async () =>
                                    {
                                        await SetSpeed();
                                    });

                                    log.LogWrite("Connected to " + hostname +" ip_address:" + ip_address + " - " + obj);
                                    ShowGreenNotification("Switched from " + old_hostname + " to " + hostname + ", ip_address:" + ip_address + " using " + last_protocol_name, true);
                                    VPNConnected("Switched from " + old_hostname + " to " + hostname + ", ip_address:" + ip_address + " using " + last_protocol_name);
                                }
                                else if ((obj != null) && (obj["err"] != 0))
                                {
                                    switching = false;
                                    ShowRedNotification("Switched from " + old_hostname + " to " + hostname + ", ip_address:" + ip_address + " using " + last_protocol_name + " failed");
                                    VPNDisconnected(true);
                                    Connected = false;
                                    log.LogWrite("Connection Failed to " + hostname +" ip_address:" + ip_address + " - " + obj);
                                }
                            }
                        }
                        else
                        {
                            // A reply without the separator is parsed as a single object, using
                            // the same success and failure rules.
                            dynamic obj = JsonConvert.DeserializeObject(message);

                            if ((obj != null) && (obj["err"] == 0) &&(obj["code"] == 4))
                            {
                                switching = false;
                                Connected = true;
                                ok = true;

                                Task.Run(async () =>
                                {
                                    await SetSpeed();
                                });

                                ShowGreenNotification("Switched from " + old_hostname + " to " + hostname + ", ip_address:" + ip_address + " using " + last_protocol_name, true);
                                VPNConnected("Switched from " + old_hostname + " to " + hostname + ", ip_address:" + ip_address + " using " + last_protocol_name);

                                log.LogWrite("Connected to " + hostname +" ip_address:" + ip_address + " - " + obj);
                            }
                            else if ((obj != null) && (obj["err"] != 0))
                            {
                                switching = false;
                                Connected = false;
                                ShowRedNotification("Switched from " + old_hostname + " to " + hostname + ", ip_address:" + ip_address + " using " + last_protocol_name + " failed");
                                VPNDisconnected(true);

                                log.LogWrite("Connection Failed to " + hostname +" ip_address:" + ip_address + " - " + obj);
                            }
                        }
                       
                    }
                    // Runs whether the switch succeeded, failed or got no matching reply.
                    SaveDataChanges(hostname, ip_address);
                }
                catch (Exception)
                {
                    // Any exception, including a pipe failure or a reply that is not valid JSON,
                    // ends here. The switching flag is cleared and a timeout error is shown, while
                    // Connected stays false.
                    switching = false;
                    SaveDataChanges(hostname, ip_address);

                    ShowTimeoutError();
                }

                
            }

            return ok;
        }
    }
}
