/*
 * Two one-way WPF value converters. One passes the converter parameter through when the bound
 * value is true and gives null otherwise. The other looks up an application resource whose key is
 * the bound string. Neither converts back.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Acars.Views.Converters
{
    /// <summary>
    /// Convert a value to another value where condition is true/false.
    /// </summary>
    public sealed class BooleanToValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // A null value counts as false, and a non-null value that is not a bool throws
            // InvalidCastException at the cast. For example, true with parameter "Red" gives
            // "Red", and false gives null.
            return value != null && (bool)value ? parameter : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class FindResourceFromString : IValueConverter
    {
        public object Convert(object value,
            Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null) return null;
            // FindResource throws when no resource has that key, and a value that is not a string
            // fails the cast.
            return Application.Current.FindResource((string)value);
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
