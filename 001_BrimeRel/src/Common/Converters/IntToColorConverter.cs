using System;
using System.Globalization;
using Xamarin.Forms;
using BrimeRel.Models;

namespace BrimeRel.Converters
{
    /// <summary>A line or border colour code to its colour: ELineColor.DEGRADE (also a selected profile's border, 1) is
    /// the theme's ActiveColor, ELineColor.DEGRADE_WHITE white; any other code draws nothing.</summary>
    public class IntToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch ((int)value)
            {
                case ELineColor.DEGRADE:
                    return (Color)Application.Current.Resources["ActiveColor"];
                case ELineColor.DEGRADE_WHITE:
                    return Color.White;
                default:
                    return Color.Transparent;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
