/*
 * Gathers small helpers the runtime manager needs: the packed product version and build label,
 * whether a Windows service is running, which product role a process has according to its command
 * line, and window lookup and WM_COPYDATA sending. The window helpers branch on IsWindows. On
 * Windows they call user32. Elsewhere FindWindow looks the window up by name through
 * CopyDataBroker, and SendMessage forwards only WM_COPYDATA to it.
 */
namespace Torleren.PelnoVik.InterProcessComms
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.ServiceProcess;
    using System.Text;
    using User32Messages;

    /// <summary>
    /// Product and operating-system helpers used by the runtime manager. Window calls go to user32
    /// on Windows and to the CopyDataBroker stand-in elsewhere.
    /// </summary>
    public static class InterOpUtil
    {
        public enum BuildType
        {
            Release,
            Debug
        }

        /// <summary>The product version, 8.40.</summary>
        private static readonly Version ProductVersion = new Version(8, 40, 0, 0);

        private const string BackEndHostExe = "MELTALIX.RuntimeManager.BackEndHost.exe";

        private static bool IsWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        /// <summary>The product version packed as 0xMMmmRRbb.</summary>
        public static uint DllGetProdFullVersion()
        {
            return (uint)((ProductVersion.Major << 24) | (ProductVersion.Minor << 16) | (ProductVersion.Build << 8) | ProductVersion.Revision);
        }

        public static BuildType GetBuildType()
        {
            var debuggable = typeof(InterOpUtil).Assembly.GetCustomAttributes(typeof(System.Diagnostics.DebuggableAttribute), false)
                .Cast<System.Diagnostics.DebuggableAttribute>().FirstOrDefault();
            // An assembly without DebuggableAttribute, or with the JIT optimizer enabled, counts
            // as Release.
            return debuggable != null && debuggable.IsJITOptimizerDisabled ? BuildType.Debug : BuildType.Release;
        }

        public static string GetBuildLabel()
        {
            // Gives, for example, v8.40 (Release); build and revision are left out.
            return string.Format("v{0}.{1} ({2})", ProductVersion.Major, ProductVersion.Minor, GetBuildType());
        }

        public static bool ServiceIsRunning(string serviceName)
        {
            // Off Windows no service is queried and the answer is false. On Windows any exception,
            // such as one for an unknown service name, also gives false.
            if (!IsWindows)
            {
                return false;
            }
            try
            {
                using (var service = new ServiceController(serviceName))
                {
                    return service.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The role string of a product process: "RuntimeManagerBackEnd" for the runtime manager back
        /// end, the component list given in its /R[...] argument for a runtime process, else null.
        /// Read from the process's command line.
        /// </summary>
        public static string GetTorlerenProcessString(int processId)
        {
            string[] args = GetCommandLine(processId);
            if (args == null)
            {
                return null;
            }
            // The back end test comes first, so a back end process is reported as such even if it
            // also has an /R[...] argument.
            if (args.Any(a => a.EndsWith(BackEndHostExe, StringComparison.OrdinalIgnoreCase)))
            {
                return "RuntimeManagerBackEnd";
            }
            string components = args.FirstOrDefault(a => a.StartsWith("/R[", StringComparison.OrdinalIgnoreCase) && a.EndsWith("]"));
            // Substring(3, Length - 4) drops the three characters /R[ and the closing bracket:
            // /R[Alarm,Trend] gives Alarm,Trend.
            return components == null ? null : components.Substring(3, components.Length - 4);
        }

        private static string[] GetCommandLine(int processId)
        {
            try
            {
                // Reads the NUL-separated argument list under /proc. When that file does not
                // exist, as on a system without /proc, the result is null, and any read error also
                // gives null.
                string path = string.Format("/proc/{0}/cmdline", processId);
                if (!File.Exists(path))
                {
                    return null;
                }
                // RemoveEmptyEntries drops the empty piece after the trailing NUL, and any empty
                // argument as well.
                return File.ReadAllText(path).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool AllowSetForegroundWindow(int processId)
        {
            return IsWindows && NativeMethods.AllowSetForegroundWindow(processId);
        }

        public static IntPtr FindWindow(string className, string windowName)
        {
            // Off Windows the class name is not used; only the window name is looked up.
            return IsWindows ? NativeMethods.FindWindow(className, windowName) : CopyDataBroker.FindWindow(windowName);
        }

        /// <summary>Sends a message and waits for it to be handled; true when the window processed it.</summary>
        public static bool SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            if (IsWindows)
            {
                return NativeMethods.SendMessage(hWnd, msg, wParam, lParam) != IntPtr.Zero;
            }
            // Off Windows only WM_COPYDATA can be sent; any other message returns false without
            // being sent.
            if (msg != WindowMessageCommunication.WM_COPYDATA)
            {
                return false;
            }
            // lParam must point to a CopyDataStruct. Its cbData bytes are copied into a managed
            // array so that the broker gets the data itself rather than a pointer into this
            // process.
            var cds = (CopyDataStruct)Marshal.PtrToStructure(lParam, typeof(CopyDataStruct));
            var data = new byte[cds.cbData];
            Marshal.Copy(cds.lpData, data, 0, cds.cbData);
            IntPtr result;
            // True only when the broker delivered the message and the receiver's result is
            // non-zero, which matches the Windows branch.
            return CopyDataBroker.Send(hWnd, msg, wParam, cds.dwData, data, out result) && result != IntPtr.Zero;
        }

        private static class NativeMethods
        {
            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            public static extern IntPtr FindWindow(string className, string windowName);

            [DllImport("user32.dll")]
            public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool AllowSetForegroundWindow(int processId);
        }
    }

    /// <summary>How a runtime process is asked to stop.</summary>
    public enum StopTypeEnum
    {
        Exit = 0,
        RestartNoNotify = 1
    }
}
