/*
 * Adds shortcuts that show a notification dialog from a message or an exception, and always runs
 * the dialog call on a single-threaded apartment thread.
 */
using System.Threading;
using JaldeMex.Common.DialogService;
using JaldeMex.Common.Util;
using JaldeMex.Common.ThrowHelper;

namespace JaldeMex.ValraRio.Services
{
    public static class NotificationHelper
    {
        public static void DisplayNotificationDialog(this IDialogService dialogService, string message, string title)
        {
            ThrowHelper.ThrowIfArgumentNull(message, nameof(message));
            ThrowHelper.ThrowIfArgumentNull(title, nameof(title));

            var parameters = new NotificationDialogParameters
            {
                Title = title,
                Text = message
            };

            // Skip STA thread creation if this thread is already STA
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                dialogService.DisplayNotificationDialog(parameters);
                return;
            }

            // From a non-STA thread, a temporary STA thread makes the dialog call, and Join blocks
            // the caller until that call returns, so the method is synchronous on either path.
            var thread = new Thread(() => dialogService.DisplayNotificationDialog(parameters));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
        }

        public static void DisplayNotificationDialog(this IDialogService dialogService, System.Exception ex, string title)
        {
            // GetDisplayMessage must not return null here, because the string overload throws when
            // the message is null.
            dialogService.DisplayNotificationDialog(ex.GetDisplayMessage(), title);
        }
    }
}
