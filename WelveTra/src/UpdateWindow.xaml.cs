/*
 * A Yes/No dialog whose buttons set both UserAcceptedUpdate and DialogResult before closing, so a
 * caller of ShowDialog can read either one. Closing it any other way leaves UserAcceptedUpdate at
 * its initial false.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelveTra
{
    /// <summary>
    /// Interaction logic for UpdateWindow.xaml
    /// </summary>
    public partial class UpdateWindow : Window
    {
        public bool UserAcceptedUpdate { get; private set; } = false;

        public UpdateWindow()
        {
            InitializeComponent();
        }

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            UserAcceptedUpdate = true;
            this.DialogResult = true;
            this.Close();
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            UserAcceptedUpdate = false;
            this.DialogResult = false;
            this.Close();
        }
    }
}
