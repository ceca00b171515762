using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace msclr.interop
{
	internal class context_node_base
	{
		public context_node_base()
		{
		}

		public static bool _Needs_Context = true;
	}

	internal unsafe class NativeHandle : context_node_base, IDisposable
	{
		sbyte* _ptr;

		~NativeHandle()
		{
			Dispose(false);
		}

		void ReleaseBuffer()
		{
			// Releases the native buffer. This happens on both Dispose and finalization, and _ptr
			// is reset afterward.
			if (_ptr != null)
			{
				CompilerGlobals.DeleteArray(_ptr);
				_ptr = null;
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

	internal unsafe class UnicodeStringMarshaler : context_node_base, IDisposable
	{
		IntPtr _ip;

		public UnicodeStringMarshaler(char** _to_object, string _from_object)
		{
			// Copies the string into unmanaged memory and hands back its address, which stays
			// valid until this object is disposed or finalized.
			_ip = Marshal.StringToHGlobalUni(_from_object);
			*_to_object = (char*)_ip.ToPointer();
		}

		~UnicodeStringMarshaler()
		{
			Dispose(false);
		}

		void FreeString()
		{
			// _ip is cleared after freeing, so it is not freed again if Dispose runs twice.
			if (_ip != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(_ip);
				_ip = IntPtr.Zero;
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			FreeString();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	internal class marshal_context : IDisposable
	{
		// The list structure that holds all of the context nodes.
		internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

		public marshal_context()
		{
		}

		/// <summary>
		/// Disposes every registered node that implements IDisposable, in the order the nodes were
		/// added. The list itself is not cleared.
		/// </summary>
		void DisposeNodes()
		{
			foreach (object node_iter in _clean_up_list)
			{
				IDisposable iter = node_iter as IDisposable;
				if (iter != null)
					iter.Dispose();
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				DisposeNodes();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public class ContextMarker
		{
			public ContextMarker()
			{
			}
		}
	}
}
