/*
 * Maps true to Visible and everything else, including null or non-bool values, to Collapsed.
 * Converting back gives true only for Visible, so Hidden also becomes false.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace PstMergeApp.Converters
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (value is bool b && b) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is Visibility v && v == Visibility.Visible;
        }
    }

}
