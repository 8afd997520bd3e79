/*
 * Polls a local service over the named pipe "dpvpnpipe" at a fixed interval and turns disconnect
 * replies into window state. StartPolling starts a background loop that awaits each PeriodicTimer
 * tick and calls PollCommand. PollCommand runs SendCommand and then checks the abnormal_disconnect
 * flag that SendCommand sets from the JSON reply. When the flag is set, polling stops and the
 * window is updated on the dispatcher thread. SendCommand2 is a synchronous one-shot variant that
 * keeps the raw reply in last_command_result and can show it in a window.
 */
using Microsoft.VisualBasic;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace WelveTra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        // Start the polling
        public void StartPolling(string command, int intervalSeconds)
        {
            _pollingCts = new CancellationTokenSource();
            _timer = new PeriodicTimer(TimeSpan.FromSeconds(intervalSeconds));

                        Task.Run(async () =>
            {
                // The loop ends when polling stops: cancelling _pollingCts makes
                // WaitForNextTickAsync throw OperationCanceledException, and disposing the timer
                // makes it return false.
                while (await _timer.WaitForNextTickAsync(_pollingCts.Token))
                {
                    // Each tick waits for the whole poll to finish, so polls never overlap, and a
                    // slow reply only delays the next tick.
                    await PollCommand(command);
                }
            });


        }

        // Perform polling
        private async Task PollCommand(string command)
        {
            try
            {

                await Task.Run(() => SendCommand(command));

                if(abnormal_disconnect==true)
                {
                    // Polling is stopped before the UI update so that later ticks do not report
                    // the same disconnect again.
                    StopPolling();
                    // PollCommand runs on a thread-pool thread, so the text blocks and window
                    // state must be changed through the UI thread's Dispatcher.
                    Dispatcher.Invoke(() =>
                    {
                        ShowRedNotification("Abnormal disconnection detected. Please check your connection and try again.");
                        VPNDisconnected(true);
                        Connected = false;
                        DownloadSpeed.Text = "0 Mbps";
                        UploadSpeed.Text = "0 Mbps";
                    });


                    // The flag is cleared after it is handled, so a later polling session starts
                    // without a stale disconnect.
                    abnormal_disconnect = false;

                }


            }
            catch (Exception ex)
            {
                // Errors are only logged, so a single failed poll does not end the polling loop.
                log.LogWrite("Polling error: " + ex.Message);
            }
        }

        // Stop the polling
        public void StopPolling()
        {
            _pollingCts?.Cancel();
            _timer?.Dispose();
        }



        /// <summary>
        /// Polls the service once over a fresh pipe connection. A reply with code 7 or 5 sets
        /// abnormal_disconnect for PollCommand to act on. A failure anywhere, including the
        /// connect timeout, shows the timeout error instead.
        /// </summary>
        private async Task SendCommand(string command)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", "dpvpnpipe", PipeDirection.InOut))
                {



                    // Connect blocks for up to timeout milliseconds and throws if the server does
                    // not answer in that time; the catch below turns this into ShowTimeoutError.
                    pipe.Connect(timeout); // Timeout in ms - initial pipe
                    // Message mode lets ReadMessage collect exactly one complete reply from the
                    // server.
                    pipe.ReadMode = PipeTransmissionMode.Message;


                    last_command_result = "";

                     

                    var buffer = Encoding.UTF8.GetBytes(command);
                    pipe.Write(buffer, 0, buffer.Length);




                    var responseBytes = await Task.Run(() => ReadMessage(pipe));
                    var response = Encoding.UTF8.GetString(responseBytes);

                    // For example, a reply of {"code":5} sets the flag, {"code":0,"err":3} clears
                    // it, and {"code":0,"err":0} leaves the flag unchanged.
                    dynamic result = JsonConvert.DeserializeObject(response);

                    if (result != null && (result["code"] == 7 || result["code"] == 5))
                    {

                        // Connection closed by VPN app - front error handle
                        abnormal_disconnect = true;

                    }
                    else if (result != null && (result["code"] == 0 && result["err"] != 0))
                    {
                        abnormal_disconnect = false;

                    }

                    log.LogWrite("Command result: " + response + "\n");

                }
            }
            catch
            {
                // Connection timeout error - front error handle
                ShowTimeoutError();

            }


        }



        private void SendCommand2(string command,bool show=false)
        {

            try {

                using (var pipe = new NamedPipeClientStream(".", "dpvpnpipe", PipeDirection.InOut))
                {
                    pipe.Connect(timeout); // Timeout in ms
                    pipe.ReadMode = PipeTransmissionMode.Message;
                    last_command_result = "";
                    var buffer = Encoding.Default.GetBytes(command);
                    log.LogWrite("Sending a command: " + command + "\n");
                    pipe.Write(buffer, 0, buffer.Length);





                    var responseBytes = ReadMessage(pipe);
                    var response = Encoding.UTF8.GetString(responseBytes);
                    log.LogWrite("Command result: " + response + "\n");
                    // A failure after connecting leaves last_command_result empty, because it was
                    // cleared before the write.
                    last_command_result = response;
                    // The reply is shown only when the caller passes show as true; otherwise it is
                    // only logged and stored.
                    if (show == true)
                    {
                        ShowInfoWindow(response, "Command Result");
                    }
                }
                }
                catch (Exception)
                {
                // Connection timeout error - front error handle
                    ShowTimeoutError();

                }

            
        }

    }
}
