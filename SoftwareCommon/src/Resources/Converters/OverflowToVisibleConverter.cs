/*
 * Multi-binding converter that shows an element only when the first value (the extent) is larger
 * than the second (the viewport size). For example, 500 against 300 gives Visible, while 300
 * against 300 gives Collapsed.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace SoftwareCommon.Resources.Converters;

public class OverflowToVisibleConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (values.Length != 2)
        {
            throw new ArgumentException("The number of values must be 2");
        }

        // Both values must be boxed doubles; an int or any non-double value throws here instead of
        // being converted.
        if (values[0] is not double originalExtent || values[1] is not double viewportSize)
        {
            throw new ArgumentException("The values must be double");
        }

        return originalExtent > viewportSize ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The conversion works one way only, so every reverse conversion throws.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new InvalidOperationException($"{nameof(OverflowToVisibleConverter)} can only be used to convert object to Visibility, not the other way round.");
    }
}
