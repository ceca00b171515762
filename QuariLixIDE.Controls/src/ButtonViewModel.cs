/*
 * Pairs an ICommand with its command UI description, for a plain button inside a command group.
 */
using System.Windows.Input;

namespace JaldeMex.ValraRio.Controls
{
    public class ButtonViewModel : CommandUIViewModel
    {
        public ButtonViewModel(ICommand command, ICommandUI commandUI)
            : base(commandUI)
        {
            Command = command;
        }

        public ICommand Command { get; private set; }
    }
}
