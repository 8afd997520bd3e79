/*
 * Sends a logout command to a local service over the named pipe "dpvpnpipe", reads its reply and
 * reports whether the logout succeeded. The reply is read as UTF-8 text holding either one JSON
 * object or several joined by "||". Success means some object has "code" 45. That sets the shared
 * LogoutSuccess flag and, in the split case, resets the speed read-outs on the UI thread. Any
 * exception shows a timeout error.
 */
using System;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Interop;
using System.Net.Http;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Microsoft.CSharp.RuntimeBinder;
using System.Web;
using System.Net;
using System.Xml.Serialization;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Window = System.Windows.Window;
using SystemColors = System.Drawing.SystemColors;
using System.Windows.Forms;
using System.Diagnostics.Eventing.Reader;
using static System.Net.Mime.MediaTypeNames;
using Brushes = System.Windows.Media.Brushes;
using Application = System.Windows.Application;
using Screen = System.Windows.Forms.Screen;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using ComboBox = System.Windows.Controls.ComboBox;
using ListView = System.Windows.Controls.ListView;
using System.Text.Encodings.Web;
using static System.Convert;
using static System.Net.WebRequestMethods;
using System.Windows.Media.Effects;

namespace WelveTra
{
    public partial class MainWindow : Window
    {

        #region IPCMethods

        /// <summary>
        /// Returns true only when a reply part carries code 45. It returns false on other codes
        /// and, after ShowTimeoutError, when an exception occurs before a match.
        /// </summary>
        public async Task<bool> SendLogoutCommandAsync()
        {
            // Holds the result and is set to true only on a code 45 match, so every other path
            // returns false.
            bool conn = false;
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "dpvpnpipe", PipeDirection.InOut))
                {
                    // Waits up to the timeout field for the server. If nothing is listening in
                    // time it throws, and the outer catch handles it.
                    pipe.Connect(timeout);
                    // Setting ReadMode needs a connected pipe, so this must come after Connect.
                    pipe.ReadMode = PipeTransmissionMode.Message;

                    byte[] buffer = Encoding.Default.GetBytes(logout_cmd);
                    pipe.Write(buffer, 0, buffer.Length);

                    // The read runs on the thread pool so the UI thread is not blocked while
                    // waiting. Callers start this method through Task.Run, so the await resumes on
                    // a pool thread and the text boxes are set through the dispatcher.
                    byte[] resp = await Task.Run(() => ReadMessage(pipe));
                    string response = Encoding.UTF8.GetString(resp);

                    // For example, "{...}||{"code":45}" splits into two parts, and the loop
                    // accepts the second one.
                    if (response.Contains("||"))
                    {
                        // going to split the response based on the delmiter
                        string[] delimStr = response.Split("||");

                        // loop through and stop at the first successful reply
                        for (int i = 0; i < delimStr.Length; i++)
                        {
                            dynamic respObj = null;
                            try
                            {
                                respObj = JsonConvert.DeserializeObject(delimStr[i]);
                            }
                            catch
                            {
                                // A part that is not valid JSON is skipped, so one malformed piece
                                // does not stop the search.
                                continue;
                            }

                            if (respObj != null && respObj["code"] == 45)
                            {
                                log.LogWrite("Logout successful: " + respObj);
                                LogoutSuccess = true;
                                conn = true;
                                // The speed boxes are reset only on this split-reply path, and
                                // only for the first matching part, because of the break.
                                Dispatcher.Invoke(() =>
                                {
                                    DownloadSpeed.Text = "0 Mbps";
                                    UploadSpeed.Text = "0 Mbps";
                                });
                                break;
                            }


                        }

                    }
                    else
                    {
                        // A single reply that fails to parse throws here. The outer catch then
                        // handles it, so bad JSON shows the same timeout error as a failed
                        // connection.
                        dynamic respObj = JsonConvert.DeserializeObject(response);

                        if (respObj != null && respObj["code"] == 45)
                        {
                            log.LogWrite("Logout successful: " + respObj);
                            LogoutSuccess = true;
                            conn = true;
                        }
                        else
                        {
                            log.LogWrite("Logout failed: " + response);
                        }
                    }
                    // Only a reply with code 45 counts as a successful logout.
                    if (conn)
                    {
                        log.LogWrite("Logout successful");
                        LogoutSuccess = true;
                    }
                }
            }
            catch (Exception)
            {

                // Every failure, whether connect, write, read or parse, ends here. No exception
                // propagates to the caller.
                ShowTimeoutError();
            }

            return conn;
        }

        #endregion
    }
}
