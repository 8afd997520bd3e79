/*
 * Event handlers for the main window: license-key entry boxes, links, switching between the login,
 * status and settings panels, the light/dark theme pair, the settings check boxes, combo-box
 * drop-down behaviour, a timed tooltip and an update check over a local named pipe. Setting
 * changes are handed to SaveDataChanges as a numeric code, always in the same on/off pairs (10/11
 * for the theme, 6/7 for stealth mode, 8/9 for server-list auto-update). The theme handlers share
 * the current_theme field so each switch replaces the previous one. The update check runs its pipe
 * work on a pool thread and returns to the UI thread through the dispatcher before touching any
 * window.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Resources;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;



namespace WelveTra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs before the text box sees the key, so setting e.Handled here suppresses the box's
        /// own handling; the handler serves both license-key parts, taking the box from sender.
        /// </summary>
        private void KeyBox_PreviewKeyDown2(object sender, KeyEventArgs e)
        {
            TextBox box = sender as TextBox;
            if (box == null)
                return;

            // обработка shift + tab в полях ввода лицензионного номера
            if (e.Key == Key.Tab && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                // Shift+Tab is intercepted and sent through MoveFocusToPrevious instead of the
                // default focus traversal.
                MoveFocusToPrevious(box);
                e.Handled = true;
                return;
            }

            // Обработка клавиши backspace в блоках ввода лицензионного номера
            if (e.Key == Key.Back && box.CaretIndex == 0)
            {
                // Backspace with the caret at the very start jumps back to the previous box, so
                // the user can keep deleting across the two parts as if they were one field.
                MoveFocusToPrevious(box);
                e.Handled = true;
                return;
            }

            /// обработка клавиши Backspace для полей ввода лицензионного номера
            if (e.Key == Key.Back && box.Text.Length == 0)
            {
                // An empty box always has its caret at index 0, so in practice the branch above
                // catches this case first.
                MoveFocusToPrevious(box);
                e.Handled = true;
                return;
            }

            /// вставка лицензионного номера в поля ввода лицензионного номера через clipboard
            if (e.Key == Key.V && ((int)Keyboard.Modifiers & (int)ModifierKeys.Control) == (int)ModifierKeys.Control)
            {
                // The check tests only the Control bit, so Ctrl+Shift+V also qualifies; if the
                // clipboard text does not match, e.Handled stays false and the box performs its
                // normal paste.
                if (Clipboard.ContainsText())
                {
                    // получить текст из буфера обмена
                    string clip = Clipboard.GetText().Trim();

                    // проверить, что бы строка содержала 2 части
                    string[] parts = clip.Split('-');
                    // Only exactly one dash is accepted: "ABCD-1234" gives two parts and fills
                    // both boxes with "ABCD" and "1234", while "A-B-C" (three parts) or "ABCD"
                    // (one part) fall through to the ordinary paste.
                    if (parts.Length == 2)
                    {
                        // проверить, что бы строки отделенные разделителем не были пустыми
                        if (parts.All(p => !string.IsNullOrWhiteSpace(p)))
                        {
                            // вставить фрагменты в поля лицензионного ключа
                            KeyBox1.Text = parts[0];
                            KeyBox2.Text = parts[1];
                                    
                            // Marking the key handled stops the default paste from also inserting
                            // the whole clipboard string into the focused box.
                            e.Handled = true;
                        }
                    }
                }
            }
        }

        private void GetLicenseKeyLink_Click(object sender, RoutedEventArgs e)
        {
            NavigatetoUrl(forgot_password_url);
            e.Handled = true;
        }

        private void ReportProblemLink_Click(object sender, RoutedEventArgs e)
        {
            NavigatetoUrl(report_problem_url);
            e.Handled = true;
        }

        /// <summary>
        /// Exactly one of the three panels is visible after each of these navigation handlers.
        /// </summary>
        private void HomeButton_Click(object sender, RoutedEventArgs e)
        {
            SettingsPanel.Visibility = Visibility.Collapsed;
            StatusPanel.Visibility = Visibility.Visible;
            LoginPanel.Visibility = Visibility.Collapsed;
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            LoginPanel.Visibility = Visibility.Collapsed;
            StatusPanel.Visibility = Visibility.Collapsed;
            SettingsPanel.Visibility = Visibility.Visible;
        }

        private void CircleButton_Click(object sender, RoutedEventArgs e)
        {
            NavigatetoUrl(report_problem_url);
        }
        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            // Logout runs before the login panel is shown.
            Logout();
             
            SettingsPanel.Visibility = Visibility.Collapsed;
            StatusPanel.Visibility = Visibility.Collapsed;
            LoginPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Clicking the light-theme label toggles: when light is not selected (its Off glyph
        /// visible) it selects light and shows the dark pair as off; otherwise it switches to dark.
        /// </summary>
        private void TextBlock5_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (RadioButtonOff1.Visibility == Visibility.Visible)
            {
                RadioButtonOff1.Visibility = Visibility.Collapsed;
                RadioButtonOn1.Visibility = Visibility.Visible;

                RadioButtonOn2.Visibility = Visibility.Collapsed;
                RadioButtonOff2.Visibility = Visibility.Visible;

                ChangeTheme(true);
            }
            else
            {
                RadioButtonOn1.Visibility = Visibility.Collapsed;
                RadioButtonOff1.Visibility = Visibility.Visible;

                RadioButtonOff2.Visibility = Visibility.Collapsed;
                RadioButtonOn2.Visibility = Visibility.Visible;

                ChangeTheme(false);
            }
        }

        /// <summary>
        /// Mirror of the handler above for the dark-theme label, so clicking either label always
        /// flips the pair and keeps exactly one On glyph visible.
        /// </summary>
        private void TextBlock6_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (RadioButtonOff2.Visibility == Visibility.Visible)
            {
                RadioButtonOn1.Visibility = Visibility.Collapsed;
                RadioButtonOff1.Visibility = Visibility.Visible;

                RadioButtonOff2.Visibility = Visibility.Collapsed;
                RadioButtonOn2.Visibility = Visibility.Visible;

                ChangeTheme(false);
            }
            else
            {
                RadioButtonOff1.Visibility = Visibility.Collapsed;
                RadioButtonOn1.Visibility = Visibility.Visible;

                RadioButtonOn2.Visibility = Visibility.Collapsed;
                RadioButtonOff2.Visibility = Visibility.Visible;

                ChangeTheme(true);
            }
        }

        /// <summary>
        /// Loads LightTheme.xaml or DarkTheme.xaml from the application's own assembly through a
        /// pack URI, swaps the matching logo, records the choice with SaveDataChanges (10 for
        /// light, 11 for dark) and merges the new dictionary into the application resources.
        /// </summary>
        private void ChangeTheme(bool light)
        {
            ResourceDictionary dict;

            if (light==true)
            {
                dict = new ResourceDictionary();

                System.Uri resourceLocater = new System.Uri("pack://application:,,,/WelveTra;component/LightTheme.xaml", System.UriKind.Absolute);

                dict.Source = resourceLocater;

                DarkThemeLogo.Visibility = Visibility.Collapsed;
                LightThemeLogo.Visibility = Visibility.Visible;

                SaveDataChanges(10);

            }
            else
            {
                dict = new ResourceDictionary();

                System.Uri resourceLocater = new System.Uri("pack://application:,,,/WelveTra;component/DarkTheme.xaml", System.UriKind.Absolute);

                dict.Source = resourceLocater;

                LightThemeLogo.Visibility = Visibility.Collapsed;
                DarkThemeLogo.Visibility = Visibility.Visible;

                SaveDataChanges(11);
            }

            if (current_theme != null)
            {
                // The previous theme was added to MergedDictionaries, so it is removed from there
                // and only the most recent switch stays merged over the start-up theme.
                Application.Current.Resources.MergedDictionaries.Remove(current_theme);
            }

            // The reference is kept so the next call can find and remove this dictionary; WPF
            // resolves duplicate keys from the last merged dictionary, so adding last lets the new
            // theme override the start-up one.
            current_theme = dict;
            Application.Current.Resources.MergedDictionaries.Add(dict);
        }

        /// <summary>
        /// Flips stealth mode from its label; unchecking saves code 6 and checking saves code 7.
        /// </summary>
        private void TextBlock4_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (StealthModeChK.IsChecked.Value)
            {
                StealthModeChK.IsChecked = false;
                SaveDataChanges(6);
            }
            else
            {
                StealthModeChK.IsChecked = true;
                SaveDataChanges(7);
            }
        }

        /// <summary>
        /// The first click on the grid opens the backup drop-down; while it is open, only clicks
        /// that land between 0 and 45 units below the combo box's top edge close it, so clicks
        /// further down, in the list, leave it open.
        /// </summary>
        private void Grid2_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if(BackupVPNCB.IsDropDownOpen==false)
            {
                BackupVPNCB.IsDropDownOpen = true; 
            }
            else
            {
                var position = e.GetPosition(BackupVPNCB);

                if ((position.Y <= 45) && (position.Y >= 0))
                {
                    BackupVPNCB.IsDropDownOpen = false;
                }
             }

        }

        /// <summary>
        /// Same open/close rule as the handler above, applied to the default combo box.
        /// </summary>
        private void Grid1_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DefaultVPNCB.IsDropDownOpen == false)
            {
                DefaultVPNCB.IsDropDownOpen = true;
            }
            else
            {
                var position = e.GetPosition(DefaultVPNCB);

                if ((position.Y <= 45) && (position.Y >= 0))
                {
                    DefaultVPNCB.IsDropDownOpen = false;
                }
            }
        }

        /// <summary>
        /// Same open/close rule, applied to the location combo box.
        /// </summary>
        private void Grid0_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (LocationCB.IsDropDownOpen == false)
            {
                LocationCB.IsDropDownOpen = true;
            }
            else
            {
                var position = e.GetPosition(LocationCB);

                if ((position.Y <= 45) && (position.Y >= 0))
                {
                    LocationCB.IsDropDownOpen = false;
                }
            }
        }

        private void RadioButtonOn1_Click(object sender, RoutedEventArgs e)
        {
            
        }

        /// <summary>
        /// Clicking the light option's Off glyph selects light; the On glyphs have empty click
        /// handlers, so clicking an already-selected option changes nothing.
        /// </summary>
        private void RadioButtonOff1_Click(object sender, RoutedEventArgs e)
        {
            RadioButtonOff1.Visibility = Visibility.Collapsed;
            RadioButtonOn1.Visibility = Visibility.Visible;

            RadioButtonOn2.Visibility = Visibility.Collapsed;
            RadioButtonOff2.Visibility = Visibility.Visible;

            ChangeTheme(true);

        }

        /// <summary>
        /// Clicking the dark option's Off glyph selects dark, the reverse of the handler above.
        /// </summary>
        private void RadioButtonOff2_Click(object sender, RoutedEventArgs e)
        {
            RadioButtonOn1.Visibility = Visibility.Collapsed;
            RadioButtonOff1.Visibility = Visibility.Visible;

            RadioButtonOff2.Visibility = Visibility.Collapsed;
            RadioButtonOn2.Visibility = Visibility.Visible;

            ChangeTheme(false);
        }

        private void RadioButtonOn2_Click(object sender, RoutedEventArgs e)
        {
           
        }

        private void LocationCB_DropDownClosed(object sender, EventArgs e)
        {
            // The selection_changed flag is cleared each time the location list closes.
            selection_changed = false;
        }

        private void LocationCB_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            
        }

        /// <summary>
        /// While the list is closed the wheel event is marked handled so the combo box does not act
        /// on it; once open, the wheel scrolls the list as usual.
        /// </summary>
        private void BackupVPNCB_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (BackupVPNCB.IsDropDownOpen == false)
            {
                e.Handled = true;
            }
        }

        private void DefaultVPNCB_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (DefaultVPNCB.IsDropDownOpen == false)
            {
                e.Handled = true;
            }
        }

        private void LocationCB_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (LocationCB.IsDropDownOpen == false)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Checking the auto-update box saves code 9 and unchecking saves code 8.
        /// </summary>
        private void AutoUpdateServerListChk_Checked(object sender, RoutedEventArgs e)
        {
            SaveDataChanges(9);
        }

        private void AutoUpdateServerListChk_Unchecked(object sender, RoutedEventArgs e)
        {
            SaveDataChanges(8);
        }

        /// <summary>
        /// Clicking the label flips the check box and saves the matching code directly.
        /// </summary>
        private void TextBlock7_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (AutoUpdateServerListChk.IsChecked.Value)
            {
                AutoUpdateServerListChk.IsChecked = false;
                SaveDataChanges(8);
            }
            else
            {
                AutoUpdateServerListChk.IsChecked = true;
                SaveDataChanges(9);
            }
        }

        /// <summary>
        /// Opens the stealth-mode tooltip anchored to its panel and starts a one-shot timer; the
        /// timer stops itself in its Tick, so the tooltip closes after 5 seconds and the timer does
        /// not fire again.
        /// </summary>
        private void CircleButton2_Click(object sender, RoutedEventArgs e)
        {
            if (StealthToolTip != null)
            {
                StealthToolTip.PlacementTarget = StealthModePanel; 
                StealthToolTip.IsOpen = true;

                var timer = new System.Windows.Threading.DispatcherTimer();
                timer.Interval = TimeSpan.FromSeconds(5);
                timer.Tick += (s, args) =>
                {
                    StealthToolTip.IsOpen = false;
                    timer.Stop();
                };
                timer.Start();
            }
        }

        private void ReportProblem_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Same five-second tooltip as the circle button, opened by clicking the stealth-mode panel
        /// itself.
        /// </summary>
        private void StealthModePanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (StealthToolTip != null)
            {
                StealthToolTip.PlacementTarget = StealthModePanel;
                StealthToolTip.IsOpen = true;

                var timer = new System.Windows.Threading.DispatcherTimer();
                timer.Interval = TimeSpan.FromSeconds(5);
                timer.Tick += (s, args) =>
                {
                    StealthToolTip.IsOpen = false;
                    timer.Stop();
                };
                timer.Start();
            }
        }

        private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            NavigatetoUrl(site_url);
            e.Handled = true;
        }


        /// <summary>
        /// The handler is async void because WPF event handlers must return void;
        /// TryToConnectAsync(false) is awaited so the UI thread stays responsive.
        /// </summary>
        private async void ToggleButtonOff_Click(object sender, RoutedEventArgs e)
        {
            await TryToConnectAsync(false);
        }

        /// <summary>
        /// The overlay is shown before the dialog and hidden from its Closed event, so it covers
        /// the main window exactly while the changelog is open; ShowDialog blocks here until the
        /// dialog closes.
        /// </summary>
        private void ShowChangelogWindow(string version, string infoVersion)
        {
            ShadowOverlay.Visibility = Visibility.Visible;
            ChangelogWindow cw = new ChangelogWindow(version, infoVersion)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            cw.Closed += (s, e) =>
            {
                ShadowOverlay.Visibility = Visibility.Collapsed;
            };
            cw.ShowDialog();
        }

        /// <summary>
        /// Sends command 50 to the local "dpvpnpipe" pipe on a pool thread and hands any reply
        /// whose cmd is above 50 to ProcessUpdateResponse on the UI thread; replies with cmd 50 or
        /// lower, empty replies and nulls are ignored.
        /// </summary>
        public async Task CheckForUpdateThreadAsync()
        {
            await Task.Run(() =>
            {
                try
                {
                    using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", "dpvpnpipe", PipeDirection.InOut))
                    {
                        string command = "{\"cmd\":50}";
                        log.LogWrite("Sending a command: " + command + "\n");
                        // Connect waits at most the timeout field for the pipe server and throws
                        // if it is not reached, which lands in the catch below.
                        pipeClient.Connect(timeout);
                        // Message read mode can only be set once the pipe is connected, so this
                        // line must stay after Connect.
                        pipeClient.ReadMode = PipeTransmissionMode.Message;

                        last_command_result = "";
                        byte[] messageBuffer = Encoding.Default.GetBytes(command);
                        pipeClient.Write(messageBuffer, 0, messageBuffer.Length);

                        // ReadMessage returns the server's reply bytes, which are decoded as UTF-8
                        // even though the request was encoded with Encoding.Default.
                        byte[] messageBytes = ReadMessage(pipeClient);
                        string result = Encoding.UTF8.GetString(messageBytes);

                        log.LogWrite("Command result: " + result + "\n");

                        if (result != "")
                        {
                            dynamic jsonResult = JsonConvert.DeserializeObject(result);

                            // For example a reply {"cmd":51,"msg":"..."} passes this test and
                            // results in ProcessUpdateResponse(51, "..."); a reply without "msg"
                            // passes an empty string.
                            if (jsonResult != null && jsonResult["cmd"] > 50)
                            {
                                int cmd = (int)jsonResult["cmd"];
                                string msg = jsonResult.ContainsKey("msg") ? jsonResult["msg"] : "";
                                // Dispatcher.Invoke is needed because the code runs on a pool
                                // thread and WPF controls may only be touched from the UI thread.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    ProcessUpdateResponse(cmd, msg);
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, such as a pipe timeout or unparsable JSON, is reported in an
                    // info window, again marshalled to the UI thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ShowInfoWindow("Error checking update: " + ex.Message, "");
                    });
                }
            });
        }
    }
}
