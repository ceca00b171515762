/*
 * Chooses an item's style from a list of type-to-style rows, using DefaultStyle when no row fits.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace JaldeMex.ValraRio.Controls
{
    public class TypeStyleSelector : StyleSelector
    {
        public TypeStyleSelector()
        {
            TypeStyles = new List<TypeStyleSelectorRow>();
        }

        /// <summary>
        /// Only TypeStyleSelectorRow entries in this list are read; any other objects are skipped.
        /// </summary>
        public IList TypeStyles { get; set; }

        public Style DefaultStyle { get; set; }

        public override Style SelectStyle(object item, DependencyObject container)
        {
            // return style
            if (item != null)
            {
                var itemType = item.GetType();
                // The match is on the exact runtime type, so subclasses do not use a base type's
                // row; with duplicate types the first row wins.
                var selection = TypeStyles.OfType<TypeStyleSelectorRow>().FirstOrDefault(ts => ts.Type == itemType);
                // A matched row with a null Style also falls back to DefaultStyle.
                var style = selection?.Style;

                return style ?? DefaultStyle;
            }

            return DefaultStyle;
        }
    }

    public class TypeStyleSelectorRow
    {
        public Style Style { get; set; }

        public System.Type Type { get; set; }
    }
}
