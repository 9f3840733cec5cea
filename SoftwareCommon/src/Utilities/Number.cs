/*
 * Checks number text typed by a user and returns a message ready to show, or null when the text is
 * acceptable. Plain parsing treats a comma and a dot alike as the decimal separator, and the
 * arithmetic variants also accept sums and differences such as 10+2.5-1. Validation parses the
 * text, then checks whole-number or decimal-place precision, then the optional inclusive range.
 * FormatBytes turns a byte count into a short size string.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SoftwareCommon.Utilities;

public static class Number
{
   public static string? Validate(string value, string unit, int precision, double? min = null, double? max = null,
      bool zeroAllowed = false)
   {
      return DoValidation(value, unit, precision, min, max, zeroAllowed);
   }

   public static string? ValidateArithmetic(string value, string unit, int precision, double? min = null, double? max = null,
      bool zeroAllowed = false)
   {
      return DoValidation(value, unit, precision, min, max, zeroAllowed, true);
   }

   /// <summary>
   /// The steps run in order: parse, integer check when precision is 0, precision, then range, and
   /// the first failing step's message is returned. Example: "1.0" with precision 0 parses as 1.0,
   /// but int.TryParse rejects it, giving "Value must be numeric." before the precision step runs.
   /// </summary>
   private static string? DoValidation(string value, string unit, int precision, double? min, double? max,
      bool zeroAllowed, bool arithmetic = false)
   {
      if (string.IsNullOrEmpty(value))
      {
         return "Value must be defined.";
      }

      var doubleValue = 0.0;

      if (arithmetic)
      {
         if (!TryParseDoubleArithmetic(value, out doubleValue))
         {
            return "Value must be numeric or include +/- operators.";
         }
      }
      else
      {
         if (!TryParseDouble(value, out doubleValue))
         {
            return "Value must be numeric.";
         }
      }

      if (arithmetic && precision == 0)
      {
         if (!TryParseIntArithmetic(value, out _))
         {
            return "Value must be numeric or include +/- operators.";
         }
      }
      else if (precision == 0 && !int.TryParse(value, out _))
      {
         return "Value must be numeric.";
      }

      // double.Epsilon is the smallest positive double, so this is in effect an exact comparison
      // with the rounded value. Example: "1.25" with precision 1 rounds to 1.2, differs by 0.05
      // and is rejected.
      if (Math.Abs(Math.Round(doubleValue, precision) - doubleValue) > double.Epsilon)
      {
         switch (precision)
         {
            case 0:
               return "Value must be a whole number.";
            case 1:
               return "Maximum precision of value is one digit after decimal point.";
            default:
               return $"Maximum precision of value is {precision} digits after decimal point.";
         }
      }

      // Only exact zero, positive or negative, counts here, and with zeroAllowed it skips the
      // range check entirely.
      var isZero = Math.Abs(doubleValue) < double.Epsilon;
      var checkRange = !(zeroAllowed && isZero);

      if (checkRange)
      {
         // Both bounds are inclusive, and the unit is appended without a space. Example: min 1,
         // max 10, unit mm and zeroAllowed set: "0" passes, while "0.5" yields "Value must be
         // between 1mm and 10mm or 0mm."
         if (min.HasValue && max.HasValue)
         {
            if (doubleValue < min || doubleValue > max)
            {
               var zeroText = zeroAllowed ? " or 0" + unit : "";
               return $"Value must be between {min}{unit} and {max}{unit}{zeroText}.";
            }
         }
         else if (min.HasValue && doubleValue < min)
         {
            var zeroText = zeroAllowed ? " or 0" + unit : "";
            return $"Value must be greater than {min}{unit}{zeroText}.";
         }
         else if (max.HasValue && doubleValue > max)
         {
            var zeroText = zeroAllowed ? " or 0" + unit : "";
            return $"Value must be less than {max}{unit}{zeroText}.";
         }
      }

      return null;
   }

   public static double ParseDouble(string value)
   {
      if (!TryParseDouble(value, out var convertedValue))
      {
         throw new ArgumentException("Value cannot be converted to double.");
      }

      return convertedValue;
   }

   public static bool TryParseDouble(string value, out double convertedValue)
   {
      // Every comma becomes a dot, so "1,5" reads as 1.5, but "1,000.5" becomes "1.000.5" and
      // fails. NumberStyles.Any also admits surrounding whitespace, a sign and an exponent.
      value = value.Replace(',', '.');
      return double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out convertedValue);
   }

   public static double ParseDoubleArithmetic(string value)
   {
      if (!TryParseDoubleArithmetic(value, out var convertedValue))
      {
         throw new ArgumentException("Value cannot be converted to double.");
      }

      return convertedValue;
   }

   public static bool TryParseDoubleArithmetic(string value, out double convertedValue)
   {
      convertedValue = 0.0;

      if (string.IsNullOrEmpty(value))
      {
         return false;
      }

      // Splitting before and after each + or - makes every sign its own part. Example: "-2+5"
      // gives -, 2, +, 5 and sums to 3, while "3--1" and "3+" are rejected by the checks below. An
      // exponent such as 1e-5 splits into 1e, -, 5 and fails to parse.
      var parts = Regex.Split(value, @"(?=[+-])|(?<=[+-])");
      parts = parts.Where(part => !string.IsNullOrWhiteSpace(part)).ToArray();

      for (var i = 0; i < parts.Length; i++)
      {
         var isSign = parts[i] is "+" or "-";
         var previousIsSign = i > 0 && parts[i - 1] is "+" or "-";

         if (isSign && previousIsSign)
         {
            return false;
         }

         if (isSign && i == parts.Length - 1)
         {
            return false;
         }

         if (!isSign)
         {
            if (!TryParseDouble(parts[i], out double currentValue))
            {
               return false;
            }

            // Only a minus directly before an operand negates it. A plus, or no sign at all,
            // leaves the operand positive.
            if (i > 0 && parts[i - 1] == "-")
            {
               currentValue = -currentValue;
            }

            // Summing in decimal keeps "0.1+0.2" at exactly 0.3, so the precision check passes.
            // Values beyond the decimal range, infinity and NaN make the text invalid.
            try
            {
               convertedValue = (double)((decimal)convertedValue + (decimal)currentValue);
            }
            catch (OverflowException)
            {
               return false;
            }
         }
      }

      return true;
   }

   public static int ParseIntArithmetic(string value)
   {
      if (!TryParseIntArithmetic(value, out var convertedValue))
      {
         throw new ArgumentException("Value cannot be converted to int.");
      }

      return convertedValue;
   }

   /// <summary>
   /// Uses the same splitting and sign rules as the double version, but each operand must pass
   /// int.TryParse, which reads with the current culture and accepts no comma or dot.
   /// </summary>
   public static bool TryParseIntArithmetic(string value, out int convertedValue)
   {
      convertedValue = 0;

      if (string.IsNullOrEmpty(value))
      {
         return false;
      }

      var parts = Regex.Split(value, @"(?=[+-])|(?<=[+-])");
      parts = parts.Where(part => !string.IsNullOrWhiteSpace(part)).ToArray();

      for (var i = 0; i < parts.Length; i++)
      {
         var isSign = parts[i] is "+" or "-";
         var previousIsSign = i > 0 && parts[i - 1] is "+" or "-";

         if (isSign && previousIsSign)
         {
            return false;
         }

         if (isSign && i == parts.Length - 1)
         {
            return false;
         }

         if (!isSign)
         {
            if (!int.TryParse(parts[i], out int currentValue))
            {
               return false;
            }

            if (i > 0 && parts[i - 1] == "-")
            {
               currentValue = -currentValue;
            }

            convertedValue += currentValue;
         }
      }

      return true;
   }

   /// <summary>
   /// The thresholds are powers of 1024 and at most one decimal is shown, so 1536 gives "1.5 KB"
   /// and 1048575 rounds to "1024 KB". Negative counts fall into the byte case.
   /// </summary>
   public static string FormatBytes(long bytes)
   {
      return bytes switch
      {
         < 1024 => $"{bytes} B",
         < 1048576 => $"{bytes / 1024.0:0.#} KB",
         < 1073741824 => $"{bytes / 1048576.0:0.#} MB",
         < 1099511627776 => $"{bytes / 1073741824.0:0.#} GB",
         _ => $"{bytes / 1099511627776.0:0.#} TB"
      };
   }
}
