/*
 * Runs registered cleanup handlers when the application domain unloads or the process exits. The
 * class is itself a stack of EventHandler delegates, and the static constructor builds its single
 * instance, whose constructor hooks SingletonDomainUnload to both AppDomain events. AddHandler
 * pushes handlers under a shared lock, and SingletonDomainUnload invokes them under the same lock.
 * Stack enumerates from the top, so the most recently added handler runs first.
 */
using System;
using System.Security.Permissions;
using System.Runtime.ConstrainedExecution;
namespace CrtImplementationDetails
{
    internal class ModuleUninitializer : System.Collections.Stack
    {
        internal static ModuleUninitializer _ModuleUninitializer;
        [System.Security.SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            // Starts a constrained region so the finally block is prepared ahead of time and the
            // lock is still released under resource pressure.
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                System.Threading.Monitor.Enter(lock_, ref lockTaken);
                // Prepares the handler in advance so it can run inside the constrained unload
                // path.
                System.Runtime.CompilerServices.RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally
            {
                if (lockTaken) System.Threading.Monitor.Exit(lock_);
            }
        }
        [System.Security.SecurityCritical]
        static ModuleUninitializer()
        {
            lock_ = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }
        [System.Security.SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler handler;

            handler = new EventHandler(SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += handler;
            // The same handler is attached to both events, so the stack is walked on each of them
            // that is raised.
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        [System.Security.SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockTaken = false;
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                System.Threading.Monitor.Enter(lock_, ref lockTaken);
                System.Collections.IEnumerator enumerator = GetEnumerator();
                try
                {
                    // A handler that throws ends the walk; the remaining handlers are skipped, and
                    // the exception propagates after the lock is released.
                    while (enumerator.MoveNext())
                    {
                        ((EventHandler)enumerator.Current)(source, arguments);
                    }
                }
                finally
                {
                    System.IDisposable disposable;
                    disposable = (enumerator as System.IDisposable);
                    if (disposable != null)
                        disposable.Dispose();
                }
            }
            finally
            {
                if (lockTaken) System.Threading.Monitor.Exit(lock_);
            }
        }

        private static object lock_;
    }
}
