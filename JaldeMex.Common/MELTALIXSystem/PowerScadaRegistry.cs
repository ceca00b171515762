using Microsoft.Win32;

namespace JaldeMex.Common.MELTALIXSystem
{
    /// <summary>The edition flags the installer writes to the registry.</summary>
    public static class PowerScadaRegistry
    {
        private const string KeyPath = @"SOFTWARE\MELTALIX\PowerSCADA";

        /// <summary>True when the PowerSCADA edition is installed (its registry key exists).</summary>
        public static bool PowerScadaInstalled
        {
            get
            {
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(KeyPath))
                    {
                        return key != null;
                    }
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
        }
    }
}
