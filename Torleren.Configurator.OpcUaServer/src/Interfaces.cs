using IXRORIO.Provider.OpcUa.Configuration.Model;

namespace Torleren.Configurator.OpcUaServer
{
    /// <summary>
    /// Config file manager interface
    /// </summary>
    interface IConfigFileManager
    {
        /// <summary>
        /// The configurator path is valid
        /// </summary>
        /// <value>
        /// true if has a valid cluster path
        /// </value>
        bool HasValidConfigPath { get; }

        /// <summary>
        /// Loads the config from path.
        /// </summary>
        /// <returns>
        /// A tuple of the Server <see cref="OpcUaConfiguration"/> and OPC UA server browse options as <see cref="UaBrowseOptions"/>.
        /// </returns>
        (OpcUaConfiguration, UaBrowseOptions) LoadConfig();

        /// <summary>
        /// Saves the OPC UA server file settings to the path.
        /// </summary>
        /// <param name="baseAddress">The base address of the server.</param>
        /// <param name="enableEncryption">if set to <c>true</c> [enable encryption].</param>
        /// <param name="enableAuthentication">if set to <c>true</c> [enable authentication].</param>
        /// <param name="disablePropertyAndExtensionBrowsing">if set to <c>true</c> [disable property and extension browsing].</param>
        void SaveConfig(string baseAddress, bool enableEncryption, bool enableAuthentication, bool disablePropertyAndExtensionBrowsing);
    }

    /// <summary>
    /// CreateHelpViewer returns an implementation that ignores calls when the help file was not
    /// found at construction.
    /// </summary>
    public interface IHelpViewer
    {
        /// <summary>
        /// The topic is passed by its numeric value; None is 0.
        /// </summary>
        void ShowHelp(HelpTopicId topicId);
    }
}
