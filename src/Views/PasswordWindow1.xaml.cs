/*
 * Modal prompt for the password of one named file, owned by the main window. It returns whatever
 * was typed, empty included, with no check.
 */
using System.Windows;

namespace PstMergeApp.Views
{
    public partial class PasswordWindow1 : Window
    {
        public string Password { get; private set; } = string.Empty;

        public PasswordWindow1(string fileName)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            FileNameText.Text = fileName;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Password is captured before DialogResult is set, so the caller can read it as soon
            // as ShowDialog returns true.
            Password = PstPasswordBox.Password;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
