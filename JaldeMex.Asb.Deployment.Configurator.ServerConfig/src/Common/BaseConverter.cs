/*
 * Lets derived value converters be used directly as XAML markup extensions by returning the
 * instance itself.
 */
using System;
using System.Windows.Markup;

namespace JaldeMex.Asb.Deployment.Configurator.Common
{
    public abstract class BaseConverter : MarkupExtension
    {
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
