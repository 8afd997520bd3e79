/*
 * Declares the fields, the native callback type and the kernel32 import shared by the service's
 * partial class, along with its stop override. StopAsync wraps the base BackgroundService stop
 * with log lines before and after it.
 */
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

    public string subVerifyFileFullPath = "";

    /// <summary>
    /// Matches a native cdecl function pointer. The message arrives as an ANSI char* (LPStr), and
    /// the bool return is marshaled as a 4-byte Win32 BOOL by default.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool Callback([MarshalAs(UnmanagedType.LPStr)] string Mesg);

    private delegate void CallbackAction(string value);

    /// <summary>
    /// Logs, then cancels the work started in ExecuteAsync and waits for its shutdown path.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {

        log.LogWrite("stopping telteriaSVC OnStop ");
        // The closing line is written once ExecuteAsync has finished, including its 2 s pauses, or
        // when cancellationToken ends the wait first.
        await base.StopAsync(cancellationToken);
        log.LogWrite("completed telteriaSVC OnStop ");

    }
    /// <summary>
    /// Returns a Win32 error code. packageFullNameLength goes in as the buffer size and comes back
    /// as the length needed.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint GetCurrentPackageFullName(ref Int32 packageFullNameLength, System.Text.StringBuilder packageFullName);
}
