using System;
using System.Globalization;
using System.Windows.Data;


namespace SoftwareCommon.Resources.Converters;

public class ScientificNotationConverter : IValueConverter {
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) {
        int precision = 2; // Default precision
        // Only a string holding an integer changes the precision.
        if (parameter is string precisionParam && int.TryParse(precisionParam, out int parsedPrecision)) {
            precision = parsedPrecision;
        }

        if (value == null) {
            return string.Empty;
        }

        double number = System.Convert.ToDouble(value);

        // Check for zero
        if (number == 0) {
            return "0";
        }

        // Abs keeps Log10 defined for negatives; zero returns early because Log10(0) is negative
        // infinity. Example: 12345 at precision 2 gives exponent 4, mantissa 1.2345, shown as
        // "1.23e4".
        int exponent = (int)Math.Floor(Math.Log10(Math.Abs(number)));
        double mantissa = number / Math.Pow(10, exponent);
        // Zeros are trimmed only after the culture's decimal separator, so a value that rounds up
        // to 10 at precision 0 stays "10".
        string Trim(string text) => precision > 0 ? text.TrimEnd('0').TrimEnd(culture.NumberFormat.NumberDecimalSeparator.ToCharArray()) : text;

        // Handle numbers that don't need scientific notation (magnitude between 1 and 10)
        if (exponent == 0) {
            return Trim(number.ToString($"F{precision}", culture));
        }

        return $"{Trim(mantissa.ToString($"F{precision}", culture))}e{exponent}";
    }


    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) {
        throw new NotSupportedException();
    }
}
