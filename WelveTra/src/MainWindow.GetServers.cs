using System.Windows;
using System;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Net.Mail;
using System.Threading.Tasks;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Net.NetworkInformation;

namespace WelveTra
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Blocks the caller until the pipe exchange finishes. Running the async method on a pool
        /// thread keeps its awaits off the UI thread. A failure queues the timeout error on the
        /// Dispatcher without waiting for it, so a caller on the UI thread waiting on Result is
        /// not deadlocked; the error shows once the UI thread is free.
        /// </summary>
        public bool SendGetServersCommand(string command)
        {
            return Task.Run<bool>(async () => await SendGetServersCommandAsync(command)).Result;
        }

        private async Task<bool> SendGetServersCommandAsync(string command)
        {
            // Set to true once the service's reply has been read.
            bool conn = false;
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "dpvpnpipe",
                    PipeDirection.InOut))
                {
                    pipe.Connect(timeout);
                    // Message mode must be set after Connect; the pipe handle does not exist
                    // before that.
                    pipe.ReadMode = PipeTransmissionMode.Message;
                    byte[] byteCommand = Encoding.Default.GetBytes(command);
                    log.LogWrite($"Sending a command: {command}\n");
                    pipe.Write(byteCommand, 0, byteCommand.Length);
                    byte[] reply = await Task.Run(() => ReadMessage(pipe));
                    conn = true;
                }
            }
            catch (Exception e)
            {
                // Any failure, not only a connect timeout, shows the timeout error on the UI
                // thread.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ShowTimeoutError();
                }));
            }
            return conn;
        }
    }
}
