using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace JaldeMex.Common.Util
{
    /// <summary>Base of one-way multi-value converters that XAML can use as a markup extension.</summary>
    public abstract class MultiValueConverterBase<T> : MarkupExtension, IMultiValueConverter where T : class, new()
    {
        private static T instance;

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return instance ?? (instance = new T());
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return ConvertCore(values, targetType, parameter, culture);
        }

        public virtual object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        protected abstract object ConvertCore(object[] values, Type targetType, object parameter, CultureInfo culture);
    }
}
