namespace Graphics.Web.Configuration
{
    using System;
    using System.IO;
    using System.Xml.Linq;

    /// <summary>
    /// The core web files of a project's web graphics, under &lt;project&gt;\GraphicsV2\Web: the app
    /// configuration (AigAppConfig.xml: project name and display-file folder), the display-file
    /// folder and the navigation menu (Navigation.json, an empty root folder when new).
    /// </summary>
    public class WebConfiguration : IDisposable
    {
        public const string AppConfigFileName = "AigAppConfig.xml";

        private readonly string projectPath;
        private readonly string projectName;

        public WebConfiguration(string path, string projectName)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException(nameof(path));
            }
            projectPath = path;
            this.projectName = projectName ?? string.Empty;
        }

        public string WebPath => Path.Combine(projectPath, "GraphicsV2\\Web");

        public string AppConfigPath => Path.Combine(WebPath, AppConfigFileName);

        /// <summary>Creates the web folder, the display-file folder, the app configuration and, if absent, the navigation menu.</summary>
        public void CreateCoreWebFiles()
        {
            Directory.CreateDirectory(Path.Combine(WebPath, "DisplayFiles"));
            string navigationPath = Path.Combine(WebPath, "Navigation.json");
            if (!File.Exists(navigationPath))
            {
                File.WriteAllText(navigationPath, "{\"Name\":\"\",\"Desc\":\"\",\"Type\":1,\"Id\":0,\"Children\":[]}");
            }
            UpdateAppConfigFiles();
        }

        /// <summary>Writes the project name and display-file folder into the app configuration, keeping its other settings.</summary>
        public void UpdateAppConfigFiles()
        {
            XDocument document = File.Exists(AppConfigPath)
                ? XDocument.Load(AppConfigPath)
                : new XDocument(new XElement("AigAppConfig"));
            document.Root.SetElementValue("ProjectName", projectName);
            document.Root.SetElementValue("DisplayFilesPath", Path.Combine(WebPath, "DisplayFiles"));
            Directory.CreateDirectory(WebPath);
            document.Save(AppConfigPath);
        }

        public void Dispose()
        {
        }
    }
}
