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
        Microsoft.Extensions.Logging.ILogger<WindowsBackgroundService> logger;



        const string logFilePath = @"C:\temp\WelveTraLogs";


        const string API_DOMAIN = "vpn-gateway.example";
        const string API_KEY = "YOUR_API_KEY";


        [DllImport("vwcore.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void CmdProc(string param);

        public delegate bool Callback(string str);

        [DllImport("vwcore.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int InitOVSCore(
            [MarshalAs(UnmanagedType.FunctionPtr)] Callback callbackPointer);

        Callback callback;

        [DllImport("vwcore.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FinalizeOVSCore();
        Queue<string> queue;

        public WindowsBackgroundService(VPNService vpnService, Microsoft.Extensions.Logging.ILogger<WindowsBackgroundService> logger)
        {
            this.logger = logger;
            queue = new Queue<string>();

        }

        public bool CallbackHandler(String value)
        {
         
            if (value != null)
            {
                setText(value);
            }
            return true;
        }

        void setText(string text)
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

                        inputParameters["Name"] = new string[] { API_DOMAIN };

                        inputParameters["Force"] = true;
                        vpnclient.InvokeMethod("Remove", inputParameters, null);

                    }




                }

            }
            catch (System.Exception ee)
            {
                log.LogWrite(ee.ToString());
            }
        }

        public static bool IsNewVersionGreater(string currentVersion, string newVersion)
        {
            try
            {
                var current = currentVersion.Split('.').Select(int.Parse).ToArray();
                var newVer = newVersion.Split('.').Select(int.Parse).ToArray();

                int maxLen = Math.Max(current.Length, newVer.Length);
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

        static string SanitizeCommandValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            return new string(value.Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch == '.' || ch == '@').ToArray());
        }


        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {

            bool internet_lost = false;
            var monitor = new NetworkMonitor.InternetConnectivityMonitor(
                checkInterval: TimeSpan.FromSeconds(60),
                logger: false
            );

            monitor.InternetStatusChanged += (sender, e) =>
            {
                internet_lost = !e.HasInternet;
                log.LogWrite($"Internet status changed: {e.HasInternet}");
            };

            _ = monitor.StartAsync();

            logger.LogInformation("Background service start!");

            try
            {
                string logFilePath = @"C:\temp\WelveTraLogs";
                log = new IxsaTor.LogWriter(logFilePath);
                log.LogWrite("Service was start!");
                log.LogWrite("Version: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());

            }
            catch (System.Exception ee)
            {
                log.LogWrite(ee.ToString());
            }
            string name = "WelveTraPipe";

            bool isvpn_connected=false;

            string LastUpdateUrl = "";

            while (!stoppingToken.IsCancellationRequested)
            {
               
                if (NetworkMonitor.InternetAccessChecker.IsInternetConnected())
                {
                    logger.LogInformation("Internet is here");
                    log.LogWrite("Internet is here");

                   
                }
                else { 
                    log.LogWrite("Internet connection is DOWN");
                }
                using HttpClient httpClient = new HttpClient
                {
                    DefaultRequestHeaders =
       {
           { "Accept", "application/json" }
       }
                };
                try
                {
                    string json = await httpClient.GetStringAsync(ConfigUrl);
                    var config = JsonSerializer.Deserialize<RootConfig>(json);
                    LastUpdateUrl = config.AppUpdate.UpdateUrl;

                    log.LogWrite($"[CONFIG] Version: {config.AppUpdate.Version} and Current version: {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString()}");

                    var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString().Split('.').Select(int.Parse).ToArray();
                    var newVer = config.AppUpdate.Version.Split('.').Select(int.Parse).ToArray();

                    // Приводим к одинаковой длине, добавляя нули для сравнения
                    int maxLength = Math.Max(current.Length, newVer.Length);
                    Array.Resize(ref current, maxLength);
                    Array.Resize(ref newVer, maxLength);

                    bool isGreater = false;
                    for (int i = 0; i < maxLength; i++)
                    {
                        if (newVer[i] > current[i])
                        {
                            isGreater = true;
                            break;
                        }
                        else if (newVer[i] < current[i])
                        {
                            break;
                        }
                    }

                    if (isGreater)
                    {
                        log.LogWrite("New version is greater!");

                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await IxsaTor.CheckUpdatesStatusThread.ApplyUpdateAsync(LastUpdateUrl, log);
                            }
                            catch (Exception ex)
                            {
                                log.LogWrite("Update failed: " + ex.Message);
                            }
                        });

                    }
                }
                catch (Exception ex)
                {
                    log.LogWrite($"[ERROR] Failed to fetch config: {ex.Message}");
                }


                using (var pipe = new NamedPipeServerStream(
    pipeName: name,
    direction: PipeDirection.InOut,
    maxNumberOfServerInstances: 1,
    transmissionMode: PipeTransmissionMode.Message,
    options: PipeOptions.Asynchronous))
                {
                    logger.LogInformation("Waiting for connection on pipe: {PipeName}", name);
                    log.LogWrite("Waiting for connection on pipe: {PipeName}" + name);
                    PipeSecurity security = pipe.GetAccessControl();

                    // Добавляем правило для Everyone, чтобы все могли подключиться
                    security.AddAccessRule(new PipeAccessRule(
                        "Everyone",
                        PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize,
                        AccessControlType.Allow
                    ));


                    // Применяем настройки безопасности к пайпу
                    pipe.SetAccessControl(security);

                    await pipe.WaitForConnectionAsync();
                    logger.LogInformation("Client connected to pipe.");
                    log.LogWrite("Client connected to pipe.");

                    while (!stoppingToken.IsCancellationRequested && pipe.IsConnected)
                    {

                        try
                        {

                            byte[]? received = ReadMessage(pipe);


                            if (received == null || received.Length == 0)
                            {
                                // Клиент отключился
                                if (isvpn_connected)
                                {

                                    logger.LogInformation("Disconnecting VPN...");
                                    log.LogWrite("Disconnecting VPN...");

                                    isvpn_connected=false;  


                                }

                                break;
                            }
                            string strJson = Encoding.UTF8.GetString(received);

                            log.LogWrite("Command:"+ strJson);

                            Command cmd_in = JsonSerializer.Deserialize<Command>(strJson);
                            Response response = new Response();

                            switch (cmd_in.cmd)
                            {
                                case "vpn_connect":

                                    try
                                    {
                                        log.LogWrite("Try to connect VPN");


                                        if (InitOVSCore(CallbackHandler) == 0)
                                        {

                                            logger.LogInformation("VPN client is initialized!");
                                            log.LogWrite("VPN client is initialized!");


                                          
                                                CmdProc("/cmd:AccountDelete /ACCOUNT_NAME:welvetra");

                                            string prt = queue.Dequeue();
                                            while (prt + "" != "done")
                                            {
                                                log.LogWrite("Delete Account:" + prt);

                                                await Task.Delay(500);
                                                prt = queue.Dequeue();
                                            }
                                            log.LogWrite("Delete Account:" + prt);


                                            CmdProc($"/cmd:AccountCreate /ACCOUNT_NAME:welvetra /SERVER:{API_DOMAIN} /HUB:welvetra /USERNAME:{SanitizeCommandValue(cmd_in.data.username)} /NICNAME:dpro_vpn_nic /TYPE:standard");

                                            prt = queue.Dequeue();
                                            while (prt + "" != "done")
                                            {
                                                log.LogWrite("Create Account:" + prt);

                                                await Task.Delay(500);
                                                prt = queue.Dequeue();
                                            }
                                            log.LogWrite("Create Account:" + prt);


                                            CmdProc($"/cmd:AccountPasswordSet /ACCOUNT_NAME:welvetra /PASSWORD:YOUR_VPN_PASSWORD /TYPE:standard");

                                            prt = queue.Dequeue();
                                            while (prt + "" != "done")
                                            {
                                                log.LogWrite("Set password:" + prt);

                                                await Task.Delay(500);
                                                prt = queue.Dequeue();
                                            }
                                            log.LogWrite("Set password:" + prt);

                                            CmdProc($"/cmd:VpnClientConnect /DEVICE_NAME:welvetra_vpn");

                                            prt = queue.Dequeue();
                                            while (prt + "" != "done")
                                            {
                                                log.LogWrite("Connect:" + prt);

                                                await Task.Delay(500);
                                                prt = queue.Dequeue();
                                            }
                                            log.LogWrite("Connect:" + prt);

                                            response.code = "1";
                                            isvpn_connected = true;

                                        }
                                        else
                                        {

                                            logger.LogInformation("VPN client is not initialized!");
                                            log.LogWrite("VPN client is not initialized!");
                                            response.code = "0";
                                        }
                                        
                                       


                                        


                                    }
                                    catch (Exception ee)
                                    {
                                        logger.LogInformation("Error: {Error}", ee.ToString());
                                        log.LogWrite("Error: {Error}" + ee.ToString());

                                    }
                                    break;

                                case "vpn_disconnect":

                                    try
                                    {


                                        logger.LogInformation("Disconnecting VPN...");
                                        log.LogWrite("Disconnecting VPN...");

                                        CmdProc("/cmd:VpnClientDisconnect");

                                        isvpn_connected = false;
                                        logger.LogInformation("VPN disconnected!");
                                        log.LogWrite("VPN disconnected!");

                                        response.code = "1";

                                    }
                                    catch (Exception ee)
                                    {
                                        logger.LogInformation("Error: {Error}", ee.ToString());
                                        log.LogWrite("Error: {Error}"+ ee.ToString());

                                    }
                                    break;

                                case "status":

                                    try
                                    {
                                        bool stat = SoftEtherVPNLib.IsVpnConnected(API_DOMAIN);
                                        response.code = "1";
                                        response.data = stat;

                                        logger.LogInformation("VPN status: {Value}.", stat);
                                        log.LogWrite("VPN status: {Value}" + stat);

                                    }
                                    catch (Exception ee)
                                    {
                                        logger.LogInformation("Error: {Error}",ee.ToString());
                                        log.LogWrite("Error: {Error}" + ee.ToString());

                                    }
                                    break;
                                default:
                                    logger.LogInformation("Command not recognized!");
                                    log.LogWrite("Command not recognized!");
                                    break;
                            }
                            byte[]? sentBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(response, new JsonSerializerOptions { IncludeFields = true }));

                            pipe.Write(sentBytes, 0, sentBytes.Length);


                        }
                        catch (Exception ee)
                        {
                            log.LogWrite("Error: " + ee.ToString());
                        }
#pragma warning disable CA1416
                        if (stoppingToken.IsCancellationRequested && IsShutdownInProgress())
                        {
                            logger.LogCritical("Shutdown");
                            log.LogWrite("Shutdown");
                        }
#pragma warning restore CA1416
                    }
                    log.LogWrite("Client disconnected from pipe.");

                    logger.LogInformation("Client disconnected from pipe.");

                }

            }

        }

        static byte[] ReadMessage(
    PipeStream pipe)
        {
            byte[] buf = new byte[64000]; // 64k bytes buffer for one message
            using (MemoryStream ms = new MemoryStream())
            {
                do
                {
                    int c = pipe.Read(buf, 0, buf.Length);
                    ms.Write(buf, 0, c);
                } while (!pipe.IsMessageComplete);
                return ms.ToArray();
            }
        }


        class Response
        {
            public string code;
            public string err;

            public object data;
        }
    }
}
