/*
 * Binding converter between decimal values and their text. A null value is shown as "0". When text
 * is read back, empty text counts as "0" and text that does not parse yields 0.
 */
using System;
using Xamarin.Forms;


namespace BrimeRel.Converters
{
    public class DecimalConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null) return "0";
            return ((decimal)value).ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string v = value as string;
            if (string.IsNullOrEmpty(v))
            {
                v = "0";
            }

            decimal d;
            // The parse uses the current thread culture, so whether "1.5" or "1,5" is accepted
            // depends on the device locale.
            if (decimal.TryParse(v, out d))
            {
                return d;
            }
            return 0;
        }
    }
}
