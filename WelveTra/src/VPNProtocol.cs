/*
 * Bindable holder for one protocol name; setting Protocol to a different string notifies
 * listeners, while an equal string is ignored.
 */
using System.ComponentModel;


namespace WelveTra
{
    public class VPNProtocol : INotifyPropertyChanged
    {
        private string protocol;
        public string Protocol
        {
            get { return protocol; }
            set
            {
                if (protocol == value) return;
                protocol = value; OnPropertyChanged("Protocol");
            }
        }
        /// <summary>
        /// The constructor assigns through the setter, yet nothing can be subscribed at that point,
        /// so no event is seen.
        /// </summary>
        public VPNProtocol(string protocol)
        {
            this.Protocol = protocol;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
