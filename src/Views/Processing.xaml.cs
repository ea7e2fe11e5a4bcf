/*
 * Window that only loads its markup, with no logic of its own.
 */
using System.Windows;

namespace PstMergeApp.Views
{
    /// <summary>
    /// Interaction logic for Processing.xaml
    /// </summary>
    public partial class Processing : Window
    {
        public Processing()
        {
            InitializeComponent();
        }
    }
}
