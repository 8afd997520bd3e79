/*
 * Adds two fixed retry settings to the main window class, an attempt cap and a delay.
 */
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Reflection.Metadata;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using static System.Net.Mime.MediaTypeNames;

namespace WelveTra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static readonly, so all windows share one value, which stays set after type load.
        /// </summary>
        private static readonly int MaxRetryAttempts = 3;
        /// <summary>
        /// In milliseconds, so 2000 means two seconds.
        /// </summary>
        private static readonly int RetryDelayMilliseconds = 2000;
    }
}
