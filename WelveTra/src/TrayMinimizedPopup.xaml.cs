/*
 * A small non-modal notice window shown near the tray on minimize; its close button closes it, and
 * the tray behavior also closes it from a timer.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelveTra
{
    /// <summary>
    /// Interaction logic for TrayMinimizedPopup.xaml
    /// </summary>
    public partial class TrayMinimizedPopup : Window
    {
        public TrayMinimizedPopup()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
