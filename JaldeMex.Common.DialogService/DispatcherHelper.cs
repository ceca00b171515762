using System;
using System.Windows.Threading;

namespace JaldeMex.Common.Util
{
    /// <summary>Remembers the UI thread's dispatcher so that other threads can run work on it.</summary>
    public static class DispatcherHelper
    {
        public static Dispatcher UIDispatcher { get; private set; }

        /// <summary>Call on the UI thread, once its dispatcher runs.</summary>
        public static void Initialize()
        {
            if (UIDispatcher == null || !UIDispatcher.Thread.IsAlive)
            {
                UIDispatcher = Dispatcher.CurrentDispatcher;
            }
        }

        /// <summary>Runs the async work on the UI thread (at once when already there); the task ends when the work has.</summary>
        public static System.Threading.Tasks.Task CheckBeginInvokeOnUIAsync(Func<System.Threading.Tasks.Task> work)
        {
            if (UIDispatcher == null || UIDispatcher.CheckAccess())
            {
                return work();
            }

            return System.Threading.Tasks.TaskExtensions.Unwrap(UIDispatcher.InvokeAsync(work).Task);
        }

        /// <summary>Runs the action on the UI thread (at once when already there); the task ends when it has run.</summary>
        public static System.Threading.Tasks.Task RunAsync(Action action)
        {
            if (UIDispatcher == null || UIDispatcher.CheckAccess())
            {
                action();
                return System.Threading.Tasks.Task.CompletedTask;
            }

            return UIDispatcher.InvokeAsync(action).Task;
        }

        /// <summary>Runs the action at once on the UI thread, else queues it there.</summary>
        public static void CheckBeginInvokeOnUI(Action action)
        {
            if (UIDispatcher == null || UIDispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                UIDispatcher.BeginInvoke(action);
            }
        }
    }
}
