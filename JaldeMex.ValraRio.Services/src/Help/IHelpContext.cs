namespace JaldeMex.ValraRio.Services.Help
{
    /// <summary>
    /// Provides a help link.
    /// </summary>
    public interface IHelpContext
    {
        /// <summary>
        /// The link text to show for help in this context.
        /// </summary>
        string HelpLink { get; }
    }
}
