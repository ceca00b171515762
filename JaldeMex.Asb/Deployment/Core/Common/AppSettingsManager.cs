namespace JaldeMex.Asb.Deployment.Core.Common
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// Reads and writes the appSettings section of a service's .config file
    /// (&lt;configuration&gt;&lt;appSettings&gt;&lt;add key="" value=""/&gt;). Every change is
    /// written to the file at once; a missing file is created on the first change.
    /// </summary>
    public class AppSettingsManager : IDisposable
    {
        private readonly string configurationFilePath;
        private readonly XDocument document;

        public AppSettingsManager(string configurationFilePath)
        {
            if (string.IsNullOrEmpty(configurationFilePath))
            {
                throw new ArgumentException("The configuration file path is not specified", nameof(configurationFilePath));
            }

            this.configurationFilePath = configurationFilePath;
            this.document = File.Exists(configurationFilePath)
                ? XDocument.Load(configurationFilePath)
                : new XDocument(new XElement("configuration"));
        }

        /// <summary>
        /// The value of the key, or null when the key is not in the file.
        /// </summary>
        public string ReadAppSetting(string key)
        {
            return this.FindEntry(key)?.Attribute("value")?.Value;
        }

        /// <summary>
        /// The value as a number; a missing or unreadable value gives the default.
        /// </summary>
        public int ReadAppSetting(string key, int defaultValue)
        {
            int value;
            return int.TryParse(this.ReadAppSetting(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public long ReadAppSetting(string key, long defaultValue)
        {
            long value;
            return long.TryParse(this.ReadAppSetting(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        /// <summary>
        /// All keys and values of the appSettings section.
        /// </summary>
        public IDictionary<string, string> ReadAppSettings()
        {
            var settings = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var entry in this.Entries())
            {
                settings[(string)entry.Attribute("key")] = (string)entry.Attribute("value") ?? string.Empty;
            }

            return settings;
        }

        /// <summary>
        /// Sets the value of the key, adding the key when missing, and saves the file.
        /// </summary>
        public void UpdateAppSetting(string key, string value)
        {
            this.SetValue(key, value);
            this.Save();
        }

        /// <summary>
        /// Copies the settings of another file (see ReadAppSettings) into this one.
        /// </summary>
        /// <returns>true when there was anything to import</returns>
        public bool Import(IDictionary<string, string> settings)
        {
            if (settings == null || settings.Count == 0)
            {
                return false;
            }

            foreach (var setting in settings)
            {
                this.SetValue(setting.Key, setting.Value);
            }

            this.Save();
            return true;
        }

        /// <summary>
        /// Adds each missing key with an empty value; existing values stay.
        /// </summary>
        protected void InitializeDefaultKeys(IEnumerable<string> keys)
        {
            bool changed = false;
            foreach (var key in keys)
            {
                if (this.FindEntry(key) == null)
                {
                    this.SetValue(key, string.Empty);
                    changed = true;
                }
            }

            if (changed)
            {
                this.Save();
            }
        }

        /// <summary>
        /// Sets the default when the key has no value.
        /// </summary>
        protected void UpdateWithDefault(string key, string defaultValue)
        {
            if (string.IsNullOrEmpty(this.ReadAppSetting(key)))
            {
                this.UpdateAppSetting(key, defaultValue);
            }
        }

        /// <summary>
        /// Sets the full path of the default folder when the key has no value, and makes sure the
        /// folder the key names exists.
        /// </summary>
        protected void UpdateWithDefaultDirectory(string key, string defaultDirectory)
        {
            this.UpdateWithDefault(key, Path.GetFullPath(defaultDirectory));
            Directory.CreateDirectory(this.ReadAppSetting(key));
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        private IEnumerable<XElement> Entries()
        {
            var appSettings = this.document.Root.Element("appSettings");
            return appSettings == null ? Enumerable.Empty<XElement>() : appSettings.Elements("add");
        }

        private XElement FindEntry(string key)
        {
            return this.Entries().FirstOrDefault(x => string.Equals((string)x.Attribute("key"), key, StringComparison.Ordinal));
        }

        private void SetValue(string key, string value)
        {
            var entry = this.FindEntry(key);
            if (entry == null)
            {
                var appSettings = this.document.Root.Element("appSettings");
                if (appSettings == null)
                {
                    appSettings = new XElement("appSettings");
                    this.document.Root.Add(appSettings);
                }

                entry = new XElement("add", new XAttribute("key", key));
                appSettings.Add(entry);
            }

            entry.SetAttributeValue("value", value ?? string.Empty);
        }

        private void Save()
        {
            this.document.Save(this.configurationFilePath);
        }
    }
}
