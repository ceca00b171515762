namespace JaldeMex.Asb.Deployment.Configurator.Common
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;

    /// <summary>
    /// A control that represents the indicator of wizard steps
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.StyleCop.CSharp.OrderingRules", "SA1201:ElementsMustAppearInTheCorrectOrder", Justification = "Break class into multiple self-contained regions for readability")]
    public class WizardStepsIndicator : ItemsControl
    {
        private static DependencyProperty progressProperty;

        /// <summary>
        /// Out-of-range values are clamped to 0..100 rather than rejected, so the converter can
        /// always treat Progress as a percentage.
        /// </summary>
        private static object CoerceProgress(DependencyObject target, object value)
        {
            int progress = (int)value;
            if (progress < 0)
            {
                progress = 0;
            }
            else if (progress > 100)
            {
                progress = 100;
            }

            return progress;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline", Justification = "Can't override metadata in field initializer")]
        static WizardStepsIndicator()
        {
            WizardStepsIndicator.progressProperty = DependencyProperty.Register(
                "Progress",
                typeof(int),
                typeof(WizardStepsIndicator),
                new FrameworkPropertyMetadata(0, null, CoerceProgress));
            // Without this override the control would not pick up its own default style and
            // template from the theme.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(WizardStepsIndicator),
                new FrameworkPropertyMetadata(typeof(WizardStepsIndicator)));
        }

        /// <summary>
        /// Gets or sets the progress of the indicator.
        /// A value in the range from 0 to 100.
        /// </summary>
        public int Progress
        {
            get { return (int)this.GetValue(WizardStepsIndicator.progressProperty); }
            set { this.SetValue(WizardStepsIndicator.progressProperty, value); }
        }
    }
    #region IsProgressedConverter

    /// <summary>
    /// Converter to determine if gives WizardStepsIndicator item is progressed.
    /// </summary>
    /// <remarks>
    /// The converter takes two objects:
    /// [0] - container of the item, the type of this object is ContentPresenter
    /// [1] - value of Progress property of the WizardStepsIndicator
    /// the converter treats csonverter parameter as boolean with default value - false
    /// the converter returns Visiblity.Visible/Collapsed based on parameters values and why is the differense between Progress and number of items 
    /// (this extra value is needed as the task to be preformed at the last step is not completed and a user still needs a feedback for this progress)
    /// </remarks>
    public class IsProgressedConverter : BaseConverter, IMultiValueConverter
    {
        /// <summary>
        /// Converts values.
        /// </summary>
        /// <param name="values">The values.</param>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>
        /// A converted value.
        /// </returns>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any other binding input, such as an unset Progress or a container not yet generated,
            // hides the item instead of throwing.
            if (values == null || !(values[0] is ContentPresenter) || !(values[1] is int))
            {
                return Visibility.Collapsed;
            }

            // A non-null parameter must read as "True" or "False" or the call throws; no parameter
            // means false.
            bool extraStep = (parameter != null) ? System.Convert.ToBoolean(parameter.ToString(), System.Globalization.CultureInfo.InvariantCulture) : false;
            ContentPresenter itemContainer = values[0] as ContentPresenter;
            int progress = (int)values[1];

            // The container must belong to an ItemsControl whose templated parent is a
            // WizardStepsIndicator with items, otherwise the lines below dereference null.
            ItemsControl itemsControl = ItemsControl.ItemsControlFromItemContainer(itemContainer);
            int indexOfItem = itemsControl.ItemContainerGenerator.IndexFromContainer(itemContainer);
            if (extraStep)
            {
                // With the parameter true, each item counts as one step further along, so with 4
                // items and Progress 50 only index 0 (now 25) is shown. This marks the step still
                // in progress as well as the finished ones.
                indexOfItem++;
            }

            WizardStepsIndicator indicator = itemsControl.TemplatedParent as WizardStepsIndicator;

            // Each item is visible once its share of the whole strip falls below Progress. With 4
            // items and Progress 50, indexes 0 and 1 give 0 and 25 and are shown, while index 2
            // gives 50 and is not. The cast truncates, so with 3 items index 1 gives 33.
            if ((int)(((double)indexOfItem / (double)indicator.Items.Count) * 100) < progress)
            {
                return Visibility.Visible;
            }
            else
            {
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Converts A value back to multiple source values.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="targetTypes">The target types.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>
        /// Array of converted values.
        /// </returns>
        /// <exception cref="System.NotSupportedException"></exception>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    #endregion
}
