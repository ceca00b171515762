/*
 * Maps an ErrorCountState to a themed background brush taken from application resources.
 * Calculating and NotCompiled share the warning brush, IsCompiled maps to the success brush and
 * HasErrors to the failed brush. A missing resource gives a null brush, and any other state value
 * throws NotSupportedException. Converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace JaldeMex.ValraRio.Controls
{
    [ValueConversion(typeof(ErrorCountState), typeof(Brush))]
    public class ErrorCountStateToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Brush brush = null;
            // Unboxing cast: a null value throws NullReferenceException and a boxed value of
            // another type throws InvalidCastException.
            switch ((ErrorCountState)value)
            {
                case ErrorCountState.Calculating:
                case ErrorCountState.NotCompiled:
                    brush = Application.Current.TryFindResource("Information.Warning.Background") as Brush;
                    break;
                case ErrorCountState.IsCompiled:
                    brush = Application.Current.TryFindResource("Information.Success.Background") as Brush;
                    break;
                case ErrorCountState.HasErrors:
                    brush = Application.Current.TryFindResource("Information.Failed.Background") as Brush;
                    break;
                default:
                    throw new NotSupportedException();
            }

            return brush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
