/*
 * Holds cleanup objects in a linked list and, on explicit disposal, disposes every entry that
 * implements IDisposable in list order while skipping the rest; the two token classes carry no
 * state.
 */
using System;
using System.Collections.Generic;

namespace msclr.interop
{
  internal class marshal_context : IDisposable
  {
    internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

    public marshal_context()
    {
    }

    private void DisposeCleanupList()
    {
      foreach (object item in _clean_up_list)
      {
        IDisposable disposable = item as IDisposable;
        if (disposable != null)
        {
          disposable.Dispose();
        }
      }
    }

    protected virtual void Dispose(bool disposing)
    {
      // Only explicit disposal walks the list; a false flag does nothing.
      if (disposing)
      {
        DisposeCleanupList();
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    public class CleanupTokenOne
    {
      public CleanupTokenOne()
      {
      }
    }

    public class CleanupTokenTwo
    {
      public CleanupTokenTwo()
      {
      }
    }
  }
}
