/*
 * Shows the filter step bound to a FilterViewModel supplied by the caller, and limits input so
 * date pickers take no typed text and number boxes take only digits.
 */
using PstMergeApp.ViewModels;
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace PstMergeApp.Views
{
    /// <summary>
    /// Interaction logic for FilterPage.xaml
    /// </summary>
    public partial class FilterPage : UserControl
    {
        public FilterPage(FilterViewModel vm)
        {
            InitializeComponent();
            // Assign the ViewModel as DataContext
            this.DataContext = vm;
        }
        /// <summary>
        /// Every key but Tab is swallowed, so dates come only from the calendar while focus can
        /// still move on.
        /// </summary>
        private void DatePicker_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Allow only the Tab key
            if (e.Key != Key.Tab)
            {
                e.Handled = true; // Block other typing
            }
        }
        private void NumberOnlyTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled rejects the keystroke, so "7" passes and "-" or "." is dropped.
            e.Handled = !Regex.IsMatch(e.Text, @"^[0-9]+$");
        }

        // Prevent pasting non numeric text
        private void NumberOnlyTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Non-text data, or text such as "12a" with any non-digit, cancels the whole paste.
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                String text = (String)e.DataObject.GetData(typeof(String));
                if (!Regex.IsMatch(text, @"^[0-9]+$")) e.CancelCommand( );
            }
            else e.CancelCommand( );
        }
    }
}
