/*
 * Plain holder for a filter's operator, comparison value and case-sensitivity flag, with no logic
 * of its own.
 */
using Telerik.Windows.Data;

namespace JaldeMex.ValraRio.Controls
{
    internal class FilterDescriptorProxy
    {
        public FilterOperator Operator { get; set; }
        public object Value { get; set; }
        public bool IsCaseSensitive { get; set; }
    }
}
