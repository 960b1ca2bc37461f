/*
 * Turns a number into a proportional star grid size for bindings, and a grid size back into its
 * bare number.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace FenroMex.Converters
{
    public class NumberToGridLengthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Throws unless value is a boxed double.
            return new GridLength((double)value, GridUnitType.Star);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((GridLength)value).Value;
        }
    }
}
