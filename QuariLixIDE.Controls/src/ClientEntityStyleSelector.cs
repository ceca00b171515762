/*
 * Picks a row style for a client entity from its edit state, falling back first to an error style
 * and then to a default style.
 */
using JaldeMex.ValraRio.Services;
using System.Windows;
using System.Windows.Controls;

namespace JaldeMex.ValraRio.Controls
{
    public class ClientEntityStyleSelector : StyleSelector
    {
        public Style DefaultStyle { get; set; }

        public Style InEditStyle { get; set; }

        public Style DeletedStyle { get; set; }

        public Style ErrorStyle { get; set; }

        public override Style SelectStyle(object item, DependencyObject container)
        {
            var ide = item as IClientEntity;

            if (ide != null)
            {
                // Added, modified and deleted entities get their edit styles even if they carry an
                // error; the error code is checked only for the other states.
                switch (ide.EditState)
                {
                    case EditState.Added:
                    case EditState.Modified:
                    case EditState.ExplicitModified:
                        return InEditStyle;
                    case EditState.Deleted:
                        return DeletedStyle;
                    default:
                        if (((SCADASystem.IEntity)ide).Error.ErrorCode != SCADASystem.ErrorCode.Empty)
                        {
                            return ErrorStyle;
                        }
                        break;
                }
            }
            // Items that are not IClientEntity also get DefaultStyle.
            return DefaultStyle;
        }
    }
}
