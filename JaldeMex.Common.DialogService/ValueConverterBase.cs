using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace JaldeMex.Common.Util
{
    /// <summary>Base of one-way value converters that XAML can use as a markup extension ({local:MyConverter}).</summary>
    public abstract class ValueConverterBase<T> : MarkupExtension, IValueConverter where T : class, new()
    {
        private static T instance;

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return instance ?? (instance = new T());
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConvertCore(value, targetType, parameter, culture);
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        protected abstract object ConvertCore(object value, Type targetType, object parameter, CultureInfo culture);
    }
}
