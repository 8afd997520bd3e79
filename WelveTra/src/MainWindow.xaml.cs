/*
 * Runs the main window of a VPN client. The constructor places the window at the bottom-right of
 * the work area, opens the log and starts three dispatcher timers. It then loads the saved
 * RegistrationData settings and either starts an automatic connection or shows the window. Once
 * the window has loaded, InitializeAppAsync runs at idle priority: it writes first-run defaults,
 * fills the two protocol combo boxes, fetches link settings and the post-install JSON, and then
 * connects or focuses key entry. The remaining handlers reconnect on resume, disconnect on suspend
 * or session end, hide timed notifications, and manage the two-box license key input.
 */
using Newtonsoft.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Win32;
using System.IO.Pipes;
using System.Text.Json.Serialization;
using System.Net.NetworkInformation;
using System.Windows.Threading;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows.Media.Animation;
using System.Text.Json;
using System.Windows.Forms;
using Application = System.Windows.Application;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Clipboard = System.Windows.Clipboard;
using DataObject = System.Windows.DataObject;
using System.Threading;
using IxsaTor;

namespace WelveTra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Re-reads the process command line on every access and matches "--from-startup" ignoring
        /// case, so it returns the same answer in the constructor and in InitializeAppAsync.
        /// </summary>
        private bool IsStartupLaunch => Environment.GetCommandLineArgs().Any(a => a.Equals("--from-startup", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Fixed folder that the constructor creates before building the LogWriter, so the writer
        /// always starts with an existing directory.
        /// </summary>
        private const string logFilePath = "C:\\temp\\WelveTraLogs";

        private const string API_DOMAIN = "api.vpn.example";
        private const string API_KEY = "YOUR_API_KEY";

        /// <summary>
        /// Sent by StartupDelayTimer_Tick through SendGetServersCommand when get_fresh_servers is
        /// set.
        /// </summary>
        private const string get_servers = "{\"cmd\":24, \"data\": {\"premium\":true}}";
        /// <summary>
        /// Holds the domain and key as literal text rather than building them from API_DOMAIN and
        /// API_KEY, so editing those constants leaves this string unchanged.
        /// </summary>
        private const string init_cmd = "{\"cmd\": 9, \"data\": {\"api_domain\": \"api.vpn.example\", \"csid\": \"YOUR_API_KEY\"}}";
        private const string disconnect_cmd = "{\"cmd\":4}";
        /// <summary>
        /// Differs from internet_speed_cmd_off only in the status flag.
        /// </summary>
        private const string internet_speed_cmd_on = "{\"cmd\":15, \"data\": {\"status\":true}}";
        private const string internet_speed_cmd_off = "{\"cmd\":15, \"data\": {\"status\":false}}";
        private const string get_vpn_status_cmd = "{\"cmd\":5}";
        private const string logout_cmd = "{\"cmd\":38}";
        private const string status_cmd = "{\"cmd\":0}";

        /// <summary>
        /// These three links are defaults; InitializeAppAsync replaces them whenever
        /// LinkUpdater.FetchLinksAsync returns a config.
        /// </summary>
        private string forgot_password_url = "https://vendor.example/contact-us";
        private string report_problem_url = "https://vendor.example/contact-us";
        private string site_url = "https://vendor.example/products/vpn-app";

        // PostInstall JSON
        private string postInstallUrl = "https://api.vendor.example/traffic?product_code=welvetra";
        /// <summary>
        /// Only a file name; LoadPostInstallAsync joins it to baseDir, which stays empty until that
        /// method sets it.
        /// </summary>
        private string postInstallFile = "post_install.json";
        private string baseDir = "";

        /// <summary>
        /// Public so that XAML bindings can reach these lists once InitializeAppAsync sets
        /// DataContext to this window.
        /// </summary>
        public List<Location> LocationList { get; private set; } = new List<Location>();
        public List<Location> AllLocationList { get; private set; } = new List<Location>();
        /// <summary>
        /// InitializeAppAsync rebuilds both protocol lists, and their order defines how the stored
        /// protocol numbers map to combo box indexes.
        /// </summary>
        public List<VPNProtocol> VPNProtocolList { get; private set; } = new List<VPNProtocol>();
        public List<VPNBackupProtocol> VPNBackupProtocolList { get; private set; } = new List<VPNBackupProtocol>();
        public List<Server> ServerList { get; private set; } = new List<Server>();

        /// <summary>
        /// Relative path, so it resolves against the process's current directory.
        /// </summary>
        private string servers_path = @"service\servers.json";

        private string last_command_result = "";

        public bool _disconnected = true;

        /// <summary>
        /// Stays at -1 until an auto-connect path parses vpn_protocol into it.
        /// </summary>
        private int current_protocol = -1;
        private string protocol_name = string.Empty;

        private string last_hostname = string.Empty;

        private string last_ip_address = string.Empty;

        /// <summary>
        /// Ticks every minute into FirstRun_Tick; it is started in the constructor.
        /// </summary>
        private readonly DispatcherTimer updateTimer = new DispatcherTimer();

        /// <summary>
        /// Compared with saved_version in InitializeAppAsync to decide whether to show the
        /// changelog.
        /// </summary>
        private string infoVersion = Assembly.GetExecutingAssembly()?.GetName().Version.ToString();

        private string saved_version = string.Empty;

        private int timeout = 12000;

        private string license_key = string.Empty;

        public bool Connected = false;

        public string hostname = string.Empty;

        public bool run_on_startup = true;

        public bool auto_connect_on_startup = true;

        public bool display_desktop_notifications = true;

        public bool get_fresh_servers = true;

        private string ip_address = string.Empty;
        private string protocol = string.Empty;
        private string port = string.Empty;

        private string wp_pubkey = string.Empty;

        private string ipv6_prefix = string.Empty;

        private int connStatus = 0;

        private bool _shown = false;

        private bool activated = false;

        public bool stealth_mode = false;

        public bool dark_layout = false;

        public int text_displayed = 0;

        private bool autoconnect = false;

        public bool minimized = false;

        private LogWriter log = null;

        /// <summary>
        /// Stored as text and turned into numbers with int.Parse, so a non-numeric value throws.
        /// The main combo box uses this value minus one as its index; "0" selects the last entry.
        /// </summary>
        private string vpn_protocol = "1";

        /// <summary>
        /// Used directly as an index into VPNBackupProtocolList; the constructor replaces an empty
        /// stored value with "0".
        /// </summary>
        private string backup_vpn_protocol = "0";

        // Timers
        private DispatcherTimer dispatcherTimer = null;

        private DispatcherTimer internetSpeedTimer = null;

        private DispatcherTimer loginErrorTimer = null;

        // Resume Timer
        private DispatcherTimer resumeTimer = null;

        private bool disconnecting = false;

        private bool password_hidden = true;

        public bool desktop = false;

        /// <summary>
        /// Gates the ShadowSocks entries in both protocol lists and whether vpn_protocol "3" is
        /// kept.
        /// </summary>
        private bool SS2 = false;

        private ResourceDictionary current_theme;
        public string connect_text = "Connected to VPN";

        public bool LogoutSuccess = false;

        private bool first_app_run = false;

        private string last_protocol_name = "";

        private WindowState m_storedWindowState = WindowState.Normal;

        private bool exited = false;

        // Startup delay timer, fetches fresh servers once it fires.
        private DispatcherTimer startupDelayTimer = null;

        private string old_hostname = "";

        /// <summary>
        /// Fallback used when the first-run location lookup fails or returns an empty string.
        /// </summary>
        private string country_code = "US";

        private bool switching;

        private Location selectedLocation;

        private bool selection_changed;

        private bool first_run;

        private bool checkb;

        private CancellationTokenSource _pollingCts;

        private PeriodicTimer _timer;

        /// <summary>
        /// Marked volatile so that reads from any thread see the latest write without caching.
        /// </summary>
        private volatile bool abnormal_disconnect;

        private DispatcherTimer _connectionTimer;

        private long previousbytessend;
        private long previousbytesreceived;

        private double downloadspeed;
        private double uploadspeed;

        private IPv4InterfaceStatistics interfaceStats;

        private int previous_interface;

        public MainWindow()
        {

            // Must run before any named control such as Version_text, the panels or KeyBox1 is
            // used further down.
            InitializeComponent();

            // 1) Create a rectangle for the entire work area
            var workingArea = SystemParameters.WorkArea;

            // 2) Position the window so its bottom-right corner is 5px above/in from
            //    the real working-area's bottom-right corner
            this.Left = workingArea.Right - this.Width - 5;
            // Uses the XAML Width and Height; for example, a work area whose right edge is at 1920
            // and a width of 400 give Left = 1920 − 400 − 5 = 1515.
            this.Top = workingArea.Bottom - this.Height - 5;

            // Heavier start-up work, such as downloads and the location lookup, is deferred to the
            // Loaded handler so the constructor can return quickly.
            this.Loaded += MainWindow_Loaded;

            // Ensure the log directory exists
            Directory.CreateDirectory(logFilePath);

            // The log is opened here so that every later step in the constructor can write to it.
            log = new LogWriter(logFilePath);

            log.LogWrite("============================");

            log.LogWrite("WelveTra app Started, Version " + infoVersion);

            Version_text.Text = "Version " + infoVersion;

            SpeedTest.InitializeLogging();

            updateTimer.Interval = TimeSpan.FromMinutes(1);

            updateTimer.Tick += FirstRun_Tick;

            updateTimer.Start();

            startupDelayTimer = new DispatcherTimer();
            // One-shot delay: the tick stops the timer and only then asks for a fresh server list.
            startupDelayTimer.Interval = TimeSpan.FromSeconds(30);
            startupDelayTimer.Tick += StartupDelayTimer_Tick;
            startupDelayTimer.Start();

            resumeTimer = new DispatcherTimer();
            // Polls the App.AppResumed and App.AppSuspended flags every two seconds rather than
            // handling power events directly.
            resumeTimer.Interval = TimeSpan.FromSeconds(2);
            resumeTimer.Tick += resumeTimer_Tick;
            resumeTimer.Start();

            Application.Current.SessionEnding += Current_SessionEnding;

            // Load registration data
            RegistrationData reg = new RegistrationData();
            // When no stored settings exist, every field keeps its initializer value and
            // first_app_run makes InitializeAppAsync save those defaults.
            if (reg.ReadFromStorage())
            {
                var regObj = reg.RegistrationObject; // Access the RegistrationData object
                license_key = regObj.LicenseKey;
                activated = regObj.Activated;
                hostname = regObj.Hostname;
                run_on_startup = regObj.RunOnStartup;
                auto_connect_on_startup = regObj.AutoConnectOnStartup;
                display_desktop_notifications = regObj.DisplayDesktopNotifications;
                stealth_mode = regObj.StealthMode;
                get_fresh_servers = regObj.GetFreshServers;
                dark_layout = regObj.DarkLayout;
                ip_address = regObj.ip_address;
                protocol = regObj.protocol;
                port = regObj.port;
                wp_pubkey = regObj.wp_pubkey;
                ipv6_prefix = regObj.ipv6_prefix;
                vpn_protocol = regObj.vpn_protocol;
                // An empty or missing backup protocol becomes "0", so the later int.Parse in
                // InitializeAppAsync has a number to parse.
                backup_vpn_protocol = string.IsNullOrEmpty(regObj.backup_vpn_protocol) ? "0" : regObj.backup_vpn_protocol;
                country_code = regObj.CountryCode;
                text_displayed = regObj.text_displayed;
                saved_version = regObj.version;

                if (activated)
                {
                    SettingsPanel.Visibility = Visibility.Collapsed;
                    StatusPanel.Visibility = Visibility.Visible;
                    LoginPanel.Visibility = Visibility.Collapsed;
                }
                // Fills the two key boxes only when the stored key has exactly one hyphen; for
                // example, "ABCD-0123456789" gives "ABCD" and "0123456789".
                if (!string.IsNullOrWhiteSpace(license_key) && license_key.Contains("-"))
                {
                    var bits = license_key.Split('-');
                    if (bits.Length == 2)
                    {
                        KeyBox1.Text = bits[0];
                        KeyBox2.Text = bits[1];
                    }
                }
            }
            else
            {
                first_app_run = true;
            }

            // Normalize the VPN protocol selection
            if (stealth_mode)
            {
                // Stealth mode overrides the stored choice: it becomes "3" when SS2 is set and "0"
                // otherwise, and the backup resets to "0" in both cases.
                if (SS2)
                {
                    vpn_protocol = "3";
                    backup_vpn_protocol = "0";
                }
                else
                {
                    vpn_protocol = "0";
                    backup_vpn_protocol = "0";
                }
            }
            else if (string.IsNullOrEmpty(vpn_protocol))
            {
                vpn_protocol = "1";
                backup_vpn_protocol = "0";
            }

            // Protocol "3" only survives when SS2 is set, so a saved "3" falls back to "0" without
            // it.
            if (vpn_protocol == "3" && !SS2)
            {
                vpn_protocol = "0";
                backup_vpn_protocol = "0";
            }

            // Swaps the visible radio buttons to the dark state before applying the theme, so the
            // controls match the stored layout.
            if (dark_layout)
            {
                RadioButtonOn1.Visibility = Visibility.Collapsed;
                RadioButtonOff1.Visibility = Visibility.Visible;
                RadioButtonOff2.Visibility = Visibility.Collapsed;
                RadioButtonOn2.Visibility = Visibility.Visible;
                ChangeTheme(false);
            }

            // Auto-connect needs all three: the option turned on, an activated licence and a
            // remembered hostname.
            if (auto_connect_on_startup && activated && !String.IsNullOrEmpty(hostname))
            {
                log.LogWrite("Autoconnecting");
                autoconnect = true;

                SettingsPanel.Visibility = Visibility.Collapsed;
                StatusPanel.Visibility = Visibility.Visible;
                LoginPanel.Visibility = Visibility.Collapsed;

                // Throws if vpn_protocol is not numeric; the normalization above only guards the
                // empty case.
                current_protocol = int.Parse(vpn_protocol);

                // Check if this is a startup launch
                if (IsStartupLaunch)
                {
                    // A startup launch stays minimized and connects from here. It then clears
                    // autoconnect so that InitializeAppAsync does not start a second connection.
                    log.LogWrite("Autoconnecting systray");
                    minimized = IsStartupLaunch;
                    if (App.notifyTrayIcon != null && display_desktop_notifications)
                    {
                        App.notifyTrayIcon.ShowBalloonTip(5000, "TelteRia VPN", "Autoconnecting", ToolTipIcon.Info);
                    }
                    AutoConnect(true, false);
                    autoconnect = false;
                }
                else
                {
                    // On a manual launch only the server file and the connecting state are
                    // prepared here; autoconnect stays true so that InitializeAppAsync finishes
                    // the connection after load.
                    ReadServersFile(current_protocol);
                    VPNConnecting();
                }
            }
            else
            {
                // Without auto-connect the window is shown, restored and brought to the front.
                log.LogWrite("Standard run");

                Show();
                WindowState = WindowState.Normal;
                Activate();
                minimized = false;
            }
        }

        private void StartupDelayTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes this a one-time action even though the timer repeats by
            // default.
            startupDelayTimer.Stop();
            if (get_fresh_servers)
            {
                SendGetServersCommand(get_servers);
            }
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            log.LogWrite("MainWindow loaded");

            // ContextIdle waits until rendering and input work are done, so the window appears
            // before initialization starts. The async lambda is async void, so this handler does
            // not wait for InitializeAppAsync to finish.
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                await InitializeAppAsync();
            }), DispatcherPriority.ContextIdle);
        }

        private async Task<String> DownloadWithRetryAsync(string url)
        {
            // Tries up to MaxRetryAttempts times, with a 10-second timeout per request, and waits
            // RetryDelayMilliseconds between attempts but not after the last one. For example,
            // with 3 attempts there are at most two delays, and if all three fail the method
            // returns null.
            using (var client = new System.Net.Http.HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(10);
                int attempt = 1;
                while (attempt <= MaxRetryAttempts)
                {
                    try
                    {
                        var json = await client.GetStringAsync(url);
                        return json;
                    }
                    catch (Exception ex)
                    {
                        // Each failure is logged and swallowed, so callers only see null and never
                        // an exception from the download.
                        log.LogWrite($"Attempt {attempt}: Error downloading string from {url} - {ex.Message}");
                        if (attempt < MaxRetryAttempts)
                        {
                            await Task.Delay(RetryDelayMilliseconds);
                        }
                    }
                    attempt++;
                }
                return null; // Return null if all attempts fail
            }
        }


        /// <summary>
        /// Downloads the post-install JSON once and caches it in the working directory. Later runs
        /// find the file and only log its contents, so a new URL has no effect while the cached
        /// file exists.
        /// </summary>
        public async Task LoadPostInstallAsync()
        {
            // Working dir
            this.baseDir = DiskHelper.GetWorkingSubdirectory();

            // Construct the full path to the local JSON file
            string postInstallFilePath = Path.Combine(this.baseDir, this.postInstallFile);

            log.LogWrite("LoadPostInstallAsync");

            if (!File.Exists(postInstallFilePath))
            {
                // File does not exist, download it
                try
                {
                    string jsonString = await DownloadWithRetryAsync(this.postInstallUrl);
                    // When every attempt failed nothing is written, so the next start tries the
                    // download again.
                    if (jsonString == null)
                    {
                        log.LogWrite("Error in LoadPostInstallAsync => json is null");
                        return;
                    }

                    log.LogWrite($"Downloaded post-install JSON:");
                    log.LogWrite($"{jsonString}");

                    // Save it locally
                    await File.WriteAllTextAsync(postInstallFilePath, jsonString);

                }
                catch (Exception ex)
                {
                    log.LogWrite("Error in LoadPostInstallAsync: " + ex.Message);
                }
            }
            else
            {
                // Read & log the existing file
                try
                {
                    string existing = await File.ReadAllTextAsync(postInstallFilePath);
                    log.LogWrite($"Existing post-install JSON:");
                    log.LogWrite($"{existing}");
                }
                catch (Exception ex)
                {
                    log.LogWrite("Error reading existing post-install file: " + ex.Message);
                }
            }

        }

        private async Task InitializeAppAsync()
        {
            // On first run the defaults are persisted at once, so the next start takes the
            // ReadFromStorage branch in the constructor.
            if (first_app_run == true)
            {

                RegistrationData reg = new RegistrationData();

                reg.SaveRegistrationObject(
                    "",           // LicenseKey
                    false,        // Activated
                    true,         // RunOnStartup
                    true,         // AutoConnectOnStartup
                    true,         // DisplayDesktopNotifications
                    false,        // StealthMode
                    true,         // GetFreshServers
                    false,        // DarkLayout
                    "",           // Hostname
                    "",           // ip_address
                    "",           // protocol
                    "",           // port
                    "",           // wp_pubkey
                    "",           // ipv6_prefix
                    "1",          // vpn_protocol
                    "0",          // backup_vpn_protocol
                    text_displayed, //text_displayed
                    infoVersion.ToString(),  // version
                    false

                );

                // These checkboxes are set again further down for every run; here they only
                // reflect the first-run defaults.
                RunOnStartupChk.IsChecked = run_on_startup;
                AutoConnectChk.IsChecked = auto_connect_on_startup;
                DisplayDesktopNotChk.IsChecked = display_desktop_notifications;
                AutoUpdateServerListChk.IsChecked = get_fresh_servers;

                reg.SetMinBaloon();

                // Registers the app to run at startup to match the default RunOnStartup value of
                // true.
                AddToStartup(); // Run WelveTra on startup

                // Determine the user's country code
                try
                {
                    log.LogWrite("Checking location");
                    // The lookup runs on the thread pool and is awaited, so the window keeps
                    // responding meanwhile. A failure leaves country_code at its earlier value,
                    // which defaults to "US".
                    var task = Task.Run(async () => await CheckLocationAsync());
                    country_code = (await task).ToUpper();
                    // An empty answer from the lookup falls back to "US" rather than being stored
                    // as empty.
                    if (country_code == "")
                    {
                        country_code = "US";
                    }
                    log.LogWrite("Location:" + country_code);
                }
                catch (Exception he)
                {
                    log.LogWrite(he.Message);
                }

                // The country code is saved even after a failed lookup, in which case it keeps its
                // earlier value.
                reg.SetCountryCode(country_code);

                reg.PersistToStorage();
            }

            DownloadSpeed.Text = "0 Mbps";
            UploadSpeed.Text = "0 Mbps";

            // Both key boxes share the same pasting handler, which fills both boxes from one
            // pasted key.
            DataObject.AddPastingHandler(KeyBox1, KeyBox1_Pasting);
            DataObject.AddPastingHandler(KeyBox2, KeyBox1_Pasting);

            RunOnStartupChk.IsChecked = run_on_startup;
            AutoConnectChk.IsChecked = auto_connect_on_startup;
            DisplayDesktopNotChk.IsChecked = display_desktop_notifications;
            StealthModeChK.IsChecked = stealth_mode;
            AutoUpdateServerListChk.IsChecked = get_fresh_servers;

            // Created with a 10-second interval but not started here; its tick restores the login
            // fields once and then disables itself.
            loginErrorTimer = new DispatcherTimer();
            loginErrorTimer.Tick += new EventHandler(loginErrorTimer_Tick);
            loginErrorTimer.Interval = new TimeSpan(0, 0, 10);

            // Also not started here; after 10 seconds its tick hides all three notification
            // banners.
            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 10);

            // The order defines the index mapping. Without SS2 the indexes are IKEv2-IPSec 0,
            // WireGuard 1 and OpenVPN 2; with SS2, ShadowSocks takes 2 and OpenVPN moves to 3.
            VPNProtocolList = new List<VPNProtocol>();
            VPNProtocolList.Add(new VPNProtocol("IKEv2-IPSec"));
            VPNProtocolList.Add(new VPNProtocol("WireGuard"));

            if (SS2)
            {
                VPNProtocolList.Add(new VPNProtocol("ShadowSocks"));
            }

            VPNProtocolList.Add(new VPNProtocol("OpenVPN"));

            DefaultVPNCB.ItemsSource = VPNProtocolList;

            int selectedIndex = 0;
            int backupIndex = 0;

            if (vpn_protocol != String.Empty)
            {
                // The stored number minus one gives the combo index: "1" gives 0 (IKEv2-IPSec) and
                // "2" gives 1 (WireGuard). "0" gives −1, which the branches below turn into the
                // last entry, OpenVPN.
                selectedIndex = int.Parse(vpn_protocol) - 1;

                backupIndex = int.Parse(backup_vpn_protocol);

                if (SS2)
                {
                    if (selectedIndex < 0)
                    {
                        selectedIndex = 3;
                    }
                }
                else
                {
                    if (selectedIndex < 0)
                    {
                        selectedIndex = 2;
                    }
                }


            }
            DefaultVPNCB.SelectedIndex = selectedIndex;

            // Backup indexes match backup_vpn_protocol directly: 0 is OpenVPN, 1 is IKEv2-IPSec, 2
            // is WireGuard and 3 is ShadowSocks when SS2 is set.
            VPNBackupProtocolList = new List<VPNBackupProtocol>();
            VPNBackupProtocolList.Add(new VPNBackupProtocol("OpenVPN"));
            VPNBackupProtocolList.Add(new VPNBackupProtocol("IKEv2-IPSec"));
            VPNBackupProtocolList.Add(new VPNBackupProtocol("WireGuard"));

            if (SS2)
            {
                VPNBackupProtocolList.Add(new VPNBackupProtocol("ShadowSocks"));
            }

            BackupVPNCB.ItemsSource = VPNBackupProtocolList;
            BackupVPNCB.SelectedIndex = backupIndex;

            // Set after the lists are rebuilt, so bindings read the new lists rather than the
            // empty initial ones.
            DataContext = this;

            // A null config leaves the default links and the default post-install URL in place.
            LinkConfig config = await LinkUpdater.FetchLinksAsync();

            // Check if config is null
            if (config != null)
            {
                this.forgot_password_url = config.forgot_password_url;
                this.report_problem_url = config.report_problem_url;
                this.site_url = config.site_url;

                // PostInstall JSON
                this.postInstallUrl = config.postInstallUrl;
            }

            // Runs after the link update, so a config-supplied postInstallUrl is the one used for
            // the download.
            await LoadPostInstallAsync();

            // Reloads the stored settings on later runs. When the saved version differs, it shows
            // the changelog and re-saves with the current version, so the changelog appears once
            // per version change.
            if (first_app_run == false)
            {
                RegistrationData reg = new RegistrationData();

                if (reg.ReadFromStorage())
                {
                    license_key = reg.RegistrationObject.LicenseKey;
                    activated = reg.RegistrationObject.Activated;
                    hostname = reg.RegistrationObject.Hostname;
                    run_on_startup = reg.RegistrationObject.RunOnStartup;
                    auto_connect_on_startup = reg.RegistrationObject.AutoConnectOnStartup;
                    display_desktop_notifications = reg.RegistrationObject.DisplayDesktopNotifications;
                    stealth_mode = reg.RegistrationObject.StealthMode;
                    get_fresh_servers = reg.RegistrationObject.GetFreshServers;
                    dark_layout = reg.RegistrationObject.DarkLayout;
                    ip_address = reg.RegistrationObject.ip_address;
                    protocol = reg.RegistrationObject.protocol;
                    port = reg.RegistrationObject.port;
                    wp_pubkey = reg.RegistrationObject.wp_pubkey;
                    ipv6_prefix = reg.RegistrationObject.ipv6_prefix;
                    vpn_protocol = reg.RegistrationObject.vpn_protocol;
                    backup_vpn_protocol = reg.RegistrationObject.backup_vpn_protocol;

                    if (saved_version != infoVersion.ToString())
                    {
                        ShowChangelogWindow(saved_version, infoVersion.ToString());
                        reg.SaveRegistrationObject(
                                    license_key,
                                    activated,
                                    run_on_startup,
                                    auto_connect_on_startup,
                                    display_desktop_notifications,
                                    stealth_mode,
                                    get_fresh_servers,
                                    dark_layout,
                                    hostname,
                                    ip_address,
                                    protocol,
                                    port,
                                    wp_pubkey,
                                    ipv6_prefix,
                                    vpn_protocol,
                                    backup_vpn_protocol,
                                    text_displayed,
                                    infoVersion,
                                    false
                        );
                        reg.PersistToStorage();
                    }
                }
            }


            // autoconnect is still true here only after the constructor's non-startup auto-connect
            // path, because the startup path clears it.
            if (autoconnect)
            {
                log.LogWrite("Autoconnecting on load");

                SettingsPanel.Visibility = Visibility.Collapsed;
                StatusPanel.Visibility = Visibility.Visible;
                LoginPanel.Visibility = Visibility.Collapsed;

                VPNConnecting();
                current_protocol = int.Parse(vpn_protocol);

                // The startup-launch connection already started in the constructor, so only a
                // manual launch connects here, refreshing servers if get_fresh_servers is set.
                if (!IsStartupLaunch)
                {
                    AutoConnect(true, get_fresh_servers);
                }
                autoconnect = false;
            }
            else
            {
                // An activated user without auto-connect still gets the status panel, and
                // AutoConnect is called with both flags false while autoconnect is briefly set to
                // true.
                if (activated && !auto_connect_on_startup)
                {
                    SettingsPanel.Visibility = Visibility.Collapsed;
                    StatusPanel.Visibility = Visibility.Visible;
                    LoginPanel.Visibility = Visibility.Collapsed;
                    autoconnect = true;
                    current_protocol = int.Parse(vpn_protocol);
                    AutoConnect(false, false);
                    autoconnect = false;
                }
                else
                {
                    // Unactivated users start with the cursor in the first key box.
                    KeyBox1.Focus();
                }

            }
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);

            log.LogWrite("OnContentRendered");

            // OnContentRendered can fire again, so the flag keeps anything after it to the first
            // render.
            if (this._shown)
                return;
            _shown = true;

        }

        private async void resumeTimer_Tick(object sender, EventArgs e)
        {
            // Each flag is cleared before any await, so a tick that arrives two seconds later
            // while the reconnect is still running does not handle the same event twice.
            if (App.AppResumed == true)
            {
                App.AppResumed = false;
                log.LogWrite("Resuming...");
                log.LogWrite("Trying to reconnect");
                if (Connected == true)
                {
                    // An active connection is torn down first, so the reconnect starts from a
                    // disconnected state.
                    await DisconnectAsync();
                }

                await TryToConnectAsync(false);

            }
            else if (App.AppSuspended == true)
            {
                // Suspending only disconnects; reconnecting waits for the resume flag.
                App.AppSuspended = false;
                log.LogWrite("Suspending...");
                if (Connected == true)
                {
                    await DisconnectAsync();
                }
            }
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Hides every banner at once, whichever one was showing, and then disables the timer
            // so that it fires only once per notification.
            this.RedNotification.Visibility = Visibility.Hidden;
            this.GreenNotification.Visibility = Visibility.Hidden;
            this.GrayNotification.Visibility = Visibility.Hidden;
            this.dispatcherTimer.IsEnabled = false;
        }

        private void loginErrorTimer_Tick(object sender, EventArgs e)
        {
            // Restores the login fields after the 10-second error display and disables the timer.
            ShowLoginFields();
            this.loginErrorTimer.IsEnabled = false;
        }

        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            // Keeps the minimized flag in step with the window state; other states such as
            // Maximized leave it unchanged.
            if (WindowState == WindowState.Normal)
            {
                minimized = false;
                log.LogWrite("Window restored");
            }
            else if (WindowState == WindowState.Minimized)
            {
                minimized = true;
            }
        }

        private void KeyBox_GotFocus(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            // Focusing either key box ends any pending error display at once and stops the timer,
            // so it cannot reset the fields later.
            ShowLoginFields();
            if (loginErrorTimer != null)
            {
                if (loginErrorTimer.IsEnabled)
                {
                    loginErrorTimer.IsEnabled = false;
                }
            }
        }

        private async void Current_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            // Session is ending due to logoff or shutdown
            if (e.ReasonSessionEnding == ReasonSessionEnding.Logoff)
            {
                if (Connected == true)
                {
                    await DisconnectAsync();
                }
            }
            else if (e.ReasonSessionEnding == ReasonSessionEnding.Shutdown)
            {
                if (Connected == true)
                {
                    await DisconnectAsync();
                }
            }
        }

        private void MoveFocusToPrevious(TextBox currentBox)
        {
            // Only KeyBox2 has a predecessor, so calls from KeyBox1 do nothing.
            TextBox previousBox = null;
            if (currentBox == KeyBox2)
            {
                previousBox = KeyBox1;
            }

            if (previousBox != null)
            {
                previousBox.Focus();
                // Move the caret to the end of the text in the previous TextBox
                previousBox.CaretIndex = previousBox.Text.Length;
            }
        }

        private void KeyBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox == null) return;

            // Check if the length of the text is 4 (or your specified length)
            if (textBox.Text.Length >= 4 && textBox == KeyBox1)
            {
                // Move focus to the next TextBox
                KeyBox2.Focus();
            }
        }

        private void KeyBox1_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Non-text data is rejected by cancelling the paste.
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string pastedText = (string)e.DataObject.GetData(typeof(string));

                if (!String.IsNullOrEmpty(pastedText))
                {

                    // Keeps only letters and digits before measuring the length, so
                    // "ABCD-0123456789" becomes "ABCD0123456789" (14 characters).
                    pastedText = new string(pastedText.Where(c => char.IsLetterOrDigit(c)).ToArray());

                    pastedText = pastedText.Trim();

                    // At 14 or more characters the text fills 4 characters in the first box and
                    // the next 10 in the second, and anything beyond that is dropped. Shorter text
                    // is not cancelled, so the default paste inserts the unfiltered original into
                    // the focused box.
                    if (pastedText.Length >= 14)
                    {
                        KeyBox1.Text = pastedText.Substring(0, 4); // Fill the first text box
                        KeyBox2.Text = pastedText.Substring(4, 10) ; // Fill the second text box

                        // Cancelling stops the default paste from also inserting the text into the
                        // focused box.
                        e.CancelCommand();
                    }
                }
            }
            else
            {
                e.CancelCommand();
            }
        }


        private void KeyBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox == null) return;

            // Shift+Tab moves back to the previous box
            if (e.Key == Key.Tab && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                MoveFocusToPrevious(textBox);
                e.Handled = true;
                return;
            }

            // Backspace with the caret at the start and nothing selected jumps to the previous box
            // instead of deleting nothing.
            if (e.Key == Key.Back && textBox.CaretIndex == 0 && textBox.SelectionLength == 0)
            {
                MoveFocusToPrevious(textBox);
                e.Handled = true;
            }
            else if (e.Key == Key.Back && textBox.Text.Length == 0 && textBox.SelectionLength == 0)
            {
                MoveFocusToPrevious(textBox);
                e.Handled = true;
            }

            // Ctrl+V is handled in the preview event. Marking it handled keeps the text box's own
            // paste, and so the pasting handler, from also running for this key press.
            if (e.Key == Key.V && ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control))
            {
                if (Clipboard.ContainsText())
                {

                    string clipboardText = Clipboard.GetText().Trim();

                    // Split the clipboard text by the '-' character
                    var parts = clipboardText.Split('-');

                    // Exactly one hyphen with both sides non-blank splits across the boxes, with
                    // each side truncated. For example, "ABCD-0123456789XY" gives "ABCD" and
                    // "0123456789".
                    if (parts.Length == 2) // Check if the split generated two parts
                    {
                        // Assuming valid input if each part is not empty, can be extended with more validation if necessary
                        if (parts.All(p => !string.IsNullOrWhiteSpace(p)))
                        {
                            // Determine the max allowed length for each input
                            int maxLength1 = 4;
                            int maxLength2 = 10;

                            // Check if the parts are within the maximum allowed length
                            KeyBox1.Text = parts[0].Length > maxLength1 ? parts[0].Substring(0, maxLength1) : parts[0];
                            KeyBox2.Text = parts[1].Length > maxLength2 ? parts[1].Substring(0, maxLength2) : parts[1];

                            e.Handled = true; // Mark the paste as handled
                            return;
                        }
                    }

                    // If the clipboard text does not match the expected format, handle as single input
                    string pasteText = clipboardText;
                    int maxLength = (textBox == KeyBox1) ? 4 : 10;

                    if (pasteText.Length > maxLength)
                    {
                        pasteText = pasteText.Substring(0, maxLength);
                    }

                    textBox.Text = pasteText;
                    textBox.CaretIndex = pasteText.Length;
                    e.Handled = true;
                }
            }
        }
    }
}
