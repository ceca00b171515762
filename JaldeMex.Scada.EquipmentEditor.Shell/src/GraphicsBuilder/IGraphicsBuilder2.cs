/*
 * Declares a COM interface that extends IGraphicsBuilder with two calls that return a property
 * name and value, each as a BSTR, for an element in a project's library. The second call takes no
 * project, library or element, so it can only continue from state left by the first.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace GraphicsBuilder
{
	/// <summary>
	/// This is a COM interop interface, so the Guid and DispIds must match the graphics editor's
	/// interface exactly.
	/// </summary>
	[Guid("6E6B1CF1-73D9-40FA-BF54-DA82E3B6E01B")]
	[ComImport]
	public interface IGraphicsBuilder2 : IGraphicsBuilder
	{
		/// <summary>
		/// The runtime supplies the body through COM interop. The DispId is the dispatch number
		/// used for late-bound calls.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(1610743863)]
		void LibraryObjectFirstPropertyEx([In][MarshalAs(UnmanagedType.BStr)] string bstrProject, [In][MarshalAs(UnmanagedType.BStr)] string bstrLibrary, [In][MarshalAs(UnmanagedType.BStr)] string bstrElement, [MarshalAs(UnmanagedType.BStr), Out] out string pbstrPropertyName, [Out][MarshalAs(UnmanagedType.BStr)] out string pbstrPropertyValue);

		/// <summary>
		/// Returns one name and value pair per call.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(1610743864)]
		void LibraryObjectNextPropertyEx([MarshalAs(UnmanagedType.BStr), Out] out string pbstrPropertyName, [Out][MarshalAs(UnmanagedType.BStr)] out string pbstrPropertyValue);
	}
}
