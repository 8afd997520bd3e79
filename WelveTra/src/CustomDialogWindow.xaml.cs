/*
 * Message window that acts either as a yes/no question or, when dialog is false, as a notice with
 * only a Close button.
 */
using System.Windows;
using System.Windows.Input;

namespace WelveTra
{
    public partial class CustomDialogWindow : Window
    {
        public CustomDialogWindow(string caption, string message, bool dialog)
        {
            InitializeComponent();
            tbMessageBoxCaption.Text = caption;
            tbMessageBoxMessage.Text = message;

            // With dialog true the buttons keep the visibility set in markup.
            if (!dialog)
            {
                btnMessageBoxClose.Visibility = Visibility.Visible;
                btnMessageBoxNo.Visibility = Visibility.Collapsed;
                btnMessageBoxYes.Visibility = Visibility.Collapsed;
            }
        }

        private void btnMessageBoxNo_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog closes it and becomes
            // ShowDialog's return value.
            this.DialogResult = false;
        }

        /// <summary>
        /// Closes without setting DialogResult, unlike the Yes and No buttons.
        /// </summary>
        private void imgMessageBoxCancel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void btnMessageBoxYes_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void btnMessageBoxClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
