/*
 * Runs the service's main loop. It starts the native engine through InitOVSCore, sends command 9,
 * waits up to 15 seconds for a reply with code 12, and then serves a message-mode named pipe until
 * the service stops. Engine replies are read from queue, both by the startup wait and by the pipe
 * handlers after each CmdProc call. Each pipe connection carries one JSON request and gets at most
 * one reply: cmd 0 polls queued status, cmd 50 and 53 check for and start an update, and every
 * other command goes to CmdProc, with its replies joined by "||". The connectivity monitor sets
 * internet_lost, which the poll reads, and stopping or a fatal error sends command 38 and tears
 * the engine down.
 */
using NetworkMonitor;
using Newtonsoft.Json;
using System;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;

namespace App.WindowsService;

public sealed partial class WindowsBackgroundService : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    { 
        // Seconds allowed for replies. The startup wait counts this in milliseconds: 15 * 1000 =
        // 15000, in 50 ms steps. The command wait counts it in 50 ms ticks: 50 * 15 = 750 ticks,
        // which is 37.5 s.
        int Command_complete_resp_timeout = 15;
        // Captured by the StatusChanged handler, which writes it, and read by the cmd 0 poll,
        // which reports code 5 while it is set and the queue is empty.
        bool internet_lost = false;
        logger.LogInformation("WelveTra Service Start");
        // A Windows service does not run in its executable's folder by default, so this makes
        // relative paths used afterwards resolve against that folder.
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        Directory.CreateDirectory(logFilePath);
        log = new IxsaTor.LogWriter(logFilePath);
        log.LogWrite("WelveTra Service Started");
        NetworkMonitor.InternetConnectivityMonitor monitor = new();
        try
        {
            // Registered before the engine starts. A loss of connectivity calls StopOpenVPN at
            // once, and the flag lets later polls report the loss to the client.
            monitor.StatusChanged += (sender, e) =>
            {
                log.LogWrite("Internet connectivity changed");
                if (e.HasInternet)
                {
                    log.LogWrite("Internet available");
                    internet_lost = false;
                }
                else
                {
                    log.LogWrite("Internet unavailable");
                    internet_lost = true;
                    StopOpenVPN();
                }
            };
            callback = CallbackHandler; // to prevent garbage collection
            InitOVSCore(callback);
            logger.LogInformation("InitOVSCore complete");
            log.LogWrite($"WelveTra Service init command sent");
            Thread.Sleep(1000);
            // Command 9 carries the API domain and csid, and its completion is taken to be a
            // queued reply whose code is 12.
            CmdProc(@"{""cmd"": 9, ""data"": {""api_domain"": ""api.service.example"", ""csid"": ""YOUR_CSID""}}");
            log.LogWrite("Waiting for response code == 12");
            string init_resp = "";
            int loop_count = 0;
            // loop_count grows only while the queue is empty. Entries that are not the awaited
            // reply are dequeued and dropped without using up the 15 s budget, and unparseable
            // ones are skipped the same way.
            while (!stoppingToken.IsCancellationRequested && loop_count < Command_complete_resp_timeout * 1000)
            {
                if (queue.Count == 0)
                {
                    await Task.Delay(50, stoppingToken);
                    loop_count += 50;
                    continue;
                }
                string log_msg = queue.Dequeue();
                dynamic config;
                try
                {
                    config = JsonConvert.DeserializeObject(log_msg);
                }
                catch
                {
                    continue;
                }
                if (config.code == 12)
                {
                    init_resp = log_msg;
                    break;

                }

            }
            // If no code 12 reply arrives within the budget, or stopping was requested, the logged
            // response is an error object with err -1, and startup goes on either way.
            if (string.IsNullOrEmpty(init_resp))
                init_resp = "{\"cmd\":0,\"err\":-1}";
            log.LogWrite($"Init command Response: {init_resp}");
            // Raise initial status once the engine is up, so that it is stopped if there is no
            // internet at start.
            monitor.RaiseCurrentStatus();

            // Set by the outer catch when an error message contains "broken", so that the outer
            // loop runs another pass with a fresh pipe setup.
            bool Extend_CmdProcess = false;
            // Declared outside the outer loop so that an update URL found by cmd 50 still holds
            // for cmd 53 after a pipe restart. It stays empty until a check finds a newer version.
            string LastUpdateUrl = string.Empty;
            while (true)
            {
                try
                {
                    // The access rules are built once per outer pass and applied to every pipe
                    // instance created below.
                    var pipeSecurity = new PipeSecurity();
                    var everyoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null); // "Everyone"
                    var systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null); // SYSTEM

                    pipeSecurity.AddAccessRule(new PipeAccessRule(
                        everyoneSid,
                        PipeAccessRights.ReadWrite,
                        AccessControlType.Allow));

                    pipeSecurity.AddAccessRule(new PipeAccessRule(
                        systemSid,
                        PipeAccessRights.FullControl,
                        AccessControlType.Allow));
                    // Each pass serves one client connection: wait, read one message, reply, then
                    // dispose the pipe instance and create a new one.
                    while (!stoppingToken.IsCancellationRequested)
                    {
                        try
                        {
                            using (var pipeServer = NamedPipeServerStreamAcl.Create("dpvpnpipe",
                                PipeDirection.InOut,
                                NamedPipeServerStream.MaxAllowedServerInstances,
                                PipeTransmissionMode.Message,
                                PipeOptions.Asynchronous,
                                0, 0,
                                pipeSecurity))
                            {
                                // Cancellation throws OperationCanceledException, which is caught
                                // below, after which the while condition ends serving and the
                                // teardown runs.
                                await pipeServer.WaitForConnectionAsync(stoppingToken);
                                byte[] buffer = ReadMessage(pipeServer);
                                string message = Encoding.UTF8.GetString(buffer);
                                // The request is decoded as UTF-8 and parsed by Json.NET. Text
                                // that is not JSON raises JsonException, caught below, so the
                                // client gets no reply.
                                dynamic? message_config = JsonConvert.DeserializeObject(message);
                                // cmd 0 is a status poll answered straight from queue without
                                // calling CmdProc. The default reply is code 0. A code 7 entry at
                                // the head is dequeued and returned once, while a code 5 entry is
                                // returned but left queued, so every later poll sees it again. Any
                                // other head entry gives the default.
                                if (message_config != null && message_config["cmd"] == 0)
                                {
                                    string result = "{\"code\": 0,\"data\":0,\"err\":0}";
                                    if (queue.Count > 0)
                                    {
                                        if (queue.TryPeek(out string? prev_item))
                                        {
                                            dynamic? prev_item_config = JsonConvert.DeserializeObject(prev_item);
                                            if (prev_item_config["code"] == 7)
                                                result = queue.Dequeue();
                                            else if (prev_item_config["code"] == 5)
                                                result = prev_item;

                                        }
                                    }
                                    else if (internet_lost)
                                    {
                                        // Only reached with an empty queue: lost connectivity is
                                        // reported as a code 5 reply.
                                        result = "{\"code\": 5,\"data\":0,\"err\":0}";
                                    }
                                    byte[] result_buf = Encoding.UTF8.GetBytes(result);
                                    pipeServer.Write(result_buf, 0, result_buf.Length);
                                    pipeServer.Flush();
                                    // continue leaves the using block, so the pipe is disposed and
                                    // the next connection is awaited without the 1 s delay further
                                    // down.
                                    continue;
                                }
                                log.LogWrite($"Message received from client: {message}");



                                // The request's command number sets these flags, and the reply
                                // loop tests them in a fixed order, so the first matching rule
                                // decides whether to stop or keep waiting.
                                bool login_cmd = false;
                                bool addserver_cmd = false;
                                bool addserver_cmd_ex = false;
                                bool serverlist_cmd = false;
                                bool server_info_cmd = false;
                                bool disconnect_cmd = false;
                                bool get_servers_cmd = false;
                                bool switch_server_cmd = false;
                                bool logout_cmd = false;
                                bool vpn_type_cmd = false;
                                if (message_config != null && message_config["cmd"] == 1)
                                {
                                    login_cmd = true;
                                }
                                else if (message_config != null && message_config["cmd"] == 3)
                                {
                                    // cmd 3 waits past code 3 replies and stops at code 4, 6 or 5.
                                    // A code 7 reply does not stop it, because disconnect_cmd
                                    // stays false, and any other code is collected while the wait
                                    // goes on.
                                    addserver_cmd = true;
                                    addserver_cmd_ex = true;
                                    serverlist_cmd = true;
                                    server_info_cmd = true;
                                }
                                else if (message_config != null && message_config["cmd"] == 4)
                                {
                                    // cmd 4 stops at a code 7 or code 5 reply and keeps collecting
                                    // anything else.
                                    serverlist_cmd = true;
                                    disconnect_cmd = true;
                                }
                                else if (message_config != null && message_config["cmd"] == 24)
                                {
                                    get_servers_cmd = true;
                                }
                                else if (message_config != null && message_config["cmd"] == 38)
                                {
                                    logout_cmd = true;
                                }
                                else if (message_config != null && message_config["cmd"] == 51)
                                {
                                    vpn_type_cmd = true;
                                }
                                else if (message_config != null && message_config["cmd"] == 41)
                                {
                                    // cmd 41 keeps collecting until a code 43 reply, because
                                    // switch_server_cmd keeps the final rule from stopping it.
                                    switch_server_cmd = true;
                                }
                                else if (message_config != null && message_config["cmd"] == 50)
                                {
                                    // cmd 50 answers itself without CmdProc. It replies cmd 51
                                    // with the offered version when that is newer than this
                                    // assembly's version, otherwise cmd 52 with a reason. Any
                                    // exception from the download or the parse also gives 52.
                                    log.LogWrite("processing update check command");
                                    string update_msg = string.Empty;
                                    int update_cmd = 0;
                                    try
                                    {
                                        using var httpClient = new HttpClient();
                                        // A new HttpClient reads ConfigUrl for each check, and the
                                        // result is parsed with System.Text.Json into RootConfig
                                        // rather than with Json.NET.
                                        string json = await httpClient.GetStringAsync(ConfigUrl);
                                        log.LogWrite($"update json: {json}");
                                        var root = System.Text.Json.JsonSerializer.Deserialize<RootConfig>(json);
                                        string? currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString();
                                        if (root == null || root.AppUpdate?.Version == null)
                                        {
                                            update_msg = "Invalid update config";
                                            update_cmd = 52;
                                        }
                                        else if (IsNewVersionGreater(currentVersion, root.AppUpdate.Version))
                                        {
                                            log.LogWrite($"New version available: {root.AppUpdate.Version}");
                                            update_msg = root.AppUpdate.Version;
                                            update_cmd = 51;
                                            // Kept for cmd 53. A later check that finds no newer
                                            // version leaves the earlier URL in place.
                                            LastUpdateUrl = root.AppUpdate.UpdateUrl;
                                        }
                                        else
                                        {
                                            log.LogWrite("No new version available");
                                            update_msg = "No update";
                                            update_cmd = 52;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        log.LogWrite($"Error checking update: {ex.Message}");
                                        update_msg = "Error";
                                        update_cmd = 52;
                                    }
                                    string reply = $"{{\"cmd\": {update_cmd}, \"msg\": \"{update_msg}\"}}";
                                    byte[] reply_buf = Encoding.UTF8.GetBytes(reply);
                                    pipeServer.Write(reply_buf, 0, reply_buf.Length);
                                    pipeServer.Flush();
                                    // Like the poll reply, this one skips the 1 s delay.
                                    continue;
                                }
                                else if (message_config != null && message_config["cmd"] == 53)
                                {
                                    // cmd 53 applies an update only if an earlier cmd 50 in this
                                    // run of ExecuteAsync stored a URL.
                                    log.LogWrite("GUI confirmed update (cmd 53)");
                                    if (string.IsNullOrEmpty(LastUpdateUrl))
                                    {
                                        log.LogWrite("No update URL stored — cannot apply update.");
                                        string fail = $"{{\"cmd\": 52,\"msg\": \"No update URL\"}}";
                                        byte[] fail_buf = Encoding.UTF8.GetBytes(fail);
                                        pipeServer.Write(fail_buf, 0, fail_buf.Length);
                                        pipeServer.Flush();
                                        continue;
                                    }
                                    // The download runs on the thread pool and is not awaited, and
                                    // no reply is written before this pipe instance is disposed.
                                    _ = Task.Run(() => DownloadAndRunUpdate(LastUpdateUrl));
                                    continue;
                                }
                                // Every other command goes to the engine, and its replies are then
                                // read from queue.
                                CmdProc(message);
                                logger.LogInformation("Waiting for command processing");
                                string data = "";
                                // timed_out is never cleared, so this loop ends only through
                                // break, either on timeout or when a reply matches the command's
                                // stop rule.
                                bool timed_out = true;
                                int sent_time = 0;
                                // counter is not reset per reply, so the 750 ticks of 50 ms cover
                                // all replies of one command together. sent_time counts the
                                // replies read, starting at 1.
                                int counter = 0;
                                while (timed_out)
                                {
                                    sent_time++;
                                    while (queue.Count == 0 && counter < 50 * Command_complete_resp_timeout)
                                    {
                                        await Task.Delay(TimeSpan.FromMilliseconds(50), stoppingToken);
                                        counter += 1;
                                    }
                                    // On timeout the reply becomes the err -1 object, which
                                    // replaces any replies gathered so far.
                                    if (queue.Count == 0)
                                    {
                                        data = "{\"cmd\": 0,\"err\":-1}";
                                        break;
                                    }

                                    string cmdProcResult = queue.Dequeue();
                                    dynamic cmd_config = JsonConvert.DeserializeObject(cmdProcResult);
                                    logger.LogInformation(cmdProcResult);
                                    // Server list replies with code 24 are logged without their
                                    // contents.
                                    if (cmd_config["code"] == 24)
                                        log.LogWrite("Command result:Received server list");
                                    else
                                        log.LogWrite($"Command result:{cmdProcResult}");
                                    if (cmd_config != null)
                                    {
                                        // Replies are joined with "||": after replies A and B,
                                        // data is "A||B".
                                        if (sent_time == 1)
                                            data = cmdProcResult;
                                        else
                                            data = data + "||" + cmdProcResult;
                                        // A login collects every reply until one with code 1 and
                                        // stops there.
                                        if (login_cmd && cmd_config["code"] == 1)
                                            break;
                                        if (login_cmd && cmd_config["code"] != 1)
                                            continue;
                                        if (addserver_cmd && cmd_config["code"] == 3)
                                            continue;
                                        if (addserver_cmd_ex && cmd_config["code"] == 4)
                                        {
                                            if (switch_server_cmd)
                                                continue;
                                            break;
                                        }
                                        if (server_info_cmd && cmd_config["code"] == 6)
                                        {
                                            if (sent_time == 1)
                                                data = cmdProcResult;
                                            else
                                                data = data + "||" + cmdProcResult;
                                            break;
                                        }
                                        if (disconnect_cmd && cmd_config["code"] == 7)
                                        {
                                            if (!addserver_cmd_ex)
                                                break;
                                            continue;
                                        }
                                        if (serverlist_cmd && cmd_config["code"] == 5)
                                            break;
                                        // cmd 24 ignores the code. It stops at a reply with err 2
                                        // and null data, or err 0 with data, and collects anything
                                        // else.
                                        if (get_servers_cmd)
                                        {
                                            if ((cmd_config["err"] == 2 && cmd_config["data"] == null) || (cmd_config["err"] == 0 && cmd_config["data"] != null))
                                                break;
                                            continue;
                                        }
                                        if (vpn_type_cmd && cmd_config["code"] == 46)
                                            break;
                                        if (switch_server_cmd && cmd_config["code"] == 43)
                                            break;
                                        if (logout_cmd && cmd_config["code"] == 45)
                                            break;
                                        // A command that waits for none of the list, disconnect or
                                        // switch outcomes stops at its first reply not handled
                                        // above, so cmd 38, cmd 51 and unlisted commands end after
                                        // one reply.
                                        if (!(serverlist_cmd | disconnect_cmd | switch_server_cmd))
                                            break;
                                    }

                                }


                                // Whatever is still queued after the wait is appended to this
                                // reply and removed, so status entries a later cmd 0 poll would
                                // have returned go to this client instead.
                                while (queue.Count > 0)
                                {

                                    string item_data = queue.Dequeue();

                                    logger.LogInformation(item_data);
                                    if (data != "")
                                    {
                                        data = data + "||" + item_data;
                                    }
                                    else
                                        data = item_data;

                                }

                                byte[] data_buf = Encoding.UTF8.GetBytes(data);
                                pipeServer.Write(data_buf, 0, data_buf.Length);
                                pipeServer.Flush();
                            }
                            // Pause after each command reply before a new pipe instance is
                            // created.
                            await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
                        }
                        catch (OperationCanceledException)
                        {

                        }
                        catch (JsonException ex)
                        {
                            // A message that is not JSON is dropped, and the service goes on.
                            log.LogWrite($"Error:{ex.Message}");
                        }
                    }
                    // Reached when stopping is requested. Command 38 goes to the engine and is
                    // given 2 s, FinalizeOVSCore then gets 2 s, and DeleteVPNConnection runs last.
                    log.LogWrite("TelteRia VPN Service shutdown");
                    CmdProc(@"{""cmd"":38}");
                    Thread.Sleep(2000);


                    FinalizeOVSCore();
                    Thread.Sleep(2000);


                    DeleteVPNConnection();

                    // A stop ends here, and the host ends the process with a success code.
                    return;
                }
                catch (TaskCanceledException)
                {
                    // Same teardown as a normal stop, but afterwards the process exits with code 1
                    // instead of returning.
                    log.LogWrite("TelteRia VPN Service shutdown");
                    CmdProc(@"{""cmd"":38}");
                    Thread.Sleep(2000);


                    FinalizeOVSCore();
                    Thread.Sleep(2000);


                    DeleteVPNConnection();

                    // Environment.Exit ends the process from inside this catch, so the finally
                    // that disposes the monitor does not run on this path.
                    Environment.Exit(1);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // An error whose message contains "broken" restarts the pipe loop with new
                    // access rules. Any other error tears the engine down and exits with code 1.
                    log.LogWrite($"Error:{ex.Message}");
                    if (ex.Message.Contains("broken"))
                    {
                        log.LogWrite($"Continue the service");
                        Extend_CmdProcess = true;
                    }
                    else
                    {
                        log.LogWrite("TelteRia VPN Service shutdown");
                        CmdProc(@"{""cmd"":38}");
                        Thread.Sleep(2000);

                        FinalizeOVSCore();
                        Thread.Sleep(2000);


                        DeleteVPNConnection();

                        Environment.Exit(1);
                    }
                }
                // Only the "broken" case loops again, and the flag is cleared so that the next
                // error is judged afresh.
                if (!Extend_CmdProcess)
                    break;
                Extend_CmdProcess = false;
            }
        }
        finally
        {
            // Runs when the method returns or throws a non-caught exception. The Environment.Exit
            // paths end the process before reaching it.
            monitor.Dispose();
        }

    }
}
