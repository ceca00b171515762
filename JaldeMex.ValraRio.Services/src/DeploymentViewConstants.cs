namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// Deployment View constants class.
    /// </summary>
    public static class DeploymentViewConstants
    {
        #region Node Command Constants
        /// <summary>
        /// Add Version Node Command Id constant.
        /// </summary>
        public const string AddVersionCommandId = "Deployment.Version.AddVersion";

        /// <summary>
        /// Remove Version Node Command Id constant.
        /// </summary>
        public const string RemoveVersionCommandId = "Deployment.Version.RemoveVersion";

        /// <summary>
        /// Import Version Node Command Id constant.
        /// </summary>
        public const string ImportVersionCommandId = "Deployment.Version.ImportVersion";

        /// <summary>
        /// Export Version Node Command Id constant.
        /// </summary>
        public const string ExportVersionCommandId = "Deployment.Version.ExportVersion";

        /// <summary>
        /// Add Group Node Command Id constant.
        /// </summary>
        public const string AddGroupCommandId = "Deployment.Deploy.AddGroup";

        /// <summary>
        /// Remove Selection Node Command Id constant.
        /// </summary>
        public const string RemoveSelectionCommandId = "Deployment.Deploy.RemoveSelection";

        /// <summary>
        /// Rename Group Node Command Id constant.
        /// </summary>
        public const string RenameGroupCommandId = "Deployment.Deploy.RenameGroup";

        /// <summary>
        /// Deploy Node Command Id constant.
        /// </summary>
        public const string DeployCommandId = "Deployment.Deploy.Deploy";

        /// <summary>
        /// Refresh Node Command Id constant.
        /// </summary>
        public const string RefreshCommandId = "Deployment.Deploy.Refresh";

        /// <summary>
        /// Save Node Command Id constant.
        /// </summary>
        public const string SaveCommandId = "Deployment.Settings.Save";

        /// <summary>
        /// Remove Node Command Id constant.
        /// </summary>
        public const string RemoveCommandId = "Deployment.Settings.Remove";

        /// <summary>
        /// Add Node Command Id constant.
        /// </summary>
        public const string AddCommandId = "Deployment.Settings.Add";

        /// <summary>
        /// Make Active Node Command Id constant.
        /// </summary>
        public const string MakeActiveCommandId = "Deployment.Settings.MakeActive";

        /// <summary>
        /// Configurator Node Command Id constant.
        /// </summary>
        public const string ConfiguratorCommandId = "Deployment.Settings.Configurator";
        #endregion

        /// <summary>
        /// DeploymentSettings.xml file Id constant.
        /// </summary>
        public const string DeploymentSettingsConfigurationFile = "DeploymentSettings.xml";

        /// <summary>
        /// Server Address constant.
        /// </summary>
        public const string DefaultServerAddress = "localhost";

        /// <summary>
        /// Server port constant.
        /// </summary>
        public const short DefaultServerPort = 443;

        /// <summary>
        /// How often Deployment Servers are polled for new status.
        /// </summary>
        public const int UpdateIntervalMs = 1000;

        /// <summary>
        /// Path extension constant.
        /// </summary>
        public const string PathExtension = "Deployment";

        /// <summary>
        /// The configuration file for the Windows service.
        /// </summary>
        public const string NodeConfigFilename = "SE.Asb.Deployment.Node.WindowsService.exe.config";

        /// <summary>
        /// Server URL key constant.
        /// </summary>
        public const string ServerUrlKey = "DeploymentNode.DeploymentServerUrl";

        /// <summary>
        /// Group maximum number of letters constant.
        /// </summary>
        public const int GroupNameMaxLen = 50;

        /// <summary>
        /// Description maximum number of letters constant.
        /// </summary>
        public const int DescriptionMaxLen = 80;

        /// <summary>
        /// Deployment Restart Mode constant.
        /// </summary>
        public const string BlobKeyNameDeployRestartMode = "DeployRestartMode";

        /// <summary>
        /// Torleren ProfileName constant.
        /// </summary>
        public const string BlobKeyNameProfileName = "ProfileName";

        /// <summary>
        /// Invalid server address notification.
        /// </summary>
        public const string InvalidServerAddressNotification = "InvalidServerAddressNotification";

        /// <summary>
        /// Invalid server port notification.
        /// </summary>
        public const string InvalidServerPortNotification = "InvalidServerPortNotification";
    }
}
