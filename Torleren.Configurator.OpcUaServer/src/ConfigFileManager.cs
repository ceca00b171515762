/*
 * Finds the OPC UA server file once, at construction. The service's registry entry gives its
 * working folder, and the first exe .config there with an AppSettingsFilePath setting gives the
 * install folder. LoadConfig deserializes the OpcUaConfiguration element with XmlSerializer and
 * catches only IO, XML, serialization and access errors. SaveConfig edits the XML directly and
 * lets every exception through. Both use the single stored path, and HasValidConfigPath reports
 * whether that path names an existing file.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using IXRORIO.Provider.OpcUa.Configuration.Model;

[assembly: InternalsVisibleTo("Configurator.Tests")]

namespace Torleren.Configurator.OpcUaServer
{
    /// <summary>
    /// Reads and writes the connectivity service's OPC UA server file,
    /// &lt;AppSettingsFilePath&gt;\Connectivity\OPCUAServerConfiguration.config:
    /// ServiceConfiguration/CustomData holds the OpcUaConfiguration and UaBrowseOptions elements.
    /// The install folder is the AppSettingsFilePath setting of the service's exe .config.
    /// </summary>
    internal sealed class ConfigFileManager : IConfigFileManager
    {
        private const string ServiceName = "ConnectivityService";
        private const string ConfigRelativePath = @"Connectivity\OPCUAServerConfiguration.config";
        private readonly string configFilePath;

        public ConfigFileManager()
            : this(LocateConfigPath())
        {
        }

        /// <summary>
        /// This sets the path directly, without the service lookup.
        /// </summary>
        internal ConfigFileManager(string configFilePath)
        {
            this.configFilePath = configFilePath;
        }

        /// <summary>
        /// This is false when the lookup found nothing (null) or the file has since been removed.
        /// </summary>
        public bool HasValidConfigPath => !string.IsNullOrEmpty(this.configFilePath) && File.Exists(this.configFilePath);

        /// <summary>
        /// Missing browse options give the defaults; a missing OpcUaConfiguration element or an
        /// unreadable file gives nulls.
        /// </summary>
        public (OpcUaConfiguration, UaBrowseOptions) LoadConfig()
        {
            try
            {
                var customData = XDocument.Load(this.configFilePath).Root?.Element("CustomData");
                var configElement = customData?.Element(nameof(OpcUaConfiguration));
                // This also covers a file whose root or CustomData element is missing.
                if (configElement == null)
                {
                    return (null, null);
                }

                OpcUaConfiguration config;
                using (var reader = configElement.CreateReader())
                {
                    // XmlSerializer throws InvalidOperationException on a malformed element, and
                    // the catch below turns that into nulls.
                    config = (OpcUaConfiguration)new XmlSerializer(typeof(OpcUaConfiguration)).Deserialize(reader);
                }

                var optionsElement = customData.Element(nameof(UaBrowseOptions));
                // A configuration that is present but has no browse options element gives a
                // default UaBrowseOptions, not null.
                return (config, optionsElement == null ? new UaBrowseOptions() : optionsElement.FromOptionsXElement());
            }
            catch (Exception ex) when (ex is IOException || ex is XmlException || ex is InvalidOperationException || ex is UnauthorizedAccessException)
            {
                return (null, null);
            }
        }

        /// <summary>
        /// Writes the one base address and the flags into the existing file; other content stays.
        /// Encryption switches Basic256Sha256 on and None off (and the reverse).
        /// </summary>
        public void SaveConfig(string baseAddress, bool enableEncryption, bool enableAuthentication, bool disablePropertyAndExtensionBrowsing)
        {
            // An unreadable or missing file throws here, because this method has no catch.
            var document = XDocument.Load(this.configFilePath);
            // A document without a root would throw here.
            var customData = document.Root.Element("CustomData");
            // A missing CustomData or OpcUaConfiguration element is created, so saving works on a
            // file that holds only the root.
            if (customData == null)
            {
                customData = new XElement("CustomData");
                document.Root.Add(customData);
            }

            var config = customData.Element(nameof(OpcUaConfiguration));
            if (config == null)
            {
                config = new XElement(nameof(OpcUaConfiguration));
                customData.Add(config);
            }

            // Passing null to SetElementValue removes the first BaseAddresses element, so the line
            // after it writes a fresh one holding the single given address.
            config.SetElementValue(nameof(OpcUaConfiguration.BaseAddresses), null);
            config.Add(new XElement(nameof(OpcUaConfiguration.BaseAddresses), new XElement("string", baseAddress)));
            // The flags are written as "true" or "false". For example, enableEncryption true and
            // enableAuthentication true write None false, Basic256Sha256 true and Anonymous false.
            config.SetElementValue(nameof(OpcUaConfiguration.NoneSecurityPolicyEnabled), XmlConvert.ToString(!enableEncryption));
            config.SetElementValue(nameof(OpcUaConfiguration.Basic256Sha256SecurityPolicyEnabled), XmlConvert.ToString(enableEncryption));
            config.SetElementValue(nameof(OpcUaConfiguration.AnonymousAuthenticationEnabled), XmlConvert.ToString(!enableAuthentication));

            // The browse options are replaced whole, so any option other than this flag goes back
            // to its default value.
            customData.Element(nameof(UaBrowseOptions))?.Remove();
            customData.Add(new UaBrowseOptions { DisablePropertyAndExtensionBrowsing = disablePropertyAndExtensionBrowsing }.ToOptionsXElement());
            document.Save(this.configFilePath);
        }

        private static string LocateConfigPath()
        {
            // Without an installed service folder there is no path, and HasValidConfigPath is
            // false.
            var serviceFolder = ServiceHelper.GetServiceAssemblyWorkingDirectory(@"SYSTEM\CurrentControlSet\Services", ServiceName);
            if (string.IsNullOrEmpty(serviceFolder))
            {
                return null;
            }

            // The first config file with a non-empty setting wins. A config file that is not
            // well-formed XML throws here, out of the constructor.
            foreach (var exeConfig in Directory.GetFiles(serviceFolder, "*.exe.config"))
            {
                var installFolder = XDocument.Load(exeConfig).Root?.Element("appSettings")?.Elements("add")
                    .FirstOrDefault(x => (string)x.Attribute("key") == "AppSettingsFilePath")?.Attribute("value")?.Value;
                if (!string.IsNullOrEmpty(installFolder))
                {
                    return Path.Combine(installFolder, ConfigRelativePath);
                }
            }

            // This is reached when no exe .config in the folder has the setting.
            return null;
        }
    }
}
