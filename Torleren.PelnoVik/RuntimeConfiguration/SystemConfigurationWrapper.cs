/*
 * Reads a computer's system configuration from an ini file into component wrappers: at most one
 * client, then the listed servers, each with its CPU binding. Initialise fills the shared
 * component list and the multi-process flag, so the other methods give results only after it has
 * run. Each call rebuilds the list from scratch, and Dispose empties it. Each server's details
 * come from its own section, found by the name given in the server list.
 */
namespace Torleren.PelnoVik.RuntimeConfiguration
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public enum ServerTypeWrapper
    {
        Data,
        Bulk,
        Report,
        Web,
        Plugin
    }

    public enum ArchitectureWrapper
    {
        x86,
        x64
    }

    /// <summary>A component this computer runs, with the CPUs it is bound to (e.g. "0" or "0:1").</summary>
    public abstract class TorlerenComponentWrapper
    {
        private readonly string cpuAffinity;

        protected TorlerenComponentWrapper(string cpuAffinity)
        {
            // A null affinity is stored as an empty string, so GetCPUAffinity never returns null.
            this.cpuAffinity = cpuAffinity ?? string.Empty;
        }

        public string GetCPUAffinity()
        {
            return cpuAffinity;
        }
    }

    public class TorlerenClientWrapper : TorlerenComponentWrapper
    {
        private readonly string name;

        public TorlerenClientWrapper(string name, string cpuAffinity) : base(cpuAffinity)
        {
            this.name = name;
        }

        public string GetName()
        {
            return name;
        }
    }

    public class TorlerenServerWrapper : TorlerenComponentWrapper
    {
        private readonly string name;
        private readonly string cluster;
        private readonly ServerTypeWrapper type;
        private readonly ArchitectureWrapper architecture;

        public TorlerenServerWrapper(string name, string cluster, ServerTypeWrapper type, ArchitectureWrapper architecture, string cpuAffinity)
            : base(cpuAffinity)
        {
            this.name = name;
            this.cluster = cluster;
            this.type = type;
            this.architecture = architecture;
        }

        public string GetName()
        {
            return name;
        }

        public string GetCluster()
        {
            return cluster;
        }

        /// <summary>The server kind (hides object.GetType, as the configuration API does).</summary>
        public new ServerTypeWrapper GetType()
        {
            return type;
        }

        public ArchitectureWrapper GetArchitecture()
        {
            return architecture;
        }
    }

    /// <summary>
    /// The system configuration of this computer, read from the ini file it is given:
    /// [SystemConfiguration] MultiProcess, Client (client name, empty for none), ClientCPU and
    /// Servers (comma-separated names); each server in a [Server.&lt;name&gt;] section with Type
    /// (Data, Bulk, Report, Web, Plugin), Cluster, Architecture (x86, x64) and CPU.
    /// </summary>
    public class SystemConfigurationWrapper : IDisposable
    {
        private const string Section = "SystemConfiguration";
        private readonly string iniPath;
        private readonly List<TorlerenComponentWrapper> components = new List<TorlerenComponentWrapper>();
        private bool multiProcess;

        public SystemConfigurationWrapper(string iniPath, string reserved)
        {
            this.iniPath = iniPath;
        }

        /// <summary>Reads the configuration; false when the ini file cannot be read.</summary>
        public bool Initialise()
        {
            // The list is cleared before the file check, so a missing file leaves no components
            // from an earlier read.
            components.Clear();
            if (!File.Exists(iniPath))
            {
                return false;
            }
            multiProcess = IsTrue(Read(Section, "MultiProcess"));
            string client = Read(Section, "Client");
            if (!string.IsNullOrEmpty(client))
            {
                components.Add(new TorlerenClientWrapper(client, Read(Section, "ClientCPU")));
            }
            // Names are trimmed and blanks dropped: "A, ,B " gives A and B. A missing Servers key
            // gives no servers, and a name listed twice is read twice.
            foreach (string server in (Read(Section, "Servers") ?? string.Empty).Split(',').Select(s => s.Trim()).Where(s => s.Length > 0))
            {
                string section = "Server." + server;
                ServerTypeWrapper type;
                ArchitectureWrapper architecture;
                // A server whose Type is missing or unrecognised is skipped entirely. Matching
                // ignores case, and a numeric string also parses, so "2" gives Report.
                if (!Enum.TryParse(Read(section, "Type"), true, out type))
                {
                    continue;
                }
                // The parse result is ignored; on failure the out value is the enum default, x86,
                // so an unrecognised Architecture also means x86.
                Enum.TryParse(Read(section, "Architecture") ?? "x86", true, out architecture);
                components.Add(new TorlerenServerWrapper(server, Read(section, "Cluster") ?? string.Empty, type, architecture, Read(section, "CPU")));
            }
            return true;
        }

        public bool IsMultiProcess()
        {
            return multiProcess;
        }

        public List<TorlerenComponentWrapper> GetMyComponentList()
        {
            // Callers get a new list, so adding or removing entries does not touch the stored
            // list, though the wrapper objects are shared.
            return new List<TorlerenComponentWrapper>(components);
        }

        /// <summary>True when two servers of one kind share a cluster and a name.</summary>
        public bool IsMyDuplicateServer()
        {
            // Only servers are checked; the client is ignored. The key joins kind, cluster and
            // name with '|' and uppercases it, so Data with cluster "c1" and name "s1" matches
            // Data with "C1" and "S1".
            return components.OfType<TorlerenServerWrapper>()
                .GroupBy(s => (s.GetType() + "|" + s.GetCluster() + "|" + s.GetName()).ToUpperInvariant())
                .Any(g => g.Count() > 1);
        }

        public void Dispose()
        {
            components.Clear();
        }

        private string Read(string section, string key)
        {
            return TorlerenParameterWrapper.ReadValue(iniPath, section, key);
        }

        private static bool IsTrue(string value)
        {
            // Only "1" or "true" in any case, after trimming, count as true; "yes", other text or
            // a missing key give false.
            return value != null && (value.Trim() == "1" || value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase));
        }
    }
}
