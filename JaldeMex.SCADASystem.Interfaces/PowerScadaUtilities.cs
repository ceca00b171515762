/*
 * Reports whether the PowerSCADA edition is installed and, for each named tool, whether that tool
 * is installed too. Every tool check goes through one helper, which first requires the edition and
 * then looks for the tool's key in the local machine registry.
 */
using JaldeMex.Common.MELTALIXSystem;

namespace JaldeMex.SCADASystem
{
    /// <summary>Which edition of the product is installed.</summary>
    public static class PowerScadaUtilities
    {
        public static bool IsPowerScadaInstalled() => PowerScadaRegistry.PowerScadaInstalled;

        public static bool IsConfigurationUtilityInstalled() => IsToolInstalled("ConfigurationUtility");

        public static bool IsDeviceProfileEditorInstalled() => IsToolInstalled("DeviceProfileEditor");

        public static bool IsIoDeviceManagerInstalled() => IsToolInstalled("IoDeviceManager");

        public static bool IsLiveViewInstalled() => IsToolInstalled("LiveView");

        public static bool IsOneLineConfigInstalled() => IsToolInstalled("OneLineConfig");

        public static bool IsPowerScadaMigrationUtilityInstalled() => IsToolInstalled("MigrationUtility");

        public static bool IsRapidDeploymentWizardInstalled() => IsToolInstalled("RapidDeploymentWizard");

        /// <summary>A PowerSCADA tool is installed when the edition is and the tool has its key under the edition's key.</summary>
        private static bool IsToolInstalled(string tool)
        {
            // Without the edition, no tool counts as installed, even when the tool's key is
            // present.
            if (!IsPowerScadaInstalled())
            {
                return false;
            }

            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MELTALIX\PowerSCADA\" + tool))
            {
                // Only whether the key exists matters; none of its values are read.
                return key != null;
            }
        }
    }
}
