/*
 * Shared string identifiers used across the services: instance names, hierarchy names, node type
 * names, entity type names, a logging category and default URLs. All but one are compile-time
 * constants. The exception is BuiltInProjects, a list filled once by a registry call when the
 * class is first initialized.
 */
using System.Collections.Generic;

namespace JaldeMex.ValraRio.Services
{
    public static class Constants
    {
        //instances
        public const string ConfigInstanceName = "ConfigProvider";
        /// <summary>
        /// Const values are copied into every assembly that references them when that assembly is
        /// compiled, so changing one of these requires rebuilding the callers as well as this
        /// project.
        /// </summary>
        public const string ConfigHostUrl = "http://localhost:12345";
        public const string DeploymentInstanceName = "DeploymentServer";

        //hierarchies
        public const string ProjectsHierarchyName = "Projects";
        public const string MiscellaneousHierarchyName = "Miscellaneous";
        public const string LicenseHierarchyName = "License";
        public const string TopologyClusterHierarchyName = "TopologyClusterProjectBased";
        public const string TopologyMachineHierarchyName = "TopologyMachineProjectBased";
        public const string TopologyGenericHierarchyName = "TopologyGenericProjectBased";
        public const string TopologyOnePassHierarchyName = "TopologyOnePassProjectBased";
        public const string PackageHierarchyName = "PackageView";
        public const string DeviceHierarchyName = "DeviceView";

        //node types
        public const string ProjectNodeType = "ScadaProject";
        public const string IncludeNodeType = "IncludeProject";
        public const string PackageNodeType = "Package";
        public const string DeviceNodeType = "Device";
        public const string ClusterNodeType = "Cluster";
        public const string NetworkAddressNodeType = "NetworkAddress";
        public const string AlarmServerNodeType = "AlarmServer";
        public const string TrendServerNodeType = "TrendServer";
        public const string IOServerNodeType = "IOServer";
        public const string ReportServerNodeType = "ReportServer";
        public const string OpcServerNodeType = "OpcServer";
        public const string IODeviceNodeType = "IODevice";

        //entity types
        public const string IncludeEntity = "Vjc.Config.IncludeProjectEntity";
        public const string PackageEntity = "Vjc.Config.PackageEntity";
        public const string DeviceEntity = "Vjc.Config.DeviceEntity";
        public const string ClusterEntity = "Vjc.Config.ClusterEntity";
        public const string NetworkAddressEntity = "Vjc.Config.NetworkAddressEntity";
        public const string AlarmServerEntity = "Vjc.Config.AlarmServerEntity";
        public const string TrendServerEntity = "Vjc.Config.TrendServerEntity";
        public const string IOServerEntity = "Vjc.Config.IOServerEntity";
        public const string ReportServerEntity = "Vjc.Config.ReportServerEntity";
        public const string OpcServerEntity = "Vjc.Config.OpcServerEntity";
        public const string IODeviceEntity = "Vjc.Config.IODeviceEntity";
        /// <summary>
        /// Unlike its neighbours this entity name carries no namespace prefix, and the one after it
        /// uses a different prefix from the rest of the group.
        /// </summary>
        public const string TimestampedEntity = "TimestampedEntity";
        public const string DeploymentDeviceEntity = "Asb.Deployment.DeviceEntity";

        //logging
        public const string ServicesLoggingCategory = "Services";

        public const string AELManagerUrlDefault = "http://localhost/AELicenseManager";

        /// <summary>
        /// Static readonly fixes only the reference: every caller shares this one list instance,
        /// and its contents can still be changed. It is built during type initialization, so an
        /// exception from the registry call surfaces as a TypeInitializationException on first
        /// access. Reading the const fields above does not trigger that initialization.
        /// </summary>
        public static readonly List<string> BuiltInProjects = JaldeMex.Common.TorlerenRegistry.TorlerenRegistry.BuildSpecialProjectsList("8.40");
    }
}
