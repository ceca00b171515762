/*
 * Maintains the gateway web server's XML file that names the deployed project, and caches the
 * project name and version in static properties. Creation writes a file with no project only when
 * none exists, reading fills the cache from the file, updating rewrites the whole file and then
 * the cache, and touching only bumps the file's write time. I/O and access errors are logged and
 * turned into a false result or silently skipped, while other exceptions reach the caller.
 */
namespace Torleren.PSI.PsiConfig
{
    using System;
    using System.Configuration;
    using System.IO;
    using System.Xml;
    using System.Xml.Linq;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// The gateway web server's AIGWebServerConfig.xml in &lt;AppSettingsFilePath&gt;/Connectivity: the
    /// deployed project's path, name and version. The gateway reloads its configuration when the
    /// file changes.
    /// </summary>
    public static class AigWebServerConfig
    {
        public const string FileName = "AIGWebServerConfig.xml";

        private const string RootElement = "AIGWebServerConfig";

        public static string ProjectName { get; private set; }

        public static string ProjectVersion { get; private set; }

        /// <summary>
        /// Recomputed on each access; when AppSettingsFilePath is absent it falls back to the
        /// program's base directory.
        /// </summary>
        public static string FilePath => Path.Combine(ConfigurationManager.AppSettings["AppSettingsFilePath"] ?? AppContext.BaseDirectory, "Connectivity", FileName);

        /// <summary>Creates the file, without a project, when there is none.</summary>
        public static void CreateAigWebServerConfigXml(ILogger logger)
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    // All three elements are written empty, so ReadActiveProjectDetails returns
                    // false until an update names a project.
                    Write(string.Empty, string.Empty, string.Empty);
                    logger?.LogInformation("Created {0}", FilePath);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                logger?.LogError("Unable to create {0}: {1}", FilePath, ex.Message);
            }
        }

        /// <summary>Reads the active project's name and version; false when the file names no project.</summary>
        public static bool ReadActiveProjectDetails(ILogger logger)
        {
            try
            {
                // A missing root, a missing ProjectName element or an empty name all return false
                // and leave the cached values unchanged.
                var root = XDocument.Load(FilePath).Root;
                var name = root?.Element("ProjectName")?.Value;
                if (string.IsNullOrEmpty(name))
                {
                    return false;
                }

                ProjectName = name;
                // ProjectVersion becomes null when its element is missing.
                ProjectVersion = root.Element("ProjectVersion")?.Value;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is XmlException || ex is UnauthorizedAccessException)
            {
                logger?.LogError("Unable to read {0}: {1}", FilePath, ex.Message);
                return false;
            }
        }

        public static bool UpdateAigWebServerConfigXml(string projectPath, string projectName, string projectVersion, ILogger logger)
        {
            try
            {
                Write(projectPath, projectName, projectVersion);
                // The cache is refreshed only after Write succeeds, so after a failure it keeps
                // the previous project.
                ProjectName = projectName;
                ProjectVersion = projectVersion;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                logger?.LogError("Unable to update {0}: {1}", FilePath, ex.Message);
                return false;
            }
        }

        /// <summary>Marks the file changed so that the gateway reloads it.</summary>
        public static bool TouchAigAppConfigXml(ILogger logger)
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    // Touching never creates the file; a missing file only yields false.
                    return false;
                }

                File.SetLastWriteTimeUtc(FilePath, DateTime.UtcNow);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                logger?.LogError("Unable to touch {0}: {1}", FilePath, ex.Message);
                return false;
            }
        }

        private static void Write(string projectPath, string projectName, string projectVersion)
        {
            // Creates the Connectivity folder when needed and then replaces the entire document; a
            // null argument is stored as an empty element.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
            new XDocument(new XElement(
                RootElement,
                new XElement("ProjectPath", projectPath ?? string.Empty),
                new XElement("ProjectName", projectName ?? string.Empty),
                new XElement("ProjectVersion", projectVersion ?? string.Empty))).Save(FilePath);
        }
    }
}
