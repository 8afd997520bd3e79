/*
 * Makes the application single-instance through a named auto-reset event. A later launch writes 0
 * into a shared file, signals the event and shuts down. The first launch keeps a background thread
 * that restores the main window on each signal. It then moves the current directory to the
 * executable's folder, adds a notification-area icon, and creates the main window, showing it
 * unless started with --from-startup.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Microsoft.Win32;

namespace WelveTra
{
    public partial class App : System.Windows.Application
    {
        private static Mutex? _mutex = null;
        private const string unique = "WelveTra";

        public bool opened = false;

        private static EventWaitHandle? s_event;

        private System.Windows.SplashScreen? _splash;


        public delegate uint DEVICE_NOTIFY_CALLBACK_ROUTINE
        (
            IntPtr Context,
            uint Type,
            IntPtr Setting
        );

        public struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
        {
            public DEVICE_NOTIFY_CALLBACK_ROUTINE Callback;
            public IntPtr Context;
        }

        public const int PBT_APMQUERYSUSPEND = 0;
        public const int PBT_APMQUERYSTANDBY = 1;
        public const int PBT_APMQUERYSUSPENDFAILED = 2;
        public const int PBT_APMQUERYSTANDBYFAILED = 3;
        public const int PBT_APMSUSPEND = 4;
        public const int PBT_APMSTANDBY = 5;
        public const int PBT_APMRESUMECRITICAL = 6;
        public const int PBT_APMRESUMESUSPEND = 7;
        public const int PBT_APMRESUMESTANDBY = 8;
        public const int PBTF_APMRESUMEFROMFAILURE = 0x00000001;
        public const int PBT_APMBATTERYLOW = 9;
        public const int PBT_APMPOWERSTATUSCHANGE = 10;
        public const int PBT_APMOEMEVENT = 11;
        public const int PBT_APMRESUMEAUTOMATIC = 18;
        public const int PBT_POWERSETTINGCHANGE = 0x8013;

        /// <summary>
        /// Set to true once by SystemEvents_PowerModeChanged; nothing in this class sets them back
        /// to false.
        /// </summary>
        public static bool AppResumed = false;
        public static bool AppSuspended = false;
        public const int DEVICE_NOTIFY_CALLBACK = 2;

    

        [System.Runtime.InteropServices.DllImport("Powrprof.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern uint PowerRegisterSuspendResumeNotification(uint Flags, IntPtr Recipient, out IntPtr RegistrationHandle);

        private string FILESHARE = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "WelveTra-Sharedata.bin");


        protected override async void OnStartup(System.Windows.StartupEventArgs e)
        {
        

            // createdNew is false when another process in the session already holds an event with
            // this name, meaning an instance is already running.
            s_event = new EventWaitHandle(false, EventResetMode.AutoReset,
                                          name: "WelveTra#startup", out bool createdNew);

            if (!createdNew)
            {
                // Shutdown follows the signal, so this launch ends before any window or tray icon
                // exists.
                WriteBin(FILESHARE, 0);
            

                s_event.Set();
                System.Windows.Application.Current.Shutdown();
            
                return;
            }

          

            // Background waiter: each Set on the auto-reset event releases one WaitOne, and
            // IsBackground lets the process exit without stopping this loop.
            new Thread(() =>
            {
                while (s_event.WaitOne())
                {
            
                    Current.Dispatcher.Invoke(
                        new Action(() =>
                        {
               
                            // MainWindow is assigned when the first window is constructed, so a
                            // signal before that is dropped; after it, a window kept hidden at
                            // startup is shown too.
                            if (Current.MainWindow != null)
                            {
                                s_event.Reset();
                                Current.MainWindow.Show();
                                Current.MainWindow.WindowState = WindowState.Normal;
                                Current.MainWindow.Activate();
                             
                            }

                        }));
                }
            })
            {
                IsBackground = true
            }.Start();

            // base.OnStartup raises Startup handlers before the working directory changes below;
            // DiskHelper builds its Data folder from the current directory, so code after this
            // point relies on that change.
            base.OnStartup(e);

            // Set the current directory to the application's directory
            System.IO.Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            notifyTrayIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = GetIconFromImageSource(new Uri("pack://application:,,,/welvetra.ico")),
                Visible = true,
                Text = "TelteRia VPN",
                Tag = "TelteRia VPN"
            };


            var main = new MainWindow();
            Current.Dispatcher.Invoke(() =>
            {
                // With --from-startup, compared case-insensitively, the window is created but
                // stays hidden until a later launch signals the event.
                if (!System.Environment.GetCommandLineArgs().Any(a => a.Equals("--from-startup", StringComparison.OrdinalIgnoreCase)))
                {
                    main.Show();
                    main.WindowState = WindowState.Normal;
                    main.Activate();
                }
            });
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
        }

        private System.Drawing.Icon? GetIconFromImageSource(Uri uri)
        {
            using var stream = GetResourceStream(uri)?.Stream;
            return stream != null ? new System.Drawing.Icon(stream) : null;
        }

        public static NotifyIcon notifyTrayIcon;

        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Suspend && !AppSuspended)
            {
                AppSuspended = true;
            }
            else if (e.Mode == PowerModes.Resume && !AppResumed)
            {
                AppResumed = true;
            }
        }

        #region Methods

        /// <summary>
        /// FileMode.Create truncates or creates the file, leaving exactly four bytes: value as a
        /// little-endian Int32, e.g. 0 becomes 00 00 00 00.
        /// </summary>
        private void WriteBin(string Filename, int value)
        {
            using (FileStream stream = new FileStream(Filename, FileMode.Create))
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    writer.Write(value);
                }
            }
        }

        /// <summary>
        /// Reads the first four bytes as an Int32; throws if the file is missing or holds fewer
        /// than four bytes.
        /// </summary>
        private void ReadBin(string Filename, out int value)
        {
            using (FileStream stream = new FileStream(Filename, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    value = reader.ReadInt32();
                }
            }
        }

        #endregion
    }
}
