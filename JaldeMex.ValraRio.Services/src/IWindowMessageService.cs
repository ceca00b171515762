using System.Threading.Tasks;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// The service interface for the Window message manager.
    /// </summary>
    public interface IWindowMessageService
    {
        /// <summary>
        /// Draw shutdown message.
        /// </summary>
        uint ShutdownDrawMessage { get; }
        /// <summary>
        /// Draw can close message.
        /// </summary>
        uint CanCloseDrawMessage { get; }

        /// <summary>
        /// Draw Can Pack message.
        /// </summary>
        uint CanPackDrawMessage { get; }
        /// <summary>
        /// The post message.
        /// </summary>
        /// <param name="type">
        /// The type of application to post a message to.
        /// </param>
        /// <param name="msg">
        /// The identifier of the message.
        /// </param>
        /// <param name="wparam">
        /// The wparam parameter.
        /// </param>
        /// <param name="lparam">
        /// The lparam parameter.
        /// </param>
        /// <returns>
        /// True if the message was posted successfully, False otherwise.
        /// </returns>
        bool PostMessage(AppWindowType type, uint msg, uint wparam, int lparam);

        /// <summary>
        /// Sends a message to open Windows applications applications.
        /// </summary>
        /// <param name="type">
        /// The type of application to send a message to.
        /// </param>
        /// <param name="msg">
        /// The message identifier.
        /// </param>
        /// <param name="wparam">
        /// The WPARAM parameter of the message.
        /// </param>
        /// <param name="lparam">
        /// The LPARAM parameter of the message.
        /// </param>
        /// <returns>
        /// A Task whose result is the WPARAM value of the message.  This will be equivalent to
        /// the return value of the call to the SendMessage Win32 API function.
        /// </returns>
        Task<int> SendMessageAsync(AppWindowType type, uint msg, uint wparam, int lparam);
    }
}
