/*
 * Fills an about window with the tool's title, name and version and its home, sales and support
 * links from CToolDetails, and opens any clicked hyperlink outside the app.
 */
using PstMergeApp.ToolDetails;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Diagnostics;

namespace PstMergeApp.Views
{
    /// <summary>
    /// Interaction logic for aboutus.xaml
    /// </summary>
    public partial class aboutus : Window
    {
        public aboutus()
        {
            InitializeComponent();
            
            this.Title=CToolDetails.ToolTile;
            this.ToolName.Text = CToolDetails.ToolName + " v" + CToolDetails.ToolVersion;
            this.tbHome.Text = CToolDetails.HomeLink;
            saleslink.Text = CToolDetails.SalesLink;
            supportlink.Text = CToolDetails.SupportLink;

        }
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the shell open the link's address in the default browser, and
            // marking the event handled stops it from routing further.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close( );
        }
    }
}
