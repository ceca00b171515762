/*
 * Changes what the Return key does in the grid: while the current cell is editing it commits the
 * edit, otherwise it activates the row, and with no current cell it does nothing. All other keys
 * keep the base commands.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace JaldeMex.ValraRio.Controls
{
    internal class ReturnCommitEditKeyboardCommandProvider : DefaultKeyboardCommandProvider
    {
        private readonly GridViewDataControl dataControl;

        public ReturnCommitEditKeyboardCommandProvider(GridViewDataControl dataControl)
            : base(dataControl)
        {
            this.dataControl = dataControl;
        }

        public override IEnumerable<ICommand> ProvideCommandsForKey(Key key)
        {
            var commands = base.ProvideCommandsForKey(key).ToList();

            if (key == Key.Return)
            {
                // The default Return commands are discarded first, so only the command chosen
                // below runs.
                commands.Clear();
                if (dataControl.CurrentCell != null)
                {
                    if (dataControl.CurrentCell.IsInEditMode)
                    {
                        commands.Add(RadGridViewCommands.CommitEdit);
                    }
                    else
                    {
                        commands.Add(RadGridViewCommands.ActivateRow);
                    }
                }
            }

            return commands;
        }
    }
}
