/*
 * Page bound to a ViewViewModel. After it is placed in a window, it reads MainViewModel from that
 * window to choose whether the merge or the join strategy panel is shown. A toggle handler opens
 * PasswordWindow and writes the outcome into the view model.
 */
using PstMergeApp.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace PstMergeApp.Views
{
    /// <summary>
    /// Interaction logic for ViewPage.xaml
    /// </summary>
    /// 
    public partial class ViewPage : UserControl
    {
        public ViewPage(ViewViewModel viewViewModel)
        {
            InitializeComponent();
            DataContext = viewViewModel;
            // The mode lookup waits for Loaded because Window.GetWindow returns null until the
            // control sits inside a window.
            Loaded += ViewPage_Loaded;
        }

        /// <summary>
        /// When neither merge nor join mode is set, the merge panel is shown. If the window's
        /// DataContext is not a MainViewModel, both panels keep their markup visibility.
        /// </summary>
        private void ViewPage_Loaded(object sender, RoutedEventArgs e)
        {
            var mainViewModel = Window.GetWindow(this)?.DataContext as MainViewModel;
            if (mainViewModel != null)
            {
                if (mainViewModel.IsMergeMode)
                {
                    MergeStrategyPanel.Visibility = Visibility.Visible;
                    JoinStrategyPanel.Visibility = Visibility.Collapsed;
                }
                else if (mainViewModel.IsJoinMode)
                {
                    MergeStrategyPanel.Visibility = Visibility.Collapsed;
                    JoinStrategyPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    MergeStrategyPanel.Visibility = Visibility.Visible;
                    JoinStrategyPanel.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// A confirmed dialog stores the password and sets SetPasswordToPst. Cancelling clears the
        /// flag, and if the sender is a CheckBox it is unchecked so the box agrees with the flag.
        /// </summary>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as ViewViewModel;
            if (viewModel != null)
            {
                var passwordWindow = new PasswordWindow
                {
                    Owner = Window.GetWindow(this)
                };

                bool? result = passwordWindow.ShowDialog();

                if (result == true)
                {
                    viewModel.PstPassword = passwordWindow.EnteredPassword;
                    viewModel.SetPasswordToPst = true;
                }
                else
                {
                    viewModel.SetPasswordToPst = false;
                    if (sender is CheckBox cb)
                        cb.IsChecked = false;
                }
            }
        }
    }
}
