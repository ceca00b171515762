using System;

namespace msclr.interop
{
  /// <summary>
  /// Owns a native byte buffer, released through Module1.FreeNativeBuffer on Dispose.
  /// </summary>
  internal class NativeBufferHandle : context_node_base, IDisposable
  {
    private unsafe sbyte* _ptr;

    private unsafe void ReleaseBuffer()
    {
      Module1.FreeNativeBuffer(_ptr);
    }

    /// <summary>
    /// Releases whether or not disposing is true, since the buffer is native.
    /// </summary>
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
