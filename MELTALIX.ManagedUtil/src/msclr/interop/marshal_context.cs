/*
 * Collects objects in _clean_up_list and disposes them together when the context itself is
 * disposed. Entries are visited from head to tail, and any that are not IDisposable are skipped.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
namespace msclr.interop
{
    internal class marshal_context : System.IDisposable
    {
        public marshal_context()
        {
        }
        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

        private void DisposeContents()
        {
            LinkedList<object>.Enumerator enumerator;

            enumerator = _clean_up_list.GetEnumerator();
            if (enumerator.MoveNext())
            {
                do
                {
                    System.IDisposable disposable = enumerator.Current as System.IDisposable;

                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
                while (enumerator.MoveNext());
            }

            // Keeps the context reachable until every entry has been processed.
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Only the explicit path (disposing true) releases the contents; with false it does
        /// nothing.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                DisposeContents();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    }
}
