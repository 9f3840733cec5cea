/*
 * Maps a boolean binding value to WPF Visibility and back; true shows the element, and anything
 * else falls back to a hidden state chosen by the converter parameter.
 */
using System;
using System.Windows;
using System.Windows.Data;

using Visibility = System.Windows.Visibility;


namespace SoftwareCommon.Resources.Converters;

public class TrueToVisibleConverter : IValueConverter {
    public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) {
        var falseDefaultVisibility = Visibility.Collapsed;
        // A parameter that is not a Visibility, such as a plain string, keeps Collapsed.
        if (parameter is Visibility parameterVisibility) {
            falseDefaultVisibility = parameterVisibility;
        }

        return value is bool valueAsBool && valueAsBool ? Visibility.Visible : falseDefaultVisibility;
    }
    

    public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) {
        if (value == null) {
            throw new Exception("Visibility cannot be null");
        }

        // Hidden and Collapsed both map back to false.
        return value is Visibility visibility && visibility == Visibility.Visible;
    }
}
