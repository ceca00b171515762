/*
 * Copies a managed string into unmanaged UTF-16 memory, writes the pointer into the caller's char*
 * slot, and frees that memory on Dispose. The marshaler must stay alive and undisposed while
 * native code uses the pointer.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
namespace msclr.interop
{
    internal class UnicodeStringMarshaler : context_node_base, System.IDisposable
    {
        public unsafe UnicodeStringMarshaler(char** _to_object, string _from_object)
        {
            // A null string gives IntPtr.Zero, which _Destroy checks before calling FreeHGlobal.
            _ip = Marshal.StringToHGlobalUni(_from_object);
            *_to_object = (char*)((System.IntPtr)_ip).ToPointer();
            System.GC.KeepAlive(this);
        }


        private void _Destroy()
        {
            if (_ip != System.IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(_ip);
            }

            System.GC.KeepAlive(this);
        }


        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                _Destroy();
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

        private nint _ip;
    }
}
