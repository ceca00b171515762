/*
 * Declares cdecl P/Invoke entry points in Techdo32.dll. One sets the default HTML help page,
 * passed as an ANSI string, and the other opens a help topic by integer id.
 */
using System.Runtime.InteropServices;

namespace JaldeMex.Scada.EquipmentEditor.Shell
{
    public class Techdo32
    {
        [DllImport("Techdo32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Html5HelpInitialize([MarshalAs(UnmanagedType.LPStr)] string defaultHtmlFilePath);

        [DllImport("Techdo32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Html5HelpTopicAsInt(int topic);
    }
}
