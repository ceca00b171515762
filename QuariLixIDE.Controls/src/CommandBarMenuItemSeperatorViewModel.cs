namespace JaldeMex.ValraRio.Controls
{
    using ArchestrA.Visualization.Controls;

    /// <summary>
    /// The view model for a command bar MenuItem seperator.
    /// </summary>
    public class CommandBarMenuItemSeperatorViewModel : ViewModelBase
    {
    }
}
