/*
 * Code-behind for the merge page, with two handlers. A hyperlink handler opens the destination
 * held in the main window's MainViewModel in Windows Explorer. A wheel handler scrolls the page's
 * ScrollViewer directly. DestinationPath is read at click time, so the link always uses the main
 * view model's current value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PstMergeApp.ViewModels;
using PstMergeApp.Views;
using PstMergeApp.ToolDetails;

namespace PstMergeApp.Views
{
    /// <summary>
    /// Interaction logic for MergePage.xaml
    /// </summary>
    public partial class MergePage : UserControl
    {
        public MergePage()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Tests the path in a fixed order. An existing folder opens directly, and an existing file
        /// opens its folder with the file selected. Otherwise the parent folder opens if it exists:
        /// Out\result.pst not yet written, with Out present, opens Out. A blank path shows a
        /// warning, and nothing happens if the main window's DataContext is not a MainViewModel.
        /// </summary>
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var vm = Application.Current.MainWindow.DataContext as MainViewModel;
                if (vm != null)
                {
                    var path = vm.DestinationPath;

                    if (string.IsNullOrWhiteSpace(path))
                    {
                        MessageBox.Show("Destination path is empty.", CToolDetails.ToolTile,
                                        MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // If it's a folder → open folder
                    if (Directory.Exists(path))
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = path,
                            UseShellExecute = true
                        });
                    }

                    // If it's a file → open folder and highlight file
                    else if (File.Exists(path))
                    {
                        // The /select switch opens the containing folder with the file
                        // highlighted, and the quotes keep a path with spaces as one argument.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "explorer.exe",
                            Arguments = $"/select,\"{path}\"",
                            UseShellExecute = true
                        });
                    }

                    // If path invalid → open parent directory (optional)
                    else
                    {
                        var dir = Path.GetDirectoryName(path);
                        if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = dir,
                                UseShellExecute = true
                            });
                        }
                        else
                        {
                            MessageBox.Show("Path does not exist.",CToolDetails.ToolTile,
                                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to open destination path:\n" + ex.Message, CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scrollViewer = sender as ScrollViewer;

            if (scrollViewer != null)
            {
                // invert delta
                scrollViewer.ScrollToVerticalOffset(
                    scrollViewer.VerticalOffset - e.Delta
                );

                // Marking the preview event handled stops the ScrollViewer's own wheel handling,
                // so one notch scrolls once. A Delta of +120 at offset 500 gives 380.
                e.Handled = true;
            }
        }
    }
}
