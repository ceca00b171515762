using Torleren.Platform.Tasks;

namespace JaldeMex.Graphics.Editor
{
    /// <summary>A listener for GraphicEditor commands raised by other applications.</summary>
    internal interface ICommandListener
    {
        /// <summary>Start listening for commands.</summary>
        /// <returns>A <see cref="ITask" /> to track when the listener has started.</returns>
        ITask Start();

        /// <summary>Stop listening for commands.</summary>
        /// <returns>A <see cref="ITask" /> to track when the listener has stopped.</returns>
        ITask Stop();
    }
}
