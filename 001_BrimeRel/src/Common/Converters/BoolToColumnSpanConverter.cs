/*
 * Binding converter that turns a boolean into a grid column span: true gives a span of 2 columns
 * and false gives 1. Converting back is not supported.
 */
using BrimeRel.Models;
using System;
using System.Globalization;
using Xamarin.Forms;

namespace BrimeRel.Converters
{
   public class BoolToColumnSpanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {

            return (bool)value ? 2 : 1;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
