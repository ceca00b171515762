/*
 * Maps a bool to one of two configurable Visibility values for WPF bindings, and maps it back.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace JaldeMex.ValraRio.Controls
{
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class BoolToConfigurableVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Both properties default to Visibility.Visible, the enum's zero value, when not set.
        /// </summary>
        public Visibility IfTrueThen { get; set; }

        public Visibility IfFalseThen { get; set; }

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool targetValue = false;
            // Null or any non-bool input counts as false and yields IfFalseThen.
            if (value is bool)
            {
                targetValue = (bool)value;
            }
            return targetValue ? IfTrueThen : IfFalseThen;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Visibility)
            {
                // Only Visible maps back to true, whatever IfTrueThen holds; Hidden and Collapsed
                // give false.
                return (((Visibility)value) == Visibility.Visible);
            }
            return false;
        }

        #endregion
    }
}
