using System;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// Tags that associate application items with UI elements of the application.
    /// </summary>
    [Flags]
    public enum Tags
    {
        /// <summary>
        /// Each tag is one bit, so an item can carry several at once; Primary and Group1 together
        /// give 0x5.
        /// </summary>
        Primary        = 0x1,
        Secondary      = 0x2,
        Group1         = 0x4,
        Group2         = 0x8,
        Group3         = 0x10,
        Group4         = 0x20
    }

    /// <summary>
    /// The Application Item interface.
    /// </summary>
    public interface IApplicationItem
    {
        /// <summary>
        /// Gets the command name associated with this application item.
        /// </summary>
        string CommandName { get; }

        /// <summary>
        /// The set of tags that associates this Application Item with various
        /// UI elements of the Application.
        /// </summary>
        Tags Tags { get; }
    }
}
