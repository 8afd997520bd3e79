/*
 * Turns the application's shared tray icon into the controller for the main window. Minimizing
 * hides the window from the screen and the taskbar, and closing is cancelled so the window is only
 * hidden. A left click, a double click, a balloon click or the Open menu item brings it back.
 * OnAttached wires the window events and then calls InitializeNotifyIcon, which expects
 * App.notifyTrayIcon to exist already and adds its handlers, an Open/Exit context menu and startup
 * balloons. Exit runs a background logout, waits for mainWindow.LogoutSuccess, records the exit in
 * registration data, disposes the icon and shuts down.
 */
using System;
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.ComponentModel;
using System.Windows.Interop;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace WelveTra.Behaviors
{
    public class NotifyTrayIconBehavior : Behavior<MainWindow>
    {
        /// <summary>
        /// Same object as AssociatedObject, assigned in OnAttached; used to read the window's
        /// settings flags and logout state.
        /// </summary>
        public MainWindow mainWindow;
        private bool minimized_popup_shown = false;

        /// <summary>
        /// Index that selects the window style for GetWindowLong and SetWindowLong; the two masks
        /// below are the style bits for the title bar's minimize and maximize buttons.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_MINIMIZEBOX = 0x00020000;
        private const int WS_MAXIMIZEBOX = 0x00010000;


        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Loaded += AssociatedObject_Loaded;
            AssociatedObject.Closing += AssociatedObject_Closing;
            AssociatedObject.StateChanged += AssociatedObject_StateChanged;
            AssociatedObject.SourceInitialized += AssociatedObject_SourceInitialized;
            // mainWindow must be set before InitializeNotifyIcon runs, because that method reads
            // its settings.
            mainWindow = AssociatedObject;
            InitializeNotifyIcon();
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.Loaded -= AssociatedObject_Loaded;
            AssociatedObject.Closing -= AssociatedObject_Closing;
            AssociatedObject.StateChanged -= AssociatedObject_StateChanged;
            AssociatedObject.SourceInitialized -= AssociatedObject_SourceInitialized;

            // Hides and disposes the shared tray icon, then clears App.notifyTrayIcon so that
            // later null checks, such as the one in ExitMenuItem_Click, see it as gone.
            if (App.notifyTrayIcon != null)
            {
                App.notifyTrayIcon.Visible = false;
                App.notifyTrayIcon.Dispose();
                App.notifyTrayIcon = null;
            }

            base.OnDetaching();
        }

        /// <summary>
        /// The HWND only exists from SourceInitialized on, so the style is changed here. The
        /// minimize and maximize bits are ORed in and every other bit is kept; for example, a style
        /// of 0x00C00000 becomes 0x00C30000.
        /// </summary>
        private void AssociatedObject_SourceInitialized(object sender, System.EventArgs e)
        {
            IntPtr hwnd = new WindowInteropHelper(AssociatedObject).Handle;
            int style = GetWindowLong(hwnd, GWL_STYLE);
            SetWindowLong(hwnd, GWL_STYLE, style | WS_MINIMIZEBOX | WS_MAXIMIZEBOX);
        }

        /// <summary>
        /// The window stays hidden and off the taskbar until RestoreFromTray or a state change back
        /// to normal shows it again.
        /// </summary>
        private void HideToTray()
        {
            AssociatedObject.ShowInTaskbar = false;
            AssociatedObject.Hide();
        }

        /// <summary>
        /// Order matters: the window is put on the taskbar and shown first, because ShowWindow and
        /// SetForegroundWindow act on the native window. IsIconic then picks SW_RESTORE for a
        /// minimized window and SW_SHOWNORMAL otherwise.
        /// </summary>
        private void RestoreFromTray()
        {
            IntPtr hwnd = new WindowInteropHelper(AssociatedObject).Handle;
            AssociatedObject.ShowInTaskbar = true;

            // Make sure the window is visible
            if (AssociatedObject.Visibility != Visibility.Visible)
            {
                AssociatedObject.Show();
            }

            // If it is iconic (minimized), restore; otherwise show and ensure not minimized
            if (Native.IsIconic(hwnd))
            {
                Native.ShowWindow(hwnd, Native.SW_RESTORE);
            }
            else
            {
                // Ensure we exit minimized state safely
                Native.ShowWindow(hwnd, Native.SW_SHOWNORMAL);
            }

            // Bring to foreground and activate
            Native.SetForegroundWindow(hwnd);
            AssociatedObject.Activate();
        }

        private void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
        {

        }
        /// <summary>
        /// Because the close is cancelled, the title bar close button never ends the app; the
        /// shutdown path here is ExitMenuItem_Click.
        /// </summary>
        private void AssociatedObject_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            AssociatedObject.Hide();
        }

        /// <summary>
        /// Runs on every state change, including ones set in code. For example, BalloonTipClicked
        /// setting Normal reaches the else branch, which puts the window back on the taskbar.
        /// </summary>
        private void AssociatedObject_StateChanged(object sender, System.EventArgs e)
        {
            // When minimized: hide from taskbar and show tray icon
            if (AssociatedObject.WindowState == WindowState.Minimized)
            {
                HideToTray();
                if (mainWindow.display_desktop_notifications)
                {
                    ShowTrayMinimizedPopup();
                }
            }
            else
            {
                // Ensure taskbar presence after restore
                AssociatedObject.ShowInTaskbar = true;
                if (AssociatedObject.Visibility != Visibility.Visible)
                {
                    AssociatedObject.Show();
                }
            }
        }

        /// <summary>
        /// Requires App.notifyTrayIcon to be non-null when the behavior attaches. At startup, if
        /// auto connect is on and the window is not desktop, the window is hidden right away. If
        /// notifications are on and it is not desktop, a 2-second balloon shows connect_text when
        /// auto connect is on and hostname is set; otherwise the starting message appears only when
        /// mainWindow.minimized is true.
        /// </summary>
        private void InitializeNotifyIcon()
        {
            // subscribe double click + balloon click
            App.notifyTrayIcon.MouseDoubleClick += NotifyTrayIcon_MouseDoubleClick;
            App.notifyTrayIcon.MouseClick += NotifyTrayIcon_MouseClick;
            App.notifyTrayIcon.BalloonTipClicked += NotifyTrayIcon_BalloonTipClicked;

            // Context menu
            ContextMenuStrip contextMenuStrip = new ContextMenuStrip();
            ToolStripMenuItem menuItemExit = new ToolStripMenuItem { Text = "Exit" };
            ToolStripMenuItem menuItemOpen = new ToolStripMenuItem { Text = "Open" };

            mainWindow.ShowInTaskbar = true;

            menuItemOpen.Click += (_, __) =>
            {
                RestoreFromTray();
            };

            menuItemExit.Click += ExitMenuItem_Click;

            contextMenuStrip.Items.Add(menuItemOpen);
            contextMenuStrip.Items.Add(menuItemExit);
            App.notifyTrayIcon.ContextMenuStrip = contextMenuStrip;


            if (mainWindow.auto_connect_on_startup && !mainWindow.desktop)
            {
                AssociatedObject.Hide();
            }

            if (mainWindow.display_desktop_notifications && !mainWindow.desktop)
            {
                if (mainWindow.auto_connect_on_startup && mainWindow.hostname != "")
                {
                    // A balloon tooltip with caption
                    App.notifyTrayIcon.ShowBalloonTip(2000, "TelteRia VPN", mainWindow.connect_text, ToolTipIcon.Info);
                }
                else
                {
                    if (mainWindow.minimized)
                    {
                        App.notifyTrayIcon.ShowBalloonTip(2000, "TelteRia VPN", $"Application is starting", ToolTipIcon.Info);
                    }
                }
            }
        }

        /// <summary>
        /// Only a left single click restores; a right click is left to the context menu.
        /// </summary>
        private void NotifyTrayIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                RestoreFromTray();
            }
        }

        /// <summary>
        /// Setting WindowState to Normal raises StateChanged, which restores taskbar presence;
        /// mainWindow.minimized is cleared to match.
        /// </summary>
        private void NotifyTrayIcon_BalloonTipClicked(object sender, System.EventArgs e)
        {
            // Restore window when balloon is clicked
            AssociatedObject.Show();
            AssociatedObject.WindowState = WindowState.Normal;
            mainWindow.minimized = false;
            AssociatedObject.Activate();
        }
        private void NotifyTrayIcon_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {

                RestoreFromTray();
            }
        }

        private void NotifyTrayIcon_Click(object sender, System.EventArgs e)
        {
        }

        private void MinimizeNotifyIconMenuItem_Click(object sender, System.EventArgs e)
        {
            AssociatedObject.WindowState = WindowState.Minimized;
        }

        public void Minimize()
        {
            AssociatedObject.WindowState = WindowState.Minimized;
        }


        /// <summary>
        /// Blocks the calling thread while it polls. The logout starts on a thread-pool task, then
        /// the loop sleeps 500 ms per try until LogoutSuccess is set or tries passes 24, which
        /// means at most 25 sleeps, or 12.5 seconds.
        /// </summary>
        public void ExitMenuItem_Click(object sender, System.EventArgs e)
        {
            _ = Task.Run(async () => {
                return await mainWindow.SendLogoutCommandAsync();
            });

            if (mainWindow.display_desktop_notifications)
            {
                    ShowNotificationInTray("TelteRia VPN", "Exiting the app, please wait", 5000);
            }

            int max_tries = 24;
            int tries = 0;
            while (!mainWindow.LogoutSuccess && tries <= max_tries)
            {
                Thread.Sleep(500);
                tries += 1;
                // Repeats the wait notification at tries 12 and 24, roughly every 6 seconds.
                if (tries % 12 == 0)
                {
                    if (mainWindow.display_desktop_notifications)
                    {
                        ShowNotificationInTray("TelteRia VPN", "Exiting the app, please wait", 5000);
                    }
                }
            }

            // The exit flag is written only if the stored registration data could be read;
            // otherwise nothing is persisted.
            var registrationData = new RegistrationData();
            if (registrationData.ReadFromStorage())
            {
                registrationData.SetExited(true);
                registrationData.PersistToStorage();
            }

            // The null-conditional call covers the case where OnDetaching has already disposed and
            // cleared the icon.
            App.notifyTrayIcon?.Dispose();

            System.Windows.Application.Current.Shutdown();
        }
        /// <summary>
        /// time is the balloon timeout in milliseconds, with a default of 2000.
        /// </summary>
        public void ShowNotificationInTray(string title, string message, int time = 2000)
        {
            App.notifyTrayIcon.ShowBalloonTip(time, title, message, ToolTipIcon.Info);
        }

        /// <summary>
        /// Loads a WPF resource by URI into a System.Drawing.Icon and returns null when
        /// GetResourceStream finds no such resource.
        /// </summary>
        private Icon GetIconFromImageSource(System.Uri uri)
        {
            // WPF → System.Drawing.Icon
            using var stream = System.Windows.Application.GetResourceStream(uri)?.Stream;
            return stream == null ? null : new Icon(stream);
        }





        /// <summary>
        /// Shows the corner popup only while the stored MinBaloon value parses to less than 2. With
        /// no readable registration data, the count stays 0 and the popup shows. IncMinBaloon is
        /// persisted before the popup opens, so the limit holds across restarts.
        /// </summary>
        public void ShowTrayMinimizedPopup()
        {
            if (mainWindow.display_desktop_notifications)
            {
                var reg_Data = new RegistrationData();
                int min_Baloons = 0;
                if (reg_Data.ReadFromStorage())
                {
                    min_Baloons = int.Parse(reg_Data.RegistrationObject.MinBaloon);
                }

                if (min_Baloons < 2)
                {
                    reg_Data.IncMinBaloon();
                    reg_Data.PersistToStorage();
                    var popup = new TrayMinimizedPopup();
                    var work = SystemParameters.WorkArea;
                    // Places the popup 24 units in from the bottom-right of the work area; for
                    // example, a right edge of 1920 and a width of 300 give a Left of 1596.
                    popup.Left = work.Right - popup.Width - 24;
                    popup.Top = work.Bottom - popup.Height - 24;

                    popup.Show(); // non-modal

                    // Auto-close after a few seconds
                    var timer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(6)
                    };
                    // The timer stops itself before closing the popup, so Tick fires only once;
                    // the user can also close the popup sooner with its own button.
                    timer.Tick += (s, e) => { timer.Stop(); popup.Close(); };
                    timer.Start();

                    minimized_popup_shown = true;
                }
            }
        }








        /// <summary>
        /// Win32 calls used by RestoreFromTray; SW_RESTORE and SW_SHOWNORMAL are ShowWindow command
        /// values.
        /// </summary>
        private static class Native
        {
            public const int SW_RESTORE = 9;
            public const int SW_SHOWNORMAL = 1;

            [DllImport("user32.dll")]
            public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

            [DllImport("user32.dll")]
            public static extern bool SetForegroundWindow(IntPtr hWnd);

            [DllImport("user32.dll")]
            public static extern bool IsIconic(IntPtr hWnd);
        }
    }
}
