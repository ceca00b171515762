namespace Torleren.PSI.PsiConfig
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.Text.Json;

    /// <summary>
    /// An IO server of a cluster: the host to reach and the PSI port it listens on.
    /// </summary>
    public sealed class Server
    {
        public string Name { get; set; }

        public string HostName { get; set; }

        public string IpAddress { get; set; }

        public int Port { get; set; }
    }

    /// <summary>
    /// A cluster of redundant IO servers.
    /// </summary>
    public sealed class Cluster
    {
        public string Name { get; set; }

        public List<Server> Servers { get; set; } = new List<Server>();
    }

    /// <summary>
    /// PSI client settings of the project.
    /// </summary>
    public sealed class ClientConfig
    {
        /// <summary>Milliseconds an unused tag is kept by the client.</summary>
        public int EvictTimeout { get; set; } = 120000;
    }

    /// <summary>
    /// The deployed project that the connectivity server serves: its clusters and IO servers.
    /// </summary>
    public interface IProjectConfiguration
    {
        string ActiveProjectName { get; set; }

        string ActiveProjectVersion { get; set; }

        IList<Cluster> Clusters { get; }

        ClientConfig ClientConfig { get; }

        bool TagsUniqueAcrossClusters { get; }

        /// <summary>
        /// Writes the project-configuration JSON for the project deployed at projectPath (its own
        /// ProjectConfiguration.json gives the clusters); false when it could not be written.
        /// </summary>
        bool UpdateProjectConfigurationJsonFile(string projectPath);

        /// <summary>
        /// True when the project-configuration JSON names the same clusters and servers as those in use;
        /// otherwise the ones in the file are taken into use and false is returned.
        /// </summary>
        bool CompareServerConfiguration();
    }

    /// <summary>
    /// The project configuration kept in &lt;AppSettingsFilePath&gt;/Connectivity/ProjectConfiguration.json
    /// (AppSettingsFilePath from the program's .config file).
    /// </summary>
    public class ProjectConfiguration : IProjectConfiguration
    {
        public const string FileName = "ProjectConfiguration.json";

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true, PropertyNameCaseInsensitive = true };

        private readonly object syncObject = new object();
        private ProjectConfigurationFile current;

        public ProjectConfiguration()
            : this(Path.Combine(ConfigurationManager.AppSettings["AppSettingsFilePath"] ?? AppContext.BaseDirectory, "Connectivity", FileName))
        {
        }

        public ProjectConfiguration(string filePath)
        {
            FilePath = filePath;
            current = Load(filePath) ?? new ProjectConfigurationFile();
        }

        public string FilePath { get; }

        public string ActiveProjectName { get; set; }

        public string ActiveProjectVersion { get; set; }

        public IList<Cluster> Clusters
        {
            get
            {
                lock (syncObject)
                {
                    return current.Clusters;
                }
            }
        }

        public ClientConfig ClientConfig => current.ClientConfig;

        public bool TagsUniqueAcrossClusters => current.TagsUniqueAcrossClusters;

        public bool UpdateProjectConfigurationJsonFile(string projectPath)
        {
            try
            {
                var deployed = Load(Path.Combine(projectPath, FileName)) ?? new ProjectConfigurationFile { Clusters = current.Clusters };
                deployed.ProjectPath = projectPath;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
                File.WriteAllText(FilePath, JsonSerializer.Serialize(deployed, JsonOptions));
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException || ex is ArgumentException)
            {
                return false;
            }
        }

        public bool CompareServerConfiguration()
        {
            var written = Load(FilePath);
            if (written == null)
            {
                return true;
            }

            lock (syncObject)
            {
                bool same = Describe(written) == Describe(current);
                current = written;
                return same;
            }
        }

        private static string Describe(ProjectConfigurationFile file)
        {
            return file.TagsUniqueAcrossClusters + "|" + string.Join("|", file.Clusters.Select(c =>
                c.Name + ":" + string.Join(",", (c.Servers ?? new List<Server>()).Select(s => s.Name + "@" + s.HostName + "/" + s.IpAddress + ":" + s.Port))));
        }

        private static ProjectConfigurationFile Load(string path)
        {
            try
            {
                return File.Exists(path) ? JsonSerializer.Deserialize<ProjectConfigurationFile>(File.ReadAllText(path), JsonOptions) : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>The JSON file's content.</summary>
        private sealed class ProjectConfigurationFile
        {
            public string ProjectPath { get; set; }

            public bool TagsUniqueAcrossClusters { get; set; }

            public ClientConfig ClientConfig { get; set; } = new ClientConfig();

            public List<Cluster> Clusters { get; set; } = new List<Cluster>();
        }
    }
}
