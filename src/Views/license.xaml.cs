/*
 * Activates the tool either with a typed key or with a license file, chosen by two radio buttons,
 * and can also produce a request file to send to support. Both activation paths build a
 * LicenseController from the tool's id and name, show its response text on failure, and offer a
 * restart on success. A restart launches a hidden command shell that waits two seconds and then
 * starts this same executable, and the current process then ends. The radio handlers switch which
 * input is editable, so only the chosen path's field and browse button are active.
 */
using LicenseApi;
using PstMergeApp.ToolDetails;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace PstMergeApp.Views
{
    /// <summary>
    /// Interaction logic for License.xaml
    /// </summary>
    public partial class License : Window
    {
        public License()
        {
            InitializeComponent( );
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close( );
        }
        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The key path runs only when the online radio button is checked, and any other
                // state falls through to the file path.
                if (radiobuttonOnline.IsChecked == true)
                {
                    // Trimming means a key made only of spaces counts as empty and stops here.
                    string licensekey = tbLicenseKey.Text.Trim( );
                    if (string.IsNullOrEmpty(licensekey))
                    {
                        MessageBox.Show("Please select a valid file path.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }


                    var license = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
                    string resp = string.Empty;
                    // resp is passed by reference and holds the message that is shown when
                    // activation returns false.
                    if (!license.ActivateLicenseByKey(licensekey, CToolDetails.ModuleId, ref resp))
                    {
                        MessageBox.Show(resp);
                        return;
                    }

                    var result = MessageBox.Show("License activated successfully.\n\nDo you want to restart the application now?", CToolDetails.ToolTile, MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (result == MessageBoxResult.Yes)
                    {
                        // Restart process
                        string exePath = Environment.ProcessPath;
                        int currentPid = Process.GetCurrentProcess( ).Id;

                        // The shell runs timeout for two seconds, then start with an empty window
                        // title, so the quoted executable path is read as the program and not as
                        // the title.
                        var psi = new ProcessStartInfo
                        {
                            FileName = "cmd.exe",
                            Arguments = $"/C timeout /t 2 /nobreak > nul && start \"\" \"{exePath}\"",
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            WindowStyle = ProcessWindowStyle.Hidden
                        };

                        Process.Start(psi);

                        // Shutdown asks WPF to end the app, and Environment.Exit then ends the
                        // process at once with code 0, leaving the delayed shell to launch a fresh
                        // instance.
                        Application.Current.Shutdown( );
                        Environment.Exit(0);
                    }
                }
                else
                {
                    string licensepath = LicenseFilePathTextBox.Text.Trim( );

                    // The file must exist on disk, so a typed path that does not resolve is
                    // rejected before any activation call.
                    if (string.IsNullOrEmpty(licensepath) || !File.Exists(licensepath))
                    {
                        MessageBox.Show("Please select a valid file path.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }



                    var license = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
                    string resp = string.Empty;
                    // This follows the key path: failure shows resp, and success offers the same
                    // delayed restart.
                    if (!license.ActivateLicense(licensepath, ref resp))
                    {
                        MessageBox.Show(resp);
                        return;
                    }

                    var result = MessageBox.Show("License activated successfully.\n\nDo you want to restart the application now?", CToolDetails.ToolTile, MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (result == MessageBoxResult.Yes)
                    {
                        // Restart process
                        string exePath = Environment.ProcessPath;
                        int currentPid = Process.GetCurrentProcess( ).Id;

                        var psi = new ProcessStartInfo
                        {
                            FileName = "cmd.exe",
                            Arguments = $"/C timeout /t 2 /nobreak > nul && start \"\" \"{exePath}\"",
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            WindowStyle = ProcessWindowStyle.Hidden
                        };

                        Process.Start(psi);

                        Application.Current.Shutdown( );
                        Environment.Exit(0);
                    }
                }




            }
            catch (Exception ex)
            {

            }


        }

        private void BrowseLicenseFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "License Files (*.lic)|*.lic|All Files (*.*)|*.*",
                Title = "Select License File"
            };

            // ShowDialog returns true only when the user picks a file, so cancelling leaves the
            // current path untouched.
            if (dlg.ShowDialog( ) == true)
            {
                LicenseFilePathTextBox.Text = dlg.FileName;
            }
        }
        private void GenerateFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var license = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);

                // Prepare subscription request
                var request = new SubscriptionRequestModel
                {
                    ModuleIndex = CToolDetails.ModuleId,
                    ModelName = CToolDetails.ModuleName,
                    pricingType = PricingType.Trail
                };
                // The request lists one subscription, this tool's module with trial pricing, and
                // the call's result is shown so the user can pass it to support.
                var subscriptionList = new List<SubscriptionRequestModel> { request };

                // Generate encoded license request
                var generatedFile = license.GenerateCustomLicenceRequest(subscriptionList);

                MessageBox.Show("Please share this file wihe our support team: "+ generatedFile, CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                 
            }
            catch(Exception exe)
            {

            }
        }

        private void radiobuttonOffline_Checked(object sender, RoutedEventArgs e)
        {
            if (radiobuttonOffline.IsChecked == true)
            {
                // Checked can fire while InitializeComponent is still wiring the window, before
                // later controls are assigned, so each field is null-checked before offline mode
                // leaves only the file path and browse button usable.
                if (tbLicenseKey != null)
                    tbLicenseKey.IsReadOnly = true;
                if (LicenseFilePathTextBox != null)
                    LicenseFilePathTextBox.IsReadOnly = false;
                if (btnBrowseLicenseFile != null)
                    btnBrowseLicenseFile.IsEnabled = true;
            }
        }

        /// <summary>
        /// This mirrors the offline handler: only the key box stays editable and browsing is
        /// disabled.
        /// </summary>
        private void radiobuttonOnline_Checked(object sender, RoutedEventArgs e)
        {
            if (radiobuttonOnline.IsChecked == true)
            {
                if (tbLicenseKey != null)
                    tbLicenseKey.IsReadOnly = false;
                if (LicenseFilePathTextBox != null)
                    LicenseFilePathTextBox.IsReadOnly = true;
                if (btnBrowseLicenseFile != null)
                    btnBrowseLicenseFile.IsEnabled = false; 
            }
        }
    }
}
