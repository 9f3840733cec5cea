/*
 * WPF value converter that flips the sign of a double or int in both binding directions, and
 * returns null for any other value.
 */
using System;
using System.Windows.Data;

namespace SoftwareCommon.Resources.Converters;

public class NegateConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return Negate(value);
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return Negate(value);
    }

    private static object? Negate(object value)
    {
        if (value is double doubleValue)
        {
            return -doubleValue;
        }

        if (value is int intValue)
        {
            return -intValue;
        }

        // Any other type gives null rather than an error, including a boxed float, a long or null
        // itself.
        return null;
    }
}
