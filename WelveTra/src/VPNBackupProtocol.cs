/*
 * Wraps a single protocol name as a bindable value whose Protocol setter raises PropertyChanged
 * only when the name actually changes.
 */
using System.ComponentModel;


namespace WelveTra
{
    public class VPNBackupProtocol : INotifyPropertyChanged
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
        public VPNBackupProtocol(string protocol)
        {
            this.Protocol = protocol;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // The local copy keeps a concurrent unsubscribe from nulling the delegate between the
            // check and the call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
