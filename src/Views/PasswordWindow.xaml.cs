/*
 * Modal dialog that asks for a new password twice. It exposes the password only after both entries
 * agree, and the view page uses it when password protection of the output is switched on.
 */
using System.Windows;
using PstMergeApp.ToolDetails;

namespace PstMergeApp.Views
{
    public partial class PasswordWindow : Window
    {
        public string EnteredPassword { get; private set; } = string.Empty;

        public PasswordWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rejects an empty or whitespace-only first entry, then requires an exact match with the
        /// confirmation. The password is kept as typed, spaces included. EnteredPassword is set
        /// only on success, and setting DialogResult closes the dialog with true.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            string pwd = txtPassword.Password;
            string confirm = txtConfirmPassword.Password;

            if (string.IsNullOrWhiteSpace(pwd))
            {
                MessageBox.Show("Please Fill the password", CToolDetails.ToolTile,
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (pwd != confirm)
            {
                MessageBox.Show("Password and confirm password do not match.", CToolDetails.ToolTile,
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            EnteredPassword = pwd;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
