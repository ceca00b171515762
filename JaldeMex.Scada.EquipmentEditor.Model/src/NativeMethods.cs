/*
 * Each method passes its arguments unchanged to the matching TorlerenNative.DesignTime call and
 * returns its result.
 */
using System.Text;

namespace JaldeMex.Scada.EquipmentEditor.Model
{
    /// <summary>
    /// The editor's calls into the product's native module (stood in for by stubs/TorlerenNative).
    /// </summary>
    public static class NativeMethods
    {
        public static void GetRootRegistryKeyPath(StringBuilder buffer, int size) => TorlerenNative.DesignTime.GetRootRegistryKeyPath(buffer, size);

        /// <summary>
        /// Startup calls this only when an -i switch gave the path, and before
        /// ValidateTorlerenIniFile, so validation checks that file.
        /// </summary>
        public static void SetTorlerenIniFilePath(string path) => TorlerenNative.DesignTime.SetTorlerenIniFilePath(path);

        public static void ValidateTorlerenIniFile() => TorlerenNative.DesignTime.ValidateTorlerenIniFile();

        /// <summary>
        /// Startup shuts the application down when this returns false.
        /// </summary>
        public static bool CanStartDesignTime(string title) => TorlerenNative.DesignTime.CanStartDesignTime(title);

        public static string GetTorlerenIniFilePath() => TorlerenNative.DesignTime.GetTorlerenIniFilePath();
    }
}
