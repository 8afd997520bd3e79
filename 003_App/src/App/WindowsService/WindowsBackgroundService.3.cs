using System;
using System.ComponentModel.Design;
using System.Diagnostics.Eventing.Reader;
using System.IO.Pipes;
using System.Linq.Expressions;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading.Channels;
using Microsoft.Win32;
using NetworkMonitor;
using static System.Formats.Asn1.AsnWriter;
using static System.Runtime.CompilerServices.RuntimeHelpers;

namespace App.WindowsService;

public sealed partial class WindowsBackgroundService : BackgroundService
{
    private static string Epfilename = "TelteRiaRegnStatus.txt";
    private static string subVerifyFile = "subINFO.txt";
    public static NamedPipeClientStream? pipeClient = null;
    public static NamedPipeClientStream? pipeClientShutdown = null;
    public static NamedPipeServerStream? pipeServerShutdown = null;
    public static NamedPipeServerStream? pipeServer = null;
    public static String ExePath = "C:\\Program Files\\TelteRia\\VPN";
    public static IxsaTorWorker? worker = null;

    public string subVerifyFileFullPath = "";

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool Callback([MarshalAs(UnmanagedType.LPStr)] string Mesg);

    private delegate void CallbackAction(string value);

    /// <summary>
    /// Overriding StartAsync without calling the base means the host never calls ExecuteAsync
    /// through it; returning a completed task lets the host finish starting at once.
    /// </summary>
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only logs; it does not cancel or await the work started in ExecuteAsync, so stopping relies
    /// on the token passed to RunTasks.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {

        LogWrite("stopping telteriaSVC OnStop ");
        LogWrite("completed telteriaSVC OnStop ");

    }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        LogWrite("starting telteriaSVC ExecuteAsync");
        Window? win = new Window();

        //write out the version for verification
        LogUpdateWrite("Version: " + win.GetType().Assembly.GetName().Version);
        // Wait blocks this thread until RunTasks ends, so ExecuteAsync returns only after
        // stoppingToken is honoured or the tasks finish.
        win.RunTasks(stoppingToken).Wait();

    }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint GetCurrentPackageFullName(ref Int32 packageFullNameLength, System.Text.StringBuilder packageFullName);
}
