/*
 * Lets callers request a CanExecuteChanged notification, and IAsyncCommand extends this interface.
 */
namespace JaldeMex.ValraRio.Services
{
    public interface IRaiseCanExecuteChanged
    {
        void RaiseCanExecuteChanged();
    }
}
