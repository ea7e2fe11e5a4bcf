/*
 * Commands for the About dialog. Three link commands each pass a target to OpenUrl, which hands it
 * to the shell. The close command calls the callback given by the dialog's owner and does nothing
 * when that callback is null.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;

namespace PstMergeApp.ViewModels
{
    public class AboutDialogViewModel
    {
        public ICommand OpenHomeCommand { get; }
        public ICommand ContactSalesCommand { get; }
        public ICommand ContactSupportCommand { get; }
        public ICommand CloseCommand { get; }

        public AboutDialogViewModel(Action closeAction)
        {
            OpenHomeCommand = new RelayCommand(_ => OpenUrl(""));
            ContactSalesCommand = new RelayCommand(_ => OpenUrl(""));
            ContactSupportCommand = new RelayCommand(_ => OpenUrl(""));
            CloseCommand = new RelayCommand(_ => closeAction?.Invoke());
        }

        private void OpenUrl(string url)
        {
            // UseShellExecute lets the shell open the target with its default handler instead of
            // starting it as a program.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
    }
}
