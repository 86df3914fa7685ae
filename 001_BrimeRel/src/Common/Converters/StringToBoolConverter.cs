/*
 * Maps text to a flag. Null, empty, or a non-string value gives false, and anything else,
 * whitespace included, gives true.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace BrimeRel.Converters
{
    /// <summary>A text is true when it is not empty.</summary>
    public class StringToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // as yields null for a non-string, so a bound number reads false instead of throwing.
            return !string.IsNullOrEmpty(value as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
