/*
 * Restores another process's main window if it is minimised, then asks Windows to make it the
 * foreground window; a process reporting no main window handle is left untouched.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Util
{
	/// <summary>
	/// Brings another process's main window to the front, restoring it when minimised.
	/// </summary>
	public static class User32InteropExtensions
	{
		private const int SW_RESTORE = 9;

		public static void BringWindowToForeground(this Process process)
		{
			var handle = process.MainWindowHandle;
			if (handle == IntPtr.Zero)
			{
				return;
			}

			if (IsIconic(handle))
			{
				// Restoring first brings the window back at its normal size instead of leaving it
				// minimised.
				ShowWindow(handle, SW_RESTORE);
			}

			SetForegroundWindow(handle);
		}

		[DllImport("user32.dll")]
		private static extern bool IsIconic(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

		[DllImport("user32.dll")]
		private static extern bool SetForegroundWindow(IntPtr hWnd);
	}
}
