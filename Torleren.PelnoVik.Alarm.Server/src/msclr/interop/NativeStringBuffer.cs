/*
 * Copies a managed string into unmanaged UTF-16 memory, writes its address through the caller's
 * pointer, and frees that memory on Dispose, after which the pointer is invalid.
 */
using System;
using System.Runtime.InteropServices;

namespace msclr.interop
{
  internal class NativeStringBuffer : context_node_base, IDisposable
  {
    private IntPtr _ip;

    public unsafe NativeStringBuffer(char** toObject, string fromObject)
    {
      _ip = Marshal.StringToHGlobalUni(fromObject);
      *toObject = (char*)_ip.ToPointer();
    }

    private void ReleaseBuffer()
    {
      // Skips freeing when no buffer was allocated.
      if (_ip != IntPtr.Zero)
      {
        Marshal.FreeHGlobal(_ip);
      }
    }

    protected virtual void Dispose(bool disposing)
    {
      ReleaseBuffer();
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
  }
}
