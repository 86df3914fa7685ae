/*
 * Turns a list's selection-changed event arguments into the item selected, so a command bound to
 * the event receives the item itself.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace BrimeRel.Converters
{
    /// <summary>A list's selection event to the item selected.</summary>
    public class SelectedItemEventArgsToSelectedItemConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any other value type throws InvalidCastException, and a null value throws here. A
            // cleared selection yields null.
            return ((SelectedItemChangedEventArgs)value).SelectedItem;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
