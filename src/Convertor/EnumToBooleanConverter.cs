/*
 * Binds radio buttons to an enum: Convert checks the value's text against the parameter, and
 * ConvertBack parses the parameter into targetType only for a checked button.
 */
using System;
using System.Windows.Data;

namespace PstMergeApp.Convertor
{
    public class EnumToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value != null && value.ToString() == parameter.ToString();

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => (bool)value ? System.Enum.Parse(targetType, parameter.ToString()) : Binding.DoNothing;
    }

}
