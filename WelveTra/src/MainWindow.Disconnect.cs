using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using System.Security.Principal;
using System.Net.Http;
using System.Media;
using System.Web;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using System.Windows.Threading;
using Newtonsoft.Json.Converters;

namespace WelveTra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns before the disconnect finishes; the task is not awaited, so an exception from
        /// DisconnectAsync never reaches the caller. DisconnectAsync is queued on the UI thread,
        /// since it updates controls.
        /// </summary>
        public void Disconnect()
        {
            // Run DisconnectAsync in a fire-and-forget manner
            Dispatcher.BeginInvoke(new Action(async () => await DisconnectAsync()));
        }
    }
}
