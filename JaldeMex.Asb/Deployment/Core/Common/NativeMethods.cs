namespace JaldeMex.Asb.Deployment.Core.Common
{
    using System;
    using System.Runtime.InteropServices;

    [Flags]
    public enum MoveFileFlags
    {
        ReplaceExisting = 0x1,
        CopyAllowed = 0x2,
        DelayUntilReboot = 0x4,
        WriteThrough = 0x8,
    }

    public static class NativeMethods
    {
        /// <summary>
        /// Win32 MoveFileEx; with a null new name and DelayUntilReboot the file or (empty) folder
        /// is deleted at the next start of Windows.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool MoveFileEx(string existingFileName, string newFileName, MoveFileFlags flags);
    }
}
