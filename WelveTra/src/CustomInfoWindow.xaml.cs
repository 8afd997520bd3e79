/*
 * Simple information window showing a caption and a message, closed by its OK button.
 */
using System.Windows;

namespace WelveTra
{
    public partial class CustomInfoWindow : Window
    {
        public CustomInfoWindow(string caption, string message)
        {
            InitializeComponent();
            tbMessageBoxCaption.Text = caption;
            tbMessageBoxMessage.Text = message;
        }

        private void btnMessageBoxOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
