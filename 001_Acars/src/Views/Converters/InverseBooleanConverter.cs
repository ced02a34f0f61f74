/*
 * Negates a bound boolean for bindings whose target property is itself a bool; only the forward
 * direction is implemented.
 */
using System;
using System.Windows.Data;

namespace Acars.Views.Converters
{
    [ValueConversion(typeof(bool), typeof(bool))]
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Any other target type is rejected here, including a nullable bool, whose type
            // differs from typeof(bool). A null or non-bool value then fails the cast below.
            if (targetType != typeof(bool))
                throw new InvalidOperationException("The target must be a boolean");

            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
