/*
 * Plain data classes describe the items of a project's configuration browse tree (clusters,
 * computers, network addresses, servers and I/O devices) and one project of a built package. Every
 * property is a string, including ports, modes, flags and times, so values keep their
 * configuration text and any parsing is left to the callers. Most classes carry an EntityTypeName
 * text constant, but the ServerEntity base and ProjectSummaryDetailsModel have none. Items refer
 * to each other only through string properties, never through object references.
 */
namespace JaldeMex.ConfigBrowseProvider.Entities
{
    /// <summary>A cluster of a project, as the configuration browse tree serves it.</summary>
    public class ClusterEntity
    {
        /// <summary>
        /// A const value is compiled into the code that reads it, so changing it later means that
        /// code must be rebuilt too.
        /// </summary>
        public const string EntityTypeName = "Vjc.Config.ClusterEntity";

        public string Name { get; set; }

        public string Comment { get; set; }
    }

    /// <summary>A computer of a project (its DNS name and comment).</summary>
    public class ComputerEntity
    {
        /// <summary>
        /// The type name text ends in DeviceEntity, not ComputerEntity, so anything that matches by
        /// the class name will not find this constant's value.
        /// </summary>
        public const string EntityTypeName = "Vjc.Config.DeviceEntity";

        public string Name { get; set; }

        public string Comment { get; set; }

        public string DnsName { get; set; }
    }

    /// <summary>A network address of a computer.</summary>
    public class NetworkAddressEntity
    {
        public const string EntityTypeName = "Vjc.Config.NetworkAddressEntity";

        public string Name { get; set; }

        public string Address { get; set; }

        public string Comment { get; set; }

        /// <summary>
        /// Refers to its computer as text, not as a ComputerEntity, so linking the two means
        /// matching strings.
        /// </summary>
        public string Computer { get; set; }
    }

    /// <summary>A server process of a cluster (alarm, report, trend, I/O).</summary>
    public class ServerEntity
    {
        /// <summary>
        /// ServerEntity has no EntityTypeName of its own, so reading
        /// AlarmServerEntity.EntityTypeName or OpcServerEntity.EntityTypeName gets the subclass
        /// constant.
        /// </summary>
        public string Name { get; set; }

        public string Comment { get; set; }

        public string Cluster { get; set; }

        /// <summary>
        /// Ports are kept as text, so a value that is not a number stays as it is, and callers must
        /// parse and check it themselves.
        /// </summary>
        public string ServerPort { get; set; }

        public string NetworkAddress { get; set; }

        public string ServerMode { get; set; }
    }

    /// <summary>An alarm server with its database port and memory settings.</summary>
    public class AlarmServerEntity : ServerEntity
    {
        public const string EntityTypeName = "Vjc.Config.AlarmServerEntity";

        public string DbPort { get; set; }

        public string ExtendedMemory { get; set; }
    }

    /// <summary>An OPC server with its control and override settings.</summary>
    public class OpcServerEntity : ServerEntity
    {
        public const string EntityTypeName = "Vjc.Config.OpcServerEntity";

        public string CtrlMode { get; set; }

        public string Field { get; set; }

        public string Hierarchy { get; set; }

        public string Override { get; set; }

        public string OverrideMode { get; set; }

        public string Status { get; set; }

        public string Valid { get; set; }
    }

    /// <summary>An I/O device with its communication settings, all kept as the configuration text.</summary>
    public class IODeviceEntity
    {
        /// <summary>
        /// Every setting here is text, including flags such as ReadOnly and rates such as
        /// BackgroundPollRate, so both empty and null values remain possible.
        /// </summary>
        public const string EntityTypeName = "Vjc.Config.IODeviceEntity";

        public string Address { get; set; }

        public string BackgroundPoll { get; set; }

        public string BackgroundPollRate { get; set; }

        public string Cache { get; set; }

        public string CacheTime { get; set; }

        public string CallerId { get; set; }

        public string Comment { get; set; }

        public string ConnString { get; set; }

        public string DriverId { get; set; }

        public string ExternDb { get; set; }

        public string LastUpdate { get; set; }

        public string LastVarMod { get; set; }

        public string Linked { get; set; }

        public string LiveUpdate { get; set; }

        public string LogRead { get; set; }

        public string LogWrite { get; set; }

        public string Memory { get; set; }

        public string MinUpdate { get; set; }

        public string Mode { get; set; }

        public string Name { get; set; }

        public string Number { get; set; }

        public string OnBrowse { get; set; }

        public string OnConnect { get; set; }

        public string OnHangUp { get; set; }

        public string Period { get; set; }

        public string Persist { get; set; }

        public string PersistFrequency { get; set; }

        public string PersistPath { get; set; }

        public string Phone { get; set; }

        public string Port { get; set; }

        public string Priority { get; set; }

        public string Protocol { get; set; }

        public string ProtocolId { get; set; }

        public string ReadOnly { get; set; }

        public string Refresh { get; set; }

        public string Remote { get; set; }

        public string RemoteWrite { get; set; }

        public string Server { get; set; }

        public string StalePeriod { get; set; }

        public string TagGen { get; set; }

        public string TagGenTemp { get; set; }

        public string TagPrefix { get; set; }

        public string Time { get; set; }
    }

    /// <summary>One project of a built package: its name, version and description.</summary>
    public class ProjectSummaryDetailsModel
    {
        public string Name { get; set; }

        /// <summary>
        /// Version is text: StringExtensions.ParseVersion can read it, and ToSimpleString writes a
        /// Version back without its trailing zero parts.
        /// </summary>
        public string Version { get; set; }

        public string Description { get; set; }
    }
}
