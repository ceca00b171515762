/*
 * Exposes one shared CommandUIProvider over the Resources resource manager, created once when the
 * class is initialized.
 */
namespace JaldeMex.ValraRio.Controls
{
    public static class ControlsModule
    {
        private static readonly ICommandUIProvider uiProvider = new CommandUIProvider(Resources.ResourceManager, typeof(CommandManagerService).Assembly);

        public static ICommandUIProvider UIProvider { get { return uiProvider; } }
    }
}
