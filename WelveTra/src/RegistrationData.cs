/*
 * Keeps the client's registration and settings in a nested property bag and moves them to and from
 * storage through the PersistentData base as one text blob. PersistToStorage writes each field as
 * a three-letter key, the "@==" separator and a value on its own line. Flags are written as "1" or
 * "0", and most strings are passed through EncryptionHelper.EncryptData. The whole text then goes
 * through EncryptData once more and is stored in Content. ReadFromStorage runs the same path
 * backwards: the base read fills Content, DecryptData is applied to the whole text, and the text
 * is split into lines, then into key and value, and dispatched on the key. The Save and Set
 * methods change only the in-memory object, so nothing reaches storage until PersistToStorage is
 * called.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace WelveTra
{
    /// <summary>
    /// Holds one RegistrationDataObject as its working state, and serializes it into the
    /// StringBuilder Content that it inherits from PersistentData.
    /// </summary>
    public class RegistrationData: PersistentData<StringBuilder>
    {
        /// <summary>
        /// A plain holder with no validation. Until a field is assigned, it keeps the language
        /// default: null for strings, false for bools and 0 for the int.
        /// </summary>
        public class RegistrationDataObject
        {
            //Here we declare all the properties in our Config object
            private string _licenseKey;
            private bool _activated;
            private bool _run_on_startup;
            private bool _auto_connect_on_startup;
            private bool _display_desktop_notifications;
            private bool _stealth_mode;
            private bool _get_fresh_servers;
            private bool _dark_layout;
            private string _hostname;
            private string _ip_address;
            private string _protocol;
            private string _port;
            private string _wp_pubkey;
            private string _ipv6_prefix;
            private string _vpn_protocol;
            private string _backup_vpn_protocol;
            /// <summary>
            /// Kept as an int in memory. It is written as the TDS key through ToString and read
            /// back with int.Parse, so the stored text must stay numeric.
            /// </summary>
            private int _text_displayed;
            private string _version;
            private bool _exited;
            /// <summary>
            /// A counter kept as a string. SetMinBaloon and IncMinBaloon treat it as decimal
            /// digits, and it is saved under the MIN key.
            /// </summary>
            private string _minbaloon;
            private string _countryCode;


            public string LicenseKey
            {
                get { return _licenseKey; }
                set { _licenseKey = value; }
            }
            public bool Activated
            {
                get { return _activated; }
                set { _activated = value; }
            }
            public bool RunOnStartup
            {
                get { return _run_on_startup; }
                set { _run_on_startup = value; }
            }
            public bool AutoConnectOnStartup
            {
                get { return _auto_connect_on_startup; }
                set { _auto_connect_on_startup = value; }
            }
            public bool DisplayDesktopNotifications
            {
                get { return _display_desktop_notifications; }
                set { _display_desktop_notifications = value; }
            }

            public bool StealthMode
            {
                get { return _stealth_mode; }
                set { _stealth_mode = value; }
            }

            public bool GetFreshServers
            {
                get { return _get_fresh_servers; }
                set { _get_fresh_servers = value; }
            }
            public bool DarkLayout
            {
                get { return _dark_layout; }
                set { _dark_layout = value; }
            }
            public string Hostname
            {
                get { return _hostname; }
                set { _hostname = value; }
            }

            public string ip_address
            {
                get { return _ip_address; }
                set { _ip_address = value; }
            }

            public string protocol
            {
                get { return _protocol; }
                set { _protocol= value; }
            }
            public string port
            {
                get { return _port; }
                set { _port = value; }
            }
            public string wp_pubkey
            {
                get { return _wp_pubkey; }
                set { _wp_pubkey = value; }
            }
            public string ipv6_prefix
            {
                get { return _ipv6_prefix; }
                set { _ipv6_prefix = value; }
            }
            public string vpn_protocol
            {
                get { return _vpn_protocol; }
                set { _vpn_protocol = value; }
            }
            public string backup_vpn_protocol
            {
                get { return _backup_vpn_protocol; }
                set { _backup_vpn_protocol = value; }
            }

            public int text_displayed
            {
                get { return _text_displayed; }
                set { _text_displayed = value; }
            }
            public string version
            {
                get { return _version; }
                set { _version = value; }
            }

            public bool exited
            {
                get { return _exited; }
                set { _exited = value; }
            }
            public string MinBaloon
            {
                get { return _minbaloon; }
                set { _minbaloon = value; }
            }
            public string CountryCode
            {
                get { return _countryCode; }
                set { _countryCode = value; }
            }
        }

        // Define a config instance
        private RegistrationDataObject _registrationObject;
        /// <summary>
        /// The setter can replace the whole object. If it is set to null, PersistToStorage skips
        /// saving entirely, while the Set methods and ReadFromStorage dereference the object
        /// without a null check.
        /// </summary>
        public RegistrationDataObject RegistrationObject
        {
            get { return _registrationObject; }
            set { _registrationObject = value; }
        }
        /// <summary>
        /// Used when writing each line and, through StringSeparator, when splitting lines on read.
        /// If a value contains "@==", reading keeps only the text between the first and second
        /// separator.
        /// </summary>
        private string _stringSeparator = "@==";

        /// <summary>
        /// Creates an empty object up front so that the Set methods and ReadFromStorage can assign
        /// fields without checking for null.
        /// </summary>
        public RegistrationData()
        {
            _registrationObject = new RegistrationDataObject();
        }

        /// <summary>
        /// Overwrites nineteen fields in memory. MinBaloon and CountryCode are not parameters, so
        /// they keep their current values. Nothing is written to storage until PersistToStorage is
        /// called.
        /// </summary>
        public void SaveRegistrationObject(string license_key, bool activated, bool run_on_startup, bool auto_connect_on_startup, bool display_notifications, bool stealth_mode, bool get_fresh_servers, bool dark_layout,
            string hostname, string ip_address, string protocol, string port, string wp_pubkey, string ipv6_prefix, string vpn_protocol, string backup_vpn_protocol, int text_displayed, string version, bool exited)
        {
            _registrationObject.LicenseKey = license_key; 
            _registrationObject.Activated = activated;
            _registrationObject.RunOnStartup = run_on_startup;
            _registrationObject.AutoConnectOnStartup = auto_connect_on_startup;
            _registrationObject.DisplayDesktopNotifications = display_notifications;            
            _registrationObject.StealthMode = stealth_mode;
            _registrationObject.GetFreshServers = get_fresh_servers;
            _registrationObject.DarkLayout = dark_layout;
            _registrationObject.Hostname = hostname;
            _registrationObject.ip_address = ip_address;
            _registrationObject.protocol = protocol;
            _registrationObject.port = port;
            _registrationObject.wp_pubkey = wp_pubkey;
            _registrationObject.ipv6_prefix = ipv6_prefix;
            _registrationObject.vpn_protocol = vpn_protocol;
            _registrationObject.backup_vpn_protocol = backup_vpn_protocol;
            _registrationObject.text_displayed = text_displayed;
            _registrationObject.version = version;
            _registrationObject.exited = exited;                
        }
        /// <summary>
        /// Like SetActivated and SetCountryCode below, this changes a single field in memory only.
        /// A later PersistToStorage call is needed to save it.
        /// </summary>
        public void SetExited(bool exited)
        {
            _registrationObject.exited = exited;
        }

        public void SetActivated(bool activated)
        {
            _registrationObject.Activated = activated;
        }
        public void SetCountryCode(string countryCode)
        {
            _registrationObject.CountryCode = countryCode;
        }

        /// <summary>
        /// Resets the counter to "0". This or a loaded MIN line must come before IncMinBaloon,
        /// because int.Parse cannot parse a null string.
        /// </summary>
        public void SetMinBaloon()
        {
            _registrationObject.MinBaloon = "0";
        }
        /// <summary>
        /// Parses the stored text, adds one and stores the result as text. For example, "4" is
        /// parsed to 4, becomes 5, and is stored as "5". Text that is not numeric makes int.Parse
        /// throw, and the field is left unchanged.
        /// </summary>
        public void IncMinBaloon()
        {
            int res = int.Parse(_registrationObject.MinBaloon);
            res = res + 1;
            _registrationObject.MinBaloon = res.ToString();
        }

        /// <summary>
        /// Returns a new one-element array on each call, which is the shape that
        /// string.Split(string[], StringSplitOptions) takes. ReadFromStorage uses it for every
        /// line.
        /// </summary>
        protected override string[] StringSeparator
        {
            get { return new string[] { _stringSeparator }; }
        }
        /// <summary>
        /// Does nothing when the object is null. Otherwise it rebuilds the whole file content from
        /// the current field values, so fields that were never set are still written.
        /// </summary>
        public override void PersistToStorage()
        {
            //Here we create a configuration format to persist to storage
            if (_registrationObject != null)
            {
                StringBuilder strBuild = new StringBuilder();
                // String fields pass through EncryptData one value at a time, while ACT, ROS, ACS,
                // DDN, STM, GFS, DLY and EXT are written as plain "1" or "0". ReadFromStorage
                // applies DecryptData to exactly the first group, so moving a key between the two
                // groups requires changing both methods.
                strBuild.Append("LCK" + _stringSeparator + EncryptionHelper.EncryptData(_registrationObject.LicenseKey) + Environment.NewLine);
                strBuild.Append("ACT" + _stringSeparator + (_registrationObject.Activated ? "1" : "0") + Environment.NewLine);

                if (_registrationObject.RunOnStartup)
                {
                    strBuild.Append("ROS" + _stringSeparator + "1" + Environment.NewLine);
                }
                else
                {
                    strBuild.Append("ROS" + _stringSeparator + "0" + Environment.NewLine);
                }
                if (_registrationObject.AutoConnectOnStartup)
                {
                    strBuild.Append("ACS" + _stringSeparator + "1" + Environment.NewLine);
                }
                else
                {
                    strBuild.Append("ACS" + _stringSeparator + "0" + Environment.NewLine);
                }
                if (_registrationObject.DisplayDesktopNotifications)
                {
                    strBuild.Append("DDN" + _stringSeparator + "1" + Environment.NewLine);
                }
                else
                {
                    strBuild.Append("DDN" + _stringSeparator + "0" + Environment.NewLine);
                }
                if (_registrationObject.StealthMode)
                {
                    strBuild.Append("STM" + _stringSeparator + "1" + Environment.NewLine);
                }
                else
                {
                    strBuild.Append("STM" + _stringSeparator + "0" + Environment.NewLine);
                }
                if (_registrationObject.GetFreshServers)
                {
                    strBuild.Append("GFS" + _stringSeparator + "1" + Environment.NewLine);
                }
                else
                {
                    strBuild.Append("GFS" + _stringSeparator + "0" + Environment.NewLine);
                }
                if (_registrationObject.DarkLayout)
                {
                    strBuild.Append("DLY" + _stringSeparator + "1" + Environment.NewLine);
                }
                else
                {
                    strBuild.Append("DLY" + _stringSeparator + "0" + Environment.NewLine);
                }

                strBuild.Append("HSN" + _stringSeparator + EncryptionHelper.EncryptData(_registrationObject.Hostname) + Environment.NewLine);
                strBuild.Append("IPA" + _stringSeparator + EncryptionHelper.EncryptData(_registrationObject.ip_address) + Environment.NewLine);
                strBuild.Append("PRO" + _stringSeparator + EncryptionHelper.EncryptData(_registrationObject.protocol) + Environment.NewLine);
                strBuild.Append("POR" + _stringSeparator + EncryptionHelper.EncryptData(_registrationObject.port) + Environment.NewLine);
                strBuild.Append("WPP" + _stringSeparator + EncryptionHelper.EncryptData(_registrationObject.wp_pubkey) + Environment.NewLine);
                strBuild.Append("IPV" + _stringSeparator + EncryptionHelper.EncryptData(_registrationObject.ipv6_prefix) + Environment.NewLine);
                strBuild.Append("VPN" + _stringSeparator + EncryptionHelper.EncryptData(_registrationObject.vpn_protocol) + Environment.NewLine);
                strBuild.Append("BVP" + _stringSeparator + EncryptionHelper.EncryptData(_registrationObject.backup_vpn_protocol) + Environment.NewLine);
                // The int is turned into text before EncryptData. For example, 3 is written as the
                // value of "3", and reading parses it back with int.Parse.
                strBuild.Append("TDS" + _stringSeparator + EncryptionHelper.EncryptData(_registrationObject.text_displayed.ToString()) + Environment.NewLine);
                strBuild.Append("VER" + _stringSeparator + EncryptionHelper.EncryptData(_registrationObject.version) + Environment.NewLine);
                strBuild.Append("EXT" + _stringSeparator + (_registrationObject.exited ? "1" : "0") + Environment.NewLine);
                // MIN and CCO are filled only by SetMinBaloon, IncMinBaloon, SetCountryCode or an
                // earlier read. Otherwise the null values are passed to EncryptData.
                strBuild.Append("MIN" + _stringSeparator + EncryptionHelper.EncryptData(_registrationObject.MinBaloon) + Environment.NewLine);
                strBuild.Append("CCO" + _stringSeparator + EncryptionHelper.EncryptData(_registrationObject.CountryCode) + Environment.NewLine);

                // The multi-line text goes through EncryptData a second time as a whole, so
                // Content holds only that single outer result. ReadFromStorage applies DecryptData
                // to the whole text first to match this layer, before it splits lines.
                Content = new StringBuilder();
                Content.Append(EncryptionHelper.EncryptData(strBuild.ToString()));
                strBuild.Clear();
                //Set persistence mode and save data
                PersistenceManager.PersistenceMode = FileMode.Create;
                //Create the file if it doesn't exist
                PersistenceManager.RefreshStore();
                //Save changes
                base.PersistToStorage();
            }
        }

        /// <summary>
        /// The base read result is replaced by true when Content is not null and the decrypted text
        /// yields at least one line, and by false when Content is null. If the text yields no
        /// lines, the base result is returned unchanged. A true result does not mean that any key
        /// matched.
        /// </summary>
        public override bool ReadFromStorage()
        {
            bool returnVal = base.ReadFromStorage();
            if (Content != null)
            {
                string[] arrData;
                string temp = Content.ToString();

                //Set defaults
                _registrationObject.StealthMode = false;
                // These defaults, together with StealthMode above, apply to any file that lacks
                // the STM, GFS, DLY, BVP, VER or CCO key. Fields without a default, such as
                // LicenseKey, are not reset and keep whatever the object held before the call.
                _registrationObject.GetFreshServers = false;
                _registrationObject.DarkLayout = false;
                _registrationObject.backup_vpn_protocol = "0";
                _registrationObject.version = "1.0.0.04";
                _registrationObject.CountryCode = "US";

                // Scratch text reused by the flag cases and the TDS case. It carries no value from
                // one line to the next that matters.
                string booleanString = "";
                // PersistToStorage ends every line with Environment.NewLine, so RemoveEmptyEntries
                // drops the empty piece that follows the final newline.
                arrData = EncryptionHelper.DecryptData(temp).Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                if ((arrData != null) && (arrData.Length > 0))
                {
                    foreach (string rd in arrData)
                    {
                        if (!string.IsNullOrEmpty(rd))
                        {
                            //Split each line into a key value pair
                            string[] configValuePair = rd.Split(StringSeparator, StringSplitOptions.None);
                            // Every line must contain the separator, because element 1 is read
                            // without a length check. A line whose key or value is empty is
                            // skipped, and the field keeps its default or earlier value.
                            if (!string.IsNullOrEmpty(configValuePair[0]) && !string.IsNullOrEmpty(configValuePair[1]))
                            {
                                // Keys that are not listed fall through with no effect. If a key
                                // appears twice, the later line wins.
                                switch (configValuePair[0])
                                {
                                    case "LCK":
                                        // This second DecryptData matches the per-value
                                        // EncryptData applied to LCK when saving, inside the outer
                                        // whole-text layer.
                                        _registrationObject.LicenseKey = EncryptionHelper.DecryptData(configValuePair[1]);
                                        break;
                                    case "ACT":
                                        // Any value other than exactly "1", including "true",
                                        // reads as false. The same rule holds for every flag key
                                        // below.
                                        _registrationObject.Activated = configValuePair[1] == "1";
                                        break;
                                    case "ROS":
                                        booleanString = configValuePair[1];                                       
                                        _registrationObject.RunOnStartup = booleanString == "1";
                                        break;
                                    case "ACS":
                                        booleanString = configValuePair[1];
                                        _registrationObject.AutoConnectOnStartup = booleanString == "1";
                                        break;
                                    case "DDN":
                                        booleanString = configValuePair[1];
                                        _registrationObject.DisplayDesktopNotifications = booleanString == "1";
                                        break;
                                    case "STM":
                                        booleanString = configValuePair[1];
                                        _registrationObject.StealthMode = booleanString == "1";
                                        break;
                                    case "GFS":
                                        booleanString = configValuePair[1];
                                        _registrationObject.GetFreshServers = booleanString == "1";
                                        break;
                                    case "DLY":
                                        booleanString = configValuePair[1];
                                        _registrationObject.DarkLayout = booleanString == "1";
                                        break;
                                    case "HSN":
                                        _registrationObject.Hostname = EncryptionHelper.DecryptData(configValuePair[1]);
                                        break;
                                    case "IPA":
                                        _registrationObject.ip_address = EncryptionHelper.DecryptData(configValuePair[1]);
                                        break;
                                    case "PRO":
                                        _registrationObject.protocol = EncryptionHelper.DecryptData(configValuePair[1]);
                                        break;
                                    case "POR":
                                        _registrationObject.port = EncryptionHelper.DecryptData(configValuePair[1]);
                                        break;
                                    case "WPP":
                                        _registrationObject.wp_pubkey = EncryptionHelper.DecryptData(configValuePair[1]);
                                        break;
                                    case "IPV":
                                        _registrationObject.ipv6_prefix = EncryptionHelper.DecryptData(configValuePair[1]);
                                        break;
                                    case "VPN":
                                        _registrationObject.vpn_protocol = EncryptionHelper.DecryptData(configValuePair[1]);
                                        break;
                                    case "BVP":
                                        _registrationObject.backup_vpn_protocol = EncryptionHelper.DecryptData(configValuePair[1]);
                                        break;
                                    case "TDS":
                                        booleanString = EncryptionHelper.DecryptData(configValuePair[1]);
                                        // Text that is not numeric makes int.Parse throw, which
                                        // ends the read. Fields parsed from earlier lines stay
                                        // assigned.
                                        _registrationObject.text_displayed = int.Parse(booleanString);
                                        break;
                                    case "VER":
                                        _registrationObject.version = EncryptionHelper.DecryptData(configValuePair[1]);
                                        break;
                                    case "EXT":
                                        booleanString = configValuePair[1];
                                        _registrationObject.exited = booleanString == "1";
                                        break;
                                    case "MIN":
                                        _registrationObject.MinBaloon = EncryptionHelper.DecryptData(configValuePair[1]);
                                        break;
                                    case "CCO":
                                        _registrationObject.CountryCode = EncryptionHelper.DecryptData(configValuePair[1]);
                                        break;
                                }
                            }
                        }
                    }
                    // This is reached whenever at least one line was found, whether or not any key
                    // was recognized.
                    returnVal = true;
                }
            }
            else
            {
                // Content stayed null after the base read, so nothing is parsed, and the defaults
                // above are not applied either.
                returnVal = false;
            }
            return returnVal;
        }
               
    } 
}
