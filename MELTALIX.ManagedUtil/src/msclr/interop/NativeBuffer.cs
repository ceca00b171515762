/*
 * Owns an unmanaged block at _ptr and passes it to Module1.FreeBlock on disposal. Both Dispose
 * branches free the block, and the public Dispose also suppresses finalization.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
namespace msclr.interop
{
    internal class NativeBuffer : context_node_base, System.IDisposable
    {
        private unsafe sbyte* _ptr;

        unsafe void _Destroy()
        {
            Module1.FreeBlock(_ptr);
            // Keeps this object reachable until the block has been handed off.
            System.GC.KeepAlive(this);
        }


        [HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Module1.FreeBlock(_ptr);
                System.GC.KeepAlive(this);
            }
            else
            {
                _Destroy();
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
