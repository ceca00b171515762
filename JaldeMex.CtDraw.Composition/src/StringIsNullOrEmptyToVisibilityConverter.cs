/*
 * Maps a bound value to Visibility. A null or empty string collapses the element, and any other
 * string shows it.
 */
namespace JaldeMex.CtDraw.Composition
{
    using System;
    using System.Globalization;
    using System.Windows;
    using JaldeMex.Common.Util;

    /// <summary>
    /// String Is Null Or Empty -> Collapsed Converter
    /// </summary>
    public class StringIsNullOrEmptyToVisibilityConverter : ValueConverterBase<StringIsNullOrEmptyToVisibilityConverter>
    {
        protected override object ConvertCore(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The as cast yields null for a value that is not a string, so such values also
            // collapse.
            string s = value as string;
            return string.IsNullOrEmpty(s) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
