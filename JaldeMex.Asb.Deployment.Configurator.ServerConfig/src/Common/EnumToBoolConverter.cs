using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace JaldeMex.Asb.Deployment.Configurator.Common
{
    public class EnumToBoolConverter : BaseConverter, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter names the enum member that maps to true.
            if (!(parameter is string enumString) || value is null)
            {
                return DependencyProperty.UnsetValue;
            }

            // Undefined values, such as unnamed flag combinations, yield UnsetValue rather than
            // false.
            if (!Enum.IsDefined(value.GetType(), value))
            {
                return DependencyProperty.UnsetValue;
            }

            // Enum.Parse throws if the parameter names no member.
            return Enum.Parse(value.GetType(), enumString).Equals(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(parameter is string enumString) || value is null)
            {
                return DependencyProperty.UnsetValue;
            }

            // Only true selects the member named by the parameter; false (another button of the
            // group was selected) leaves the source as it is.
            return value.Equals(true) ? Enum.Parse(targetType, enumString) : Binding.DoNothing;
        }
    }
}
