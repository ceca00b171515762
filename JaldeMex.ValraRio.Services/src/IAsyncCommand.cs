/*
 * Pairs an ICommand with an awaitable ExecuteAsync taking a contravariant T, plus a CanExecute
 * check.
 */
using System.Threading.Tasks;
using System.Windows.Input;

namespace JaldeMex.ValraRio.Services
{
    public interface IAsyncCommand<in T> : IRaiseCanExecuteChanged
    {
        ICommand Command { get; }

        Task ExecuteAsync(T obj);
        bool CanExecute(object obj);
    }
}
