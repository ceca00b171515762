/*
 * Negates a bound double to produce an offset; null or non-double input, NaN and both infinities
 * give 0, and converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace JaldeMex.CtDraw.Composition
{
    public class DrawerOffsetConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double current = (value as double?) ?? 0;

            if (double.IsInfinity(current) || double.IsNaN(current))
            {
                current = 0;
            }

            // For example, 250 becomes -250.
            return 0 - current;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
