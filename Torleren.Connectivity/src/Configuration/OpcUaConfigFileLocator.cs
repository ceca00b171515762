using System.Configuration;
using System.IO;

namespace Torleren.Connectivity.Configuration
{
    /// <summary>
    /// Locates the OPC UA SCADA project config file for the executable's deployment.
    /// </summary>
    public static class OpcuaConfigFileLocator
    {
        public const string ConfigRelativePath = "Connectivity\\OPCUAServerConfiguration.config";

        public const string ExeConfigPathProperty = "AppSettingsFilePath";

        /// <summary>
        /// Locate project OPC UA configuration file, bases on configfile which finds <param name="exeConfigFilePath"></param>
        /// </summary>
        /// <param name="exeConfigFilePath">The executable configuration file path matters which drives into project deployment</param>
        /// <returns>path of the config file if exists or else return null</returns>
        public static string LocateConfigPath(string exeConfigFilePath)
        {
            if (string.IsNullOrEmpty(exeConfigFilePath))
            {
                return null;
            }

            ExeConfigurationFileMap map = new ExeConfigurationFileMap();
            map.ExeConfigFilename = exeConfigFilePath;

            System.Configuration.Configuration exeConfig = ConfigurationManager.OpenMappedExeConfiguration(map, userLevel: ConfigurationUserLevel.None);

            var installDir = exeConfig.AppSettings?.Settings[ExeConfigPathProperty]?.Value ?? string.Empty;

            var configPath = Path.Combine(installDir, ConfigRelativePath.Replace('\\', Path.DirectorySeparatorChar));

            return File.Exists(configPath) ? configPath : null;
        }
    }
}
