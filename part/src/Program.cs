/*
 * Installs or removes a Windows service by running sc.exe and polling the service through
 * ServiceController, and returns a numeric status as the process exit code. Main reads a mode, a
 * service name and an optional executable path, then hands off to Install or Uninstall. Install
 * creates the service if it is absent, starts it unless it is already running or starting, then
 * waits for Running. Uninstall stops the service, waits for Stopped and deletes it. It then waits
 * for the executable's process to exit and for the files in its folder to become openable. Every
 * wait polls every 250 ms against Environment.TickCount.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

internal static class Program
{
    /// <summary>
    /// These are Win32 error codes that sc.exe returns as its exit code, and they are accepted
    /// where the wanted outcome already holds.
    /// </summary>
    private const int ERROR_SERVICE_ALREADY_RUNNING = 1056;
    private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
    private const int ERROR_SERVICE_NOT_ACTIVE = 1062;
    private const int ERROR_SERVICE_EXISTS = 1073;

    private const int INSTALLSVC_OK = 0;
    private const int INSTALLSVC_CREATE_FAILED = 1;
    private const int INSTALLSVC_START_FAILED = 2;
    private const int INSTALLSVC_START_TIMEOUT = 3;
    private const int INSTALLSVC_QUERY_FAILED = 4;
    /// <summary>
    /// The install and uninstall sets share 9998, so Main returns the install constant for bad
    /// arguments or exceptions in either mode.
    /// </summary>
    private const int INSTALLSVC_FILE_NOT_FOUND = 9997;
    private const int INSTALLSVC_EXEC_FAILED = 9998;

    private const int UNINSTALLSVC_OK = 0;
    private const int UNINSTALLSVC_STOP_FAILED = 1;
    private const int UNINSTALLSVC_STOP_TIMEOUT = 2;
    private const int UNINSTALLSVC_DELETE_FAILED = 3;
    private const int UNINSTALLSVC_EXEC_FAILED = 9998;

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            if (args.Length < 2)
                return INSTALLSVC_EXEC_FAILED;

            var mode = args[0].Trim().ToLowerInvariant();
            var serviceName = args[1];
            // The path may be omitted: Install then returns FILE_NOT_FOUND, and Uninstall skips
            // its process and folder waits.
            var serviceExe = args.Length >= 3 ? args[2] : "";

            // The name is wrapped in double quotes in every sc.exe argument string, so a quote
            // inside it would break that quoting.
            if (serviceName.IndexOf('"') >= 0)
                return INSTALLSVC_EXEC_FAILED;

            return mode switch
            {
                "install" => Install(serviceName, serviceExe),
                "uninstall" => Uninstall(serviceName, serviceExe),
                _ => INSTALLSVC_EXEC_FAILED
            };
        }
        catch
        {
            return INSTALLSVC_EXEC_FAILED;
        }
    }

    // =========================
    // INSTALL
    // =========================
    private static int Install(string serviceName, string serviceExe)
    {
        if (string.IsNullOrWhiteSpace(serviceExe) || !File.Exists(serviceExe))
            return INSTALLSVC_FILE_NOT_FOUND;

        if (!ServiceExists(serviceName))
        {
            // Outer quotes group the binPath value for sc.exe, and the escaped inner quotes stay
            // in the stored path. For example, C:\My App\svc.exe becomes binPath= "\"C:\My
            // App\svc.exe\"", so the space does not split the executable path.
            // ERROR_SERVICE_EXISTS counts as success.
            int createCode = RunSc($"create \"{serviceName}\" binPath= \"\\\"{serviceExe}\\\"\" start= auto");
            if (createCode != 0 && createCode != ERROR_SERVICE_EXISTS)
                return INSTALLSVC_CREATE_FAILED;
        }

        // Null here means the service could not be opened or queried after the create step.
        var state = GetState(serviceName);
        if (state == null)
            return INSTALLSVC_QUERY_FAILED;

        if (state != ServiceControllerStatus.Running &&
            state != ServiceControllerStatus.StartPending)
        {
            int startCode = RunSc($"start \"{serviceName}\"");
            if (startCode != 0 && startCode != ERROR_SERVICE_ALREADY_RUNNING)
                return INSTALLSVC_START_FAILED;
        }

        // If the service is already Running, the first poll succeeds at once.
        if (!WaitForState(serviceName, ServiceControllerStatus.Running, 60000))
            return INSTALLSVC_START_TIMEOUT;

        return INSTALLSVC_OK;
    }

    // =========================
    // UNINSTALL
    // =========================
    private static int Uninstall(string serviceName, string serviceExe)
    {
        // A missing service already counts as uninstalled.
        if (!ServiceExists(serviceName))
            return UNINSTALLSVC_OK;

        var state = GetState(serviceName);
        if (state == null)
            return UNINSTALLSVC_EXEC_FAILED;

        // StopPending sends no stop command and only waits below.
        if (state != ServiceControllerStatus.Stopped &&
            state != ServiceControllerStatus.StopPending)
        {
            int stopCode = RunSc($"stop \"{serviceName}\"");
            if (stopCode != 0 &&
                stopCode != ERROR_SERVICE_NOT_ACTIVE)
            {
                return UNINSTALLSVC_STOP_FAILED;
            }
        }

        if (!WaitForState(serviceName, ServiceControllerStatus.Stopped, 60000))
            return UNINSTALLSVC_STOP_TIMEOUT;

        int deleteCode = RunSc($"delete \"{serviceName}\"");

        switch (deleteCode)
        {
            case 0:
            // The service is gone either way, so both codes lead to cleanup.
            case ERROR_SERVICE_DOES_NOT_EXIST:
                if (!string.IsNullOrWhiteSpace(serviceExe))
                {
                    var directory = Path.GetDirectoryName(serviceExe);

                    // The process name is the file name without its extension, so
                    // C:\svc\worker.exe gives "worker". Both waits ignore timeouts, and OK is
                    // returned regardless.
                    WaitForProcessGone(
                        Path.GetFileNameWithoutExtension(serviceExe),
                        timeoutMs: 15000);

                    if (!string.IsNullOrWhiteSpace(directory))
                    {
                        WaitForDirectoryUnlocked(directory, timeoutMs: 15000);
                    }
                }
                return UNINSTALLSVC_OK;

            default:
                return UNINSTALLSVC_DELETE_FAILED;
        }
    }

    // =========================
    // Cleanup helpers
    // =========================
    private static void WaitForProcessGone(string processName, int timeoutMs)
    {
        // Elapsed time comes from int subtraction, which wraps unchecked, so it stays correct
        // across a TickCount rollover.
        int start = Environment.TickCount;

        while (Environment.TickCount - start < timeoutMs)
        {
            try
            {
                var items = Process.GetProcessesByName(processName);
                if (items.Length == 0)
                    return;

                foreach (var item in items)
                {
                    // The Process objects are released on every poll, and an error while listing
                    // processes ends the wait early.
                    try { item.Dispose(); } catch { }
                }
            }
            catch
            {
                return;
            }

            Thread.Sleep(250);
        }
    }

    private static void WaitForDirectoryUnlocked(string directory, int timeoutMs)
    {
        int start = Environment.TickCount;

        while (Environment.TickCount - start < timeoutMs)
        {
            if (AreDirectoryFilesUnlocked(directory))
                return;

            Thread.Sleep(250);
        }
    }

    /// <summary>
    /// A missing directory counts as unlocked. Any enumeration error returns false, so the caller
    /// keeps polling until its timeout.
    /// </summary>
    private static bool AreDirectoryFilesUnlocked(string directory)
    {
        try
        {
            if (!Directory.Exists(directory))
                return true;

            var files = Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories);

            foreach (var file in files)
            {
                if (!IsFileUnlocked(file))
                    return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsFileUnlocked(string file)
    {
        try
        {
            // Opening with FileShare.None fails while any other handle is open on the file, and
            // that failure is the lock test.
            using (new FileStream(
                file,
                FileMode.Open,
                FileAccess.Read,
                FileShare.None))
            {
                return true;
            }
        }
        catch
        {
            return false;
        }
    }

    // =========================
    // Service helpers
    // =========================
    private static bool ServiceExists(string serviceName)
    {
        try
        {
            using (var sc = new ServiceController(serviceName))
            {
                // Reading Status forces a query, which throws if the service cannot be opened;
                // that throw is what marks it absent.
                var _ = sc.Status;
                return true;
            }
        }
        catch
        {
            return false;
        }
    }

    private static ServiceControllerStatus? GetState(string serviceName)
    {
        try
        {
            using (var sc = new ServiceController(serviceName))
            {
                sc.Refresh();
                return sc.Status;
            }
        }
        catch
        {
            return null;
        }
    }

    private static bool WaitForState(
        string serviceName,
        ServiceControllerStatus desired,
        int timeoutMs)
    {
        int start = Environment.TickCount;

        while (Environment.TickCount - start < timeoutMs)
        {
            var state = GetState(serviceName);
            // A failed query keeps polling instead of ending the wait.
            if (state != null && state == desired)
                return true;

            Thread.Sleep(250);
        }

        return false;
    }

    private static int RunSc(string arguments)
    {
        using (var process = new Process())
        {
            process.StartInfo.FileName = Path.Combine(
                Environment.SystemDirectory,
                "sc.exe");

            process.StartInfo.Arguments = arguments;
            // UseShellExecute must be false for the output redirection and CreateNoWindow to take
            // effect.
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;

            // A failed launch maps to 9998, the value both code sets use for execution failure.
            if (!process.Start())
                return INSTALLSVC_EXEC_FAILED;

            process.WaitForExit();
            // sc.exe's exit code is the Win32 error code that the callers compare against the
            // constants above.
            return process.ExitCode;
        }
    }
}
