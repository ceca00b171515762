namespace IXRORIO.Configuration.Abstractions
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Reads this machine's IXRORIO configuration: "Name=Value" lines of the file that the
    /// IXRORIO_CONFIGURATION environment variable names, else of
    /// &lt;CommonApplicationData&gt;\IXRORIO\Machine.config. A missing file means IXRORIO is not configured.
    /// </summary>
    public sealed class ConfigurationProvider : IDisposable
    {
        public ConfigurationProvider()
            : this(Environment.GetEnvironmentVariable("IXRORIO_CONFIGURATION")
                   ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXRORIO", "Machine.config"))
        {
        }

        public ConfigurationProvider(string path)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(path))
            {
                foreach (var line in File.ReadAllLines(path))
                {
                    int separator = line.IndexOf('=');
                    if (separator > 0 && !line.TrimStart().StartsWith("#", StringComparison.Ordinal))
                    {
                        values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                    }
                }
            }

            MachineSecurityConfiguration = new MachineSecurityConfiguration(values);
        }

        public MachineSecurityConfiguration MachineSecurityConfiguration { get; }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The machine's security settings: where the management server is and which certificate the
    /// machine binds.
    /// </summary>
    public sealed class MachineSecurityConfiguration
    {
        internal MachineSecurityConfiguration(IDictionary<string, string> values)
        {
            if (values.TryGetValue("ManagementServerAddress", out var address) && Uri.TryCreate(address, UriKind.Absolute, out var uri))
            {
                ManagementServerAddress = uri;
            }

            values.TryGetValue("BindingCertificateThumbprint", out var thumbprint);
            BindingCertificateThumbprint = thumbprint;
        }

        public bool ManagementServerAddressExists => ManagementServerAddress != null;

        /// <summary>
        /// The management server's base address, e.g. https://server/ (its ToString ends in "/").
        /// </summary>
        public Uri ManagementServerAddress { get; }

        public string BindingCertificateThumbprint { get; }
    }
}
