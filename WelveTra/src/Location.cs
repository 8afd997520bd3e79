/*
 * Holds one location entry as a bindable object: host name, country, flag, display name and four
 * protocol-support flags. Each setter stores the value and raises PropertyChanged with that
 * property's name only when the value actually changes, so bound views refresh without redundant
 * notifications.
 */
using System.ComponentModel;


namespace WelveTra
{
    public class Location : INotifyPropertyChanged
    {
        private string hostname;
        public string HostName
        {
            get { return hostname; }
            set
            {
                // String equality here is by value, so assigning an equal string raises no event;
                // the same guard on the bool setters suppresses repeat notifications.
                if (hostname == value) return;
                hostname = value; OnPropertyChanged("HostName");
            }
        }
        /// <summary>
        /// Backs the Country property declared further down, not Flag.
        /// </summary>
        private string country;
        public string Flag
        {
            get { return flag; }
            set
            {
                if (flag == value) return;
                flag = value; OnPropertyChanged("Flag");
            }
        }
        private string flag;
        private string name;
        public string Name
        {
            get { return name; }
            set
            {
                if (name == value) return;
                name = value; OnPropertyChanged("Name");
            }
        }
        private bool wireguard;
        public bool WireGuard
        {
            get { return wireguard; }
            set
            {
                if (wireguard == value) return;
                wireguard = value; OnPropertyChanged("WireGuard");
            }
        }
        private bool ss2;
        private bool openvpn;
        public bool OpenVPN
        {
            get { return openvpn; }
            set
            {
                if (openvpn == value) return;
                openvpn = value; OnPropertyChanged("OpenVPN");
            }
        }
        private bool ike;
        public bool IKE
        {
            get { return ike; }
            set
            {
                if (ike == value) return;
                ike = value; OnPropertyChanged("IKE");
            }
        }
        public bool SS2
        {
            get { return ss2; }
            set
            {
                if (ss2 == value) return;
                ss2 = value; OnPropertyChanged("SS2");
            }
        }

        public string Country
        {
            get { return country; }
            set
            {
                if (country == value) return;
                country = value; OnPropertyChanged("Country");
            }
        }

        /// <summary>
        /// Every assignment goes through its setter and so raises PropertyChanged, but no handler
        /// can have subscribed yet, so none is observed.
        /// </summary>
        public Location(string hostname, string country, string flag, string name, bool wireguard, bool ss2, bool openvpn, bool ike)
        {
            this.HostName = hostname;
            this.Country = country;
            this.Flag = flag;
            this.Name = name;
            this.WireGuard = wireguard;
            this.SS2 = ss2;
            this.OpenVPN = openvpn;
            this.IKE = ike;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // between the null check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
