/*
 * Maps a boolean binding value to a font weight: true gives bold, and anything else, including
 * null, gives normal. Converting back reports whether the weight is bold.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace JaldeMex.Asb.Deployment.Configurator.Common
{
    public class BoolToBoldFontWeightConverter : BaseConverter, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value != null && value.Equals(true)) ? FontWeights.Bold : FontWeights.Normal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((FontWeight)value).Equals(FontWeights.Bold);
        }
    }
}
