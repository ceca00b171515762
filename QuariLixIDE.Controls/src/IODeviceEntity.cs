/*
 * Builds a flat, string-only display object for one I/O device. The constructor pulls the device's
 * config browse entity out of a tree node and pushes each of its values through the matching
 * property setter. Each property pairs a private string field with a PropertyMetadata attribute
 * that places it in the General category at a fixed position. The grid therefore gets 41 device
 * rows at positions 4 through 44, after whatever the base entity contributes. The class writes
 * nothing back to the config entity, and no field depends on another, so the order of the
 * constructor's assignments does not change the values held.
 */
using System.ComponentModel;
using JaldeMex.ValraRio.Asb.Web.CommonV1;
using JaldeMex.ValraRio.Services;
using Node = JaldeMex.ValraRio.Asb.Web.CommonV1.Node;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Read-only property-grid view of one I/O device, copied once from its configuration browse
    /// entity. Every value is kept as a string, so no parsing or range checks happen here.
    /// </summary>
    public class IODeviceEntity : BaseEntity
    {
        /// <summary>
        /// The icon key goes to the shared IconProvider instance on every read of Icon, because an
        /// expression-bodied property runs its body each time it is read; this class caches no
        /// visual.
        /// </summary>
        public override System.Windows.Media.Visual Icon => IconProvider.Instance.GetIconVector("aaIconIODevice");

        #region Constructor

        /// <summary>
        /// The constructor keeps no reference to the node or to the config entity once copying is
        /// done, so later changes to either are not reflected here unless the properties are set
        /// again.
        /// </summary>
        public IODeviceEntity(Node node)
        {
            // The node must carry an I/O device config entity; every later line reads from it, so
            // a node of another kind fails here before any property is set.
            var configEntity = node.GetEntity<ConfigBrowseProvider.Entities.IODeviceEntity>();

            //General
            this.Server = configEntity.Server;
            // Name and Comment live in BaseEntity; they are copied here so the grid shows them
            // beside the device's own fields.
            this.Name = configEntity.Name;
            // From here the assignments follow grid positions 5 through 44 in order, with Comment
            // slipped in among them, so comparing this list against the property list shows
            // quickly when a field was added on one side only.
            this.Number = configEntity.Number;
            this.Address = configEntity.Address;
            this.Protocol = configEntity.Protocol;
            this.Port = configEntity.Port;
            this.Mode = configEntity.Mode;
            this.LogWrite = configEntity.LogWrite;
            this.LogRead = configEntity.LogRead;
            this.Cache = configEntity.Cache;
            this.CacheTime = configEntity.CacheTime;
            this.Comment = configEntity.Comment;
            // ProtocolId is copied as a separate string from Protocol; nothing here checks that
            // the two agree.
            this.ProtocolId = configEntity.ProtocolId;
            this.ExternDb = configEntity.ExternDb;
            this.DriverId = configEntity.DriverId;
            // The connection string is assigned unchanged; no trimming or masking is applied on
            // the way into the property.
            this.ConnString = configEntity.ConnString;
            this.Refresh = configEntity.Refresh;
            this.TagPrefix = configEntity.TagPrefix;
            this.LastUpdate = configEntity.LastUpdate;
            this.Remote = configEntity.Remote;
            this.RemoteWrite = configEntity.RemoteWrite;
            this.Time = configEntity.Time;
            this.Period = configEntity.Period;
            this.Phone = configEntity.Phone;
            this.Linked = configEntity.Linked;
            this.CallerId = configEntity.CallerId;
            this.OnConnect = configEntity.OnConnect;
            this.OnHangUp = configEntity.OnHangUp;
            this.OnBrowse = configEntity.OnBrowse;
            this.LiveUpdate = configEntity.LiveUpdate;
            this.LastVarMod = configEntity.LastVarMod;
            this.Memory = configEntity.Memory;
            this.Persist = configEntity.Persist;
            this.TagGen = configEntity.TagGen;
            this.TagGenTemp = configEntity.TagGenTemp;
            this.Priority = configEntity.Priority;
            this.BackgroundPoll = configEntity.BackgroundPoll;
            this.BackgroundPollRate = configEntity.BackgroundPollRate;
            this.PersistFrequency = configEntity.PersistFrequency;
            this.PersistPath = configEntity.PersistPath;
            this.MinUpdate = configEntity.MinUpdate;
            this.StalePeriod = configEntity.StalePeriod;
            // ReadOnly is the last copy. Every value, including a null coming from the config
            // entity, is stored as it is, because no assignment here substitutes a default.
            this.ReadOnly = configEntity.ReadOnly;
        }

        #endregion Constructor

        #region Public Properties

        /// <summary>
        /// The second PropertyMetadata argument orders rows within the General category. Server
        /// starts at 4, which leaves the lower slots to fields declared on the base entity.
        /// </summary>
        [Browsable(true)]
        [PropertyMetadata("General",4)]
        public string Server
        {
            get => this.server;
            // Each setter passes its backing field by ref to the base entity's SetProperty, so
            // that helper decides whether and how the field is replaced. The constructor's
            // assignments all go through these setters rather than writing fields directly.
            set => this.SetProperty(ref this.server, value);
        }

        /// <summary>
        /// Number is kept as a string like the rest, so an empty or non-numeric value is shown as
        /// it stands.
        /// </summary>
        [Browsable(true)]
        [PropertyMetadata("General",5)]
        public string Number
        {
            get => this.number;
            set => this.SetProperty(ref this.number, value);
        }

        /// <summary>
        /// Positions keep rising by one from here. A field inserted between two rows needs its own
        /// number, and every later row must shift up to keep the sequence free of repeats: a new
        /// row at 6 moves Address to 7 and ReadOnly from 44 to 45.
        /// </summary>
        [Browsable(true)]
        [PropertyMetadata("General",6)]
        public string Address
        {
            get => this.address;
            set => this.SetProperty(ref this.address, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",7)]
        public string Protocol
        {
            get => this.protocol;
            set => this.SetProperty(ref this.protocol, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",8)]
        public string Port
        {
            // Port, like CacheTime, Refresh and the poll and persist values further down, carries
            // no unit or range in this class; what the text means is left to the configuration
            // that produced it.
            get => this.port;
            set => this.SetProperty(ref this.port, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",9)]
        public string Mode
        {
            get => this.mode;
            set => this.SetProperty(ref this.mode, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",10)]
        public string LogWrite
        {
            get => this.logWrite;
            set => this.SetProperty(ref this.logWrite, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",11)]
        public string LogRead
        {
            get => this.logRead;
            set => this.SetProperty(ref this.logRead, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",12)]
        public string Cache
        {
            get => this.cache;
            set => this.SetProperty(ref this.cache, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",13)]
        public string CacheTime
        {
            get => this.cacheTime;
            set => this.SetProperty(ref this.cacheTime, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",14)]
        public string ProtocolId
        {
            get => this.protocolId;
            set => this.SetProperty(ref this.protocolId, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",15)]
        public string ExternDb
        {
            get => this.externDb;
            set => this.SetProperty(ref this.externDb, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",16)]
        public string DriverId
        {
            get => this.driverId;
            set => this.SetProperty(ref this.driverId, value);
        }

        /// <summary>
        /// ConnString is shown in the grid exactly as the configuration holds it.
        /// </summary>
        [Browsable(true)]
        [PropertyMetadata("General",17)]
        public string ConnString
        {
            get => this.connString;
            set => this.SetProperty(ref this.connString, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",18)]
        public string Refresh
        {
            get => this.refresh;
            set => this.SetProperty(ref this.refresh, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",19)]
        public string TagPrefix
        {
            get => this.tagPrefix;
            set => this.SetProperty(ref this.tagPrefix, value);
        }

        /// <summary>
        /// LastUpdate reaches the grid in the exact text form the config entity supplied; this
        /// class does no formatting or culture conversion on it.
        /// </summary>
        [Browsable(true)]
        [PropertyMetadata("General",20)]
        public string LastUpdate
        {
            get => this.lastUpdate;
            set => this.SetProperty(ref this.lastUpdate, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",21)]
        public string Remote
        {
            get => this.remote;
            set => this.SetProperty(ref this.remote, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",22)]
        public string RemoteWrite
        {
            get => this.remoteWrite;
            set => this.SetProperty(ref this.remoteWrite, value);
        }

        /// <summary>
        /// Time and Period sit next to each other at positions 23 and 24, but they are stored and
        /// set separately, so changing one never touches the other.
        /// </summary>
        [Browsable(true)]
        [PropertyMetadata("General",23)]
        public string Time
        {
            get => this.time;
            set => this.SetProperty(ref this.time, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",24)]
        public string Period
        {
            get => this.period;
            set => this.SetProperty(ref this.period, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",25)]
        public string Phone
        {
            get => this.phone;
            set => this.SetProperty(ref this.phone, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",26)]
        public string Linked
        {
            get => this.linked;
            set => this.SetProperty(ref this.linked, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",27)]
        public string CallerId
        {
            get => this.callerId;
            set => this.SetProperty(ref this.callerId, value);
        }

        /// <summary>
        /// OnConnect, OnHangUp and OnBrowse are plain strings like the rest; this class only holds
        /// and displays them and never runs or evaluates their contents.
        /// </summary>
        [Browsable(true)]
        [PropertyMetadata("General",28)]
        public string OnConnect
        {
            get => this.onConnect;
            set => this.SetProperty(ref this.onConnect, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",29)]
        public string OnHangUp
        {
            get => this.onHangUp;
            set => this.SetProperty(ref this.onHangUp, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",30)]
        public string OnBrowse
        {
            get => this.onBrowse;
            set => this.SetProperty(ref this.onBrowse, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",31)]
        public string LiveUpdate
        {
            get => this.liveUpdate;
            set => this.SetProperty(ref this.liveUpdate, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",32)]
        public string LastVarMod
        {
            get => this.lastVarMod;
            set => this.SetProperty(ref this.lastVarMod, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",33)]
        public string Memory
        {
            get => this.memory;
            set => this.SetProperty(ref this.memory, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",34)]
        public string Persist
        {
            get => this.persist;
            set => this.SetProperty(ref this.persist, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",35)]
        public string TagGen
        {
            get => this.tagGen;
            set => this.SetProperty(ref this.tagGen, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",36)]
        public string TagGenTemp
        {
            get => this.tagGenTemp;
            set => this.SetProperty(ref this.tagGenTemp, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",37)]
        public string Priority
        {
            get => this.priority;
            set => this.SetProperty(ref this.priority, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",38)]
        public string BackgroundPoll
        {
            get => this.backgroundPoll;
            set => this.SetProperty(ref this.backgroundPoll, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",39)]
        public string BackgroundPollRate
        {
            get => this.backgroundPollRate;
            set => this.SetProperty(ref this.backgroundPollRate, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",40)]
        public string PersistFrequency
        {
            get => this.persistFrequency;
            set => this.SetProperty(ref this.persistFrequency, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",41)]
        public string PersistPath
        {
            get => this.persistPath;
            set => this.SetProperty(ref this.persistPath, value);
        }

        /// <summary>
        /// MinUpdate and StalePeriod are independent strings; nothing here compares them or checks
        /// one against the other.
        /// </summary>
        [Browsable(true)]
        [PropertyMetadata("General",42)]
        public string MinUpdate
        {
            get => this.minUpdate;
            set => this.SetProperty(ref this.minUpdate, value);
        }

        [Browsable(true)]
        [PropertyMetadata("General",43)]
        public string StalePeriod
        {
            get => this.stalePeriod;
            set => this.SetProperty(ref this.stalePeriod, value);
        }

        /// <summary>
        /// ReadOnly here is the device's configured field value, shown as a string. It does not
        /// make the grid row read-only.
        /// </summary>
        [Browsable(true)]
        [PropertyMetadata("General",44)]
        public string ReadOnly
        {
            get => this.readOnly;
            set => this.SetProperty(ref this.readOnly, value);
        }
        #endregion Public Properties

        #region Private Fields
        /// <summary>
        /// Each field backs exactly one property above, and each is null until the constructor
        /// assigns it. There are 41 of them, one for each grid position from 4 to 44.
        /// </summary>
        private string server;
        private string number;
        private string address;
        private string protocol;
        private string port;
        private string mode;
        private string logWrite;
        private string logRead;
        private string cache;
        private string cacheTime;
        private string protocolId;
        private string externDb;
        private string driverId;
        private string connString;
        private string refresh;
        private string tagPrefix;
        private string lastUpdate;
        private string remote;
        private string remoteWrite;
        private string time;
        private string period;
        private string phone;
        private string linked;
        private string callerId;
        private string onConnect;
        private string onHangUp;
        private string onBrowse;
        private string liveUpdate;
        private string lastVarMod;
        private string memory;
        private string persist;
        private string tagGen;
        private string tagGenTemp;
        private string priority;
        private string backgroundPoll;
        private string backgroundPollRate;
        private string persistFrequency;
        private string persistPath;
        private string minUpdate;
        private string stalePeriod;
        /// <summary>
        /// readOnly is the last field. A new device value needs a field here, a property at the
        /// next free position (45) and a copy line in the constructor; without the copy line it
        /// stays null.
        /// </summary>
        private string readOnly;

        #endregion Private Fields
    }
}
