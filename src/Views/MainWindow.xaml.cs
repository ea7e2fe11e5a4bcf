/*
 * Runs the main window: it creates the MainViewModel, gives it the navigation frame, and turns
 * each change of the view model's CurrentStep into navigation to the matching page. At startup it
 * queries the license status, hides the activate and buy buttons when licensed, and passes the
 * status to the view model. Other handlers open the web links, the help popup and the license
 * window, generate a request file, and ask for confirmation before the window closes.
 */
using LicenseApi;
using PstMergeApp.ToolDetails;
using PstMergeApp.ViewModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PstMergeApp.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// This is the single view model shared with the pages, and it holds the files, folder
        /// selection and per-step view models that NavigateToStep passes on.
        /// </summary>
        private MainViewModel _mainViewModel;

        public MainWindow()
        {
            InitializeComponent( );
            this.Title = CToolDetails.ToolTile;
            _mainViewModel = new MainViewModel();
            this.DataContext = _mainViewModel;
            // The view model keeps a reference to the same Frame that NavigateToStep navigates.
            _mainViewModel.NavigationFrame = NavigationFrame;
            // Only CurrentStep changes trigger navigation, and other property notifications are
            // ignored.
            _mainViewModel.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(MainViewModel.CurrentStep))
                    NavigateToStep(_mainViewModel.CurrentStep);
            };
            if (this.DataContext is MainViewModel viewModel)
            {
                // Set NavigationFrame in MainViewModel
                _mainViewModel.NavigationFrame = NavigationFrame;

                // Subscribe to current step changes
                viewModel.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == nameof(viewModel.CurrentStep))
                        NavigateToStep(viewModel.CurrentStep);
                };
            }
            LicenseApi.LicenseController licenseController = new LicenseApi.LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
            // The buttons are hidden here when the status query with 150000 reports Licensed, but
            // the later query with 15 sets them again in every branch, so that query decides the
            // final visibility.
            if (licenseController.GetLicenceStatus(150000) == LicenseApi.ToolVersion.Licensed)
            {
                btnActivate.Visibility = System.Windows.Visibility.Collapsed;
                btnBuynow.Visibility = System.Windows.Visibility.Collapsed;
            }
            var status = licenseController.GetLicenceStatus(15);
            // Licensed hides the buttons, Trial shows them, and any other status shows them and is
            // passed to the view model as Exipred.
            if (status == LicenseApi.ToolVersion.Licensed)
            {
                btnActivate.Visibility = System.Windows.Visibility.Collapsed;
                btnBuynow.Visibility = System.Windows.Visibility.Collapsed;
                _mainViewModel?.SetVersionStatus(LicenseApi.ToolVersion.Licensed);
            }
            else if (status == LicenseApi.ToolVersion.Trial)
            {
                btnActivate.Visibility = System.Windows.Visibility.Visible;
                btnBuynow.Visibility = System.Windows.Visibility.Visible;
                _mainViewModel?.SetVersionStatus(LicenseApi.ToolVersion.Trial);
            }
            else
            {
                btnActivate.Visibility = System.Windows.Visibility.Visible;
                btnBuynow.Visibility = System.Windows.Visibility.Visible;
                _mainViewModel?.SetVersionStatus(LicenseApi.ToolVersion.Exipred);
            }


        }


        /// <summary>
        /// Only steps 2 and 3 navigate, and any other value does nothing here. Each page's view
        /// model is made once on the first visit and then reused, so its state survives moving
        /// between steps, while a fresh page object is built on every navigation.
        /// </summary>
        private void NavigateToStep(int currentStep)
        {
            switch (currentStep)
            {

                case 2:
                    // Step 2's view model gets the files, the folder-selection dictionary and the
                    // main view model, while step 3's gets the files and the main view model.
                    if (_mainViewModel.CurrentViewViewModel == null)
                        _mainViewModel.CurrentViewViewModel = new ViewViewModel(_mainViewModel.Files, _mainViewModel.m_dictForFolderSelection, _mainViewModel);
                    NavigationFrame.Navigate(new ViewPage(_mainViewModel.CurrentViewViewModel));
                    break;

                case 3:
                    if (_mainViewModel.CurrentFilterViewModel == null)
                        _mainViewModel.CurrentFilterViewModel = new FilterViewModel(_mainViewModel.Files, _mainViewModel);
                    NavigationFrame.Navigate(new FilterPage(_mainViewModel.CurrentFilterViewModel));
                    break;
            }
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Answering No sets Cancel and keeps the window open, while Yes lets the close go
                // ahead.
                if (MessageBox.Show("Are you sure you want to exit from the Application?", CToolDetails.ToolTile, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.No)
                {
                    e.Cancel = true;
                }

            }
            catch (Exception ex)
            {
                
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Close raises Window_Closing, so the exit confirmation still appears.
            this.Close( );
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {

            HelpPopup.IsOpen = true;
        }


        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string url = CToolDetails.BuyNowLink;
            // UseShellExecute hands the link to the shell, which opens it in the default browser,
            // and the contact, how-it-works and second buy links below do the same.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true  // Required to open default browser
            });
        }

        private void Contact_Click(object sender, RoutedEventArgs e)
        {
            string url = CToolDetails.ContactLink;
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true  // Required to open default browser
            });
        }

        private void HowtoWork_Click(object sender, RoutedEventArgs e)
        {
            string url = CToolDetails.HomeMainLink;
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true  // Required to open default browser
            });
        }

        private void btnGenerateRequestFile_Click(object sender, RoutedEventArgs e)
        {
            // The request holds one subscription, this tool's module with trial pricing, and
            // whatever GenerateCustomLicenceRequest returns is shown in the message for the user
            // to send to support.
            var license = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);

            // Prepare subscription request
            var request = new SubscriptionRequestModel
            {
                ModuleIndex = CToolDetails.ModuleId,
                ModelName = CToolDetails.ModuleName,
                pricingType = PricingType.Trail
            };
            var subscriptionList = new List<SubscriptionRequestModel> { request };

            // Generate encoded license request
            var generatedFile = license.GenerateCustomLicenceRequest(subscriptionList);

            MessageBox.Show("Please share this file with our customer support. \n" + generatedFile, CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                 
        }

        private void btnActivate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var window = new License( );
                // ShowDialog blocks until the license window closes, so the status read next
                // already reflects any activation made there.
                window.ShowDialog( );
                var license = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
                var status = license.GetLicenceStatus(150000);
                // Only a Licensed result hides the buttons, and any other status leaves them as
                // they were.
                if (status == LicenseApi.ToolVersion.Licensed)
                {
                    btnActivate.Visibility = System.Windows.Visibility.Collapsed;
                    btnBuynow.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
            }
        }

        private void btnActive_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This follows btnActivate_Click: it waits for the license window and then checks
                // the status again.
                var window = new License( );
                window.ShowDialog( );
                var license = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
                var status = license.GetLicenceStatus(150000);
                if (status == LicenseApi.ToolVersion.Licensed)
                {
                    btnActivate.Visibility = System.Windows.Visibility.Collapsed;
                    btnBuynow.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            { }
        }

        private void btnbuy_Click(object sender, RoutedEventArgs e)
        {
            // Opens the same buy link as Button_Click.
            string url = CToolDetails.BuyNowLink;
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true  // Required to open default browser
            });
        }
    }
}
