using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using JaldeMex.Common.Util;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// The transform converter.
    /// </summary>
    internal sealed class TransformConverter : MultiValueConverterBase<TransformConverter>
    {
        /// <summary>
        /// Converts the values core.
        /// </summary>
        /// <param name="values">The values.</param>
        /// <param name="targetType">The targetType of the view.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>
        /// A converted object
        /// </returns>
        protected override object ConvertCore(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A binding that has not resolved yet passes UnsetValue; returning it lets WPF fall
            // back instead of throwing on the casts below.
            if (values.Any(v => v == DependencyProperty.UnsetValue))
            {
                return DependencyProperty.UnsetValue;
            }

            // Expects a Transform first, then either a Point or a Size as the second value.
            Transform transform = (Transform)values[0];

            object result;
            if (values[1] is Point)
            {
                System.Windows.Point p = (System.Windows.Point)values[1];
                result = transform.Transform(p);
            }
            else
            {
                // A Size is treated as a rectangle anchored at the origin, so the result is the
                // size of the transformed bounding box. For example, a 90 degree rotation of
                // 100x50 gives 50x100.
                Rect r = new Rect(new Point(0, 0), (Size)values[1]);
                result = transform.TransformBounds(r).Size;
            }
            // The converter parameter names a property on the result, such as "X" on a Point or
            // "Width" on a Size, and is read through reflection.
            return result.GetType().GetProperty((string)parameter).GetValue(result);
        }
    }
}
