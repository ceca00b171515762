/*
 * Declares P/Invoke bindings into the native engine library: resetting it, seeding tags, users and
 * alarm servers, opening formats, rendering them and reading its log. The string wrappers allocate
 * a fixed-size StringBuilder, pass its size to the native call and return the text. Every test
 * that touches the library joins one xUnit collection with parallelization turned off, so the log
 * and the format handles are never shared between concurrent tests.
 */
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace AlarmModules.Tests
{
    /// <summary>The host side of the native alarm engine stand-in (stubs/NativeAlarmEngine).</summary>
    internal static class NativeAlarmEngine
    {
        /// <summary>
        /// Library name without an extension; the runtime's native loader resolves it to the
        /// platform file.
        /// </summary>
        private const string Lib = "NativeAlarmEngine";

        [DllImport(Lib, EntryPoint = "NativeAlarmEngine_Reset")]
        public static extern void Reset();

        [DllImport(Lib, EntryPoint = "NativeAlarmEngine_SetTag", CharSet = CharSet.Ansi)]
        public static extern void SetTag(string cluster, string tag, double value);

        [DllImport(Lib, EntryPoint = "NativeAlarmEngine_AddUser", CharSet = CharSet.Ansi)]
        public static extern void AddUser(string name);

        [DllImport(Lib, EntryPoint = "NativeAlarmEngine_AddAlarmServer", CharSet = CharSet.Ansi)]
        public static extern void AddAlarmServer(string cluster, string name, int priority, int listenerInterval, int backoffTime, int maxBackoffTime);

        [DllImport(Lib, EntryPoint = "NativeAlarmEngine_ReadLog", CharSet = CharSet.Ansi)]
        private static extern int ReadLog(StringBuilder buffer, int size);

        /// <summary>
        /// Allocates a 65536-character buffer and passes its capacity as the limit; the int the
        /// native call returns is not used.
        /// </summary>
        public static string ReadLog()
        {
            var buffer = new StringBuilder(65536);
            ReadLog(buffer, buffer.Capacity);
            return buffer.ToString();
        }
    }

    /// <summary>The tests share the stand-in's one journal, so they run one at a time.</summary>
    [CollectionDefinition("NativeAlarmEngine", DisableParallelization = true)]
    public class NativeAlarmEngineCollection
    {
    }
}

namespace AlarmModules.Tests
{
    using System.Runtime.InteropServices;

    /// <summary>The runtime kernel side of the stand-in: formats as the project defines them.</summary>
    internal static class NativeKernel
    {
        /// <summary>
        /// Returns a short format handle that FmtToStr and the Module1 format calls take.
        /// </summary>
        [DllImport("NativeAlarmEngine", EntryPoint = "NativeAlarmEngine_FmtOpen", CharSet = CharSet.Ansi)]
        public static extern short FmtOpen(string spec);

        [DllImport("NativeAlarmEngine", EntryPoint = "NativeAlarmEngine_SetEventFormat", CharSet = CharSet.Ansi)]
        public static extern void SetEventFormat(string spec);

        [DllImport("NativeAlarmEngine", EntryPoint = "FmtToStr")]
        private static extern short FmtToStr(short hFmt, System.Text.StringBuilder buffer, short size);

        /// <summary>
        /// Renders a format handle into a 256-character buffer, passing 256 as the size, and
        /// returns the text.
        /// </summary>
        public static string FmtToStr(short hFmt)
        {
            var buffer = new System.Text.StringBuilder(256);
            FmtToStr(hFmt, buffer, 256);
            return buffer.ToString();
        }
    }
}
