/*
 * The service keeps a logger and a queue of text that the native vwcore core passes back through a
 * callback, and CallbackHandler hands each non-null value to EnqueueMessage. Commands go to the
 * core as JSON strings through CmdProc; StopOpenVPN, for example, sends cmd 4. Other helpers
 * remove a Windows VPN connection through WMI, download and start an update installer, compare
 * dotted version strings, and read one whole message from a message-mode pipe.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.IO.Pipes;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Threading;
using System.Timers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Linq;

namespace App.WindowsService
{
    public sealed partial class WindowsBackgroundService : BackgroundService
    {
        ILogger<WindowsBackgroundService> logger;



        const string logFilePath = @"C:\temp\WelveTraLogs";


        const string API_DOMAIN = "vpn-gateway.example";
        const string API_KEY = "YOUR_API_KEY";


        [DllImport("vwcore.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void CmdProc(string param);

        [DllImport("vwcore.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int InitOVSCore(
            [MarshalAs(UnmanagedType.FunctionPtr)] Callback callbackPointer);

        Callback callback;

        [DllImport("vwcore.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FinalizeOVSCore();
        Queue<string> queue;

        public WindowsBackgroundService(ILogger<WindowsBackgroundService> logger)
        {
            this.logger = logger;
            queue = new Queue<string>();

        }

        /// <summary>
        /// Returns true for every call; null values are dropped instead of being queued.
        /// </summary>
        public bool CallbackHandler(String value)
        {
         
            if (value != null)
            {
                EnqueueMessage(value);
            }
            return true;
        }

        void EnqueueMessage(string text)
        {
            queue.Enqueue(text);
        }



        IxsaTor.LogWriter log;
        const string ConfigUrl = "https://updates-cdn.example/app_update.json";

        public class AppUpdate
        {
            public string Version { get; set; }
            public string UpdateUrl { get; set; }

        }

        public class RootConfig
        {
            [JsonPropertyName("app_update")]
            public AppUpdate AppUpdate { get; set; }
        }



        void DeleteVPNConnection()
        {
            try
            {
                log.LogWrite("Removing VPN Connection");
                using (ManagementClass vpnclient = new ManagementClass(@"root/Microsoft/Windows/RemoteAccess/Client", "PS_VpnConnection", null))
                {
                    using (ManagementBaseObject inputParameters = vpnclient.GetMethodParameters("Remove"))
                    {

                        // Remove takes an array of connection names; here it holds one entry, the
                        // connection named after API_DOMAIN. Force skips the confirmation prompt.
                        inputParameters["Name"] = new string[] { API_DOMAIN };

                        inputParameters["Force"] = true;
                        vpnclient.InvokeMethod("Remove", inputParameters, null);

                    }




                }

            }
            catch (System.Exception ee)
            {
                // Failures, such as a connection that does not exist, are only logged and never
                // rethrown.
                log.LogWrite(ee.ToString());
            }
        }

        void StopOpenVPN()
        {
            log.LogWrite("Disconnecting VPN after internet loss");
            CmdProc(@"{""cmd"":4}");
        }

        async Task DownloadAndRunUpdate(string url)
        {
            try
            {
                string setupPath = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).LocalPath));
                using (HttpClient httpClient = new HttpClient())
                    await File.WriteAllBytesAsync(setupPath, await httpClient.GetByteArrayAsync(url));
                log.LogWrite("Update downloaded: " + setupPath);
                // UseShellExecute makes the shell open the file by its type instead of running it
                // as a plain process.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(setupPath) { UseShellExecute = true });
            }
            catch (System.Exception ee)
            {
                // A failure in the download, the write or the start is logged by message only, and
                // the method then returns normally.
                log.LogWrite("Update failed: " + ee.Message);
            }
        }

        public static bool IsNewVersionGreater(string currentVersion, string newVersion)
        {
            try
            {
                // Any part that is not an integer, or a null argument, throws, and the catch turns
                // that into false.
                var current = currentVersion.Split('.').Select(int.Parse).ToArray();
                var newVer = newVersion.Split('.').Select(int.Parse).ToArray();

                int maxLen = Math.Max(current.Length, newVer.Length);
                // Resize pads the shorter array with zeros, so "1.2" and "1.2.0" compare equal,
                // while "1.2" against "1.2.1" compares [1,2,0] with [1,2,1] and returns true.
                Array.Resize(ref current, maxLen);
                Array.Resize(ref newVer, maxLen);

                for (int i = 0; i < maxLen; i++)
                {
                    if (newVer[i] > current[i]) return true;
                    if (newVer[i] < current[i]) return false;
                }
            }
            catch
            {
                return false;
            }

            return false; // равны
        }

        static byte[] ReadMessage(
    PipeStream pipe)
        {
            byte[] buf = new byte[64000]; // 64k bytes buffer for one message
            using (MemoryStream ms = new MemoryStream())
            {
                do
                {
                    // A message longer than the buffer arrives over several reads, and each chunk
                    // is appended until IsMessageComplete is set. That property needs the pipe to
                    // be in Message read mode.
                    int c = pipe.Read(buf, 0, buf.Length);
                    ms.Write(buf, 0, c);
                } while (!pipe.IsMessageComplete);
                return ms.ToArray();
            }
        }

    }
}
