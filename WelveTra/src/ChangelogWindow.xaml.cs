/*
 * Shows a window telling the user the app was updated to infoVersion, followed by a fixed list of
 * changes, and closes on OK.
 */
using System.Windows;

namespace WelveTra
{
    public partial class ChangelogWindow : Window
    {
        public ChangelogWindow(string version, string infoVersion)
        {
            InitializeComponent();
            ChangelogText.Text = $"You are now updated to version: {infoVersion}\n\n" +
                               $"Changes:\n\n" +
                               $"1. Performance improvements\n" +
                               $"2. Bug fixes\n" +
                               $"3. Enhanced protection features\n";
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
