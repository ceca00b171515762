using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using JetBrains.Annotations;
using JaldeMex.Common.RequestQueue;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    ///     Helper class to invoke UI modal actions on dedicated STA threads
    /// </summary>
    internal static class UIRequestHelper
    {
        /// <summary>
        /// Modal windows and message boxes use separate queues, so a message box can still be shown
        /// while a progress dialog occupies the modal queue.
        /// </summary>
        private static readonly IRequestQueue modalRequestQueue =
            RequestQueueManager.Instance.GetForegroundRequestQueue("UIRequestHelper - Modal Window");

        private static readonly IRequestQueue messageBoxRequestQueue =
            RequestQueueManager.Instance.GetForegroundRequestQueue("UIRequestHelper - MessageBox");
            
        /// <summary>
        ///     Invoke a UI modal action on a dedicated STA thread
        ///     This method will block until the action is completed
        /// </summary>
        /// <param name="modalAction">The UI modal action to run on a STA thread</param>
        public static void RunOnSTAThread([NotNull] this Action modalAction)
        {
            // This blocks the caller until the action finishes; calling it from a thread that the
            // queue's work is waiting on will deadlock.
            modalRequestQueue.QueueRequestAndWait(modalAction, CancellationToken.None);
        }

        /// <summary>
        ///     Invoke a UI modal function on a dedicated STA thread
        ///     This method will block until the function is completed
        /// </summary>
        /// <param name="modalFunction">The UI modal function to run on a STA thread</param>
        public static TResult RunOnSTAThread<TResult>([NotNull] this Func<TResult> modalFunction)
        {
            // The function's result is passed back to the caller, who blocks until the function
            // completes.
            return modalRequestQueue.QueueRequestAndWait(modalFunction, CancellationToken.None);
        }

        /// <summary>
        ///     Queue a UI modal action on a dedicated STA thread
        /// </summary>
        /// <param name="modalAction">The UI modal action to queue</param>
        /// <returns>A Task tracking the completion of queued UI modal action</returns>
        public static Task RunOnSTAThreadAsync([NotNull] this Action modalAction)
        {
            // The returned task finishes only when the action ends; for a modal dialog that is
            // when it closes, not when it opens.
            return modalRequestQueue.QueueRequest(modalAction, CancellationToken.None);
        }

        /// <summary>
        ///     Queue a UI modal function on a dedicated STA thread
        /// </summary>
        /// <param name="modalFunction">The UI modal function to queue</param>
        /// <returns>A Task tracking the completion of queued UI modal function</returns>
        public static Task<TResult> RunOnSTAThreadAsync<TResult>([NotNull] this Func<TResult> modalFunction)
        {
            // Both async overloads use the modal queue, so all queued modal requests run one after
            // another, never in parallel.
            return modalRequestQueue.QueueRequest(modalFunction, CancellationToken.None);
        }

        /// <summary>
        /// Displays a message box with specified text, caption, and style. And shows the message box as a modal dialog box
        /// describing the reason it could be shown or not
        /// </summary>
        /// <param name="owner">Handle of an owner window</param>
        /// <param name="text">The text to display in the message box</param>
        /// <param name="caption">The text to display in the title bar of the message box</param>
        /// <param name="buttons">One of the System.Windows.Forms.MessageBoxButtons values that specifies which buttons to display in the message box</param>
        /// <param name="icon">One of the System.Windows.Forms.MessageBoxIcon values that specifies which icon to display in the message box</param>
        /// <returns>One of the System.Windows.Forms.DialogResult values</returns>
        public static DialogResult ShowMessageBox(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // The message box runs on its own queue's thread and the caller waits for the user's
            // answer.
            try
            {
                // Marshal to the MessageBox request queue
                return messageBoxRequestQueue.QueueRequestAndWait(() =>
                {
                    // The owner is passed to MessageBox.Show as is, and the box shows from the
                    // message-box queue's thread.
                    return MessageBox.Show(owner, text, caption, buttons, icon);
                }, CancellationToken.None);
            }
            catch (Win32Exception)
            {
                // If another modal dialog box is already open, MessageBox will throw Win32Exception
                // And once exception has been throw any further call to MessageBox will fail too
                // Other than throwing the unknown exception, return a default result
                return DialogResult.Cancel;
            }
        }

        /// <summary>
        /// Displays a message box with specified text, caption, and style on a desktop with no owner window.
        /// </summary>
        /// <param name="text">The text to display in the message box</param>
        /// <param name="caption">The text to display in the title bar of the message box</param>
        /// <param name="buttons">One of the System.Windows.Forms.MessageBoxButtons values that specifies which buttons to display in the message box</param>
        /// <param name="icon">One of the System.Windows.Forms.MessageBoxIcon values that specifies which icon to display in the message box</param>
        /// <returns>One of the System.Windows.Forms.DialogResult values</returns>
        public static DialogResult ShowMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // This overload shows the box with no owner, so the box is not tied to any editor
            // window.
            try
            {
                // Marshal to the MessageBox request queue
                return messageBoxRequestQueue.QueueRequestAndWait(() =>
                {
                    return MessageBox.Show(text, caption, buttons, icon);
                }, CancellationToken.None);
            }
            catch (Win32Exception)
            {
                // If another modal dialog box is already open, MessageBox will throw Win32Exception
                // And once exception has been throw any further call to MessageBox will fail too
                // Other than throwing the unknown exception, return a default result
                return DialogResult.Cancel;
            }
        }
    }
}
