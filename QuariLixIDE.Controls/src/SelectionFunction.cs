/*
 * Grid aggregate that reports whether any item in a group is selected; Telerik calls the static
 * method named by AggregateMethodName on ExtensionMethodsType.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using Telerik.Windows.Data;

namespace JaldeMex.ValraRio.Controls
{
    public class SelectionFunction : EnumerableAggregateFunction
    {
        protected override string AggregateMethodName
        {
            get { return "AnySelected"; }
        }

        protected override Type ExtensionMethodsType
        {
            get { return typeof(Aggregates); }
        }

        public static class Aggregates
        {
            public static bool AnySelected<TSource>(IEnumerable<TSource> items)
            {
                // Items that are not DynamicObject are skipped, and an empty group gives false.
                return items.OfType<DynamicObject>().Any(i => i.GetValue<bool>("IsSelected"));
            }
        }
    }
}
