namespace JaldeMex.ValraRio.Controls
{
    using JaldeMex.ValraRio.Asb.Web.CommonV1;
    using JaldeMex.ValraRio.Services;
    using JaldeMex.ConfigBrowseProvider.Entities;
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Markup;
    /// <summary>
    /// Represents a Server within the topology hierarchy
    /// </summary>
    public abstract class ServerEntity : BaseEntity
    {
        /// <summary>
        /// Fixed at construction; when false, ServerMode always reads empty, which in turn makes
        /// ModeNumber empty.
        /// </summary>
        private readonly bool modeExists;
        private string networkAddress;
        private string cluster;
        private string serverPort;
        private string serverMode;
        /// <summary>
        /// Initializes a new instance of the <see cref="ServerEntity"/> class.
        /// </summary>
        /// <param name="node">The ASB node</param>
        /// <param name="modeExists">Whether this server has a mode property</param>
        protected ServerEntity(Node node, bool modeExists)
        {
            // Name comes from the node itself, while the other fields come from the entity payload
            // of the same node.
            this.Name = node.Name;
            JaldeMex.ConfigBrowseProvider.Entities.ServerEntity server = node.GetEntity<JaldeMex.ConfigBrowseProvider.Entities.ServerEntity>();
            this.Comment = server.Comment;
            this.Cluster = server.Cluster;
            this.ServerPort = server.ServerPort;
            this.NetworkAddress = server.NetworkAddress;
            this.ServerMode = server.ServerMode;
            // Set after ServerMode was assigned; the stored mode is kept either way, and this flag
            // only decides whether the getter exposes it.
            this.modeExists = modeExists;
        }
        /// <summary>
        /// Gets the Mode number that is specified for the server.
        /// </summary>
        /// <remarks>
        /// Will return an empty string if the <see cref="ServerMode"/> does not start
        /// with a recognized mode.
        /// </remarks>
        public virtual string ModeNumber
        {
            get
            {
                // Tries Primary then Standby; the first enum name that prefixes ServerMode wins,
                // ignoring case, so "primary server" gives "1" and "Standby" gives "2".
                foreach (ServerModeValue enumValue in Enum.GetValues(typeof(ServerModeValue)))
                {
                    // A null stored mode on a server with a mode would throw here; an empty mode
                    // matches nothing and falls through.
                    if (this.ServerMode.StartsWith(enumValue.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        return ((int)enumValue).ToString();
                    }
                }
                // Also the result whenever modeExists is false, because ServerMode then reads as
                // an empty string.
                return string.Empty;
            }
        }
        /// <summary>
        /// Gets or sets the network address mode this server uses and is running under
        /// </summary>
        [Browsable(true)]
        [PropertyMetadata("Communication", 400)]
        public string NetworkAddress
        {
            get
            {
                return this.networkAddress;
            }
            set
            {
                this.SetProperty(ref this.networkAddress, value);
            }
        }
        /// <summary>
        /// Gets or sets Cluster
        /// </summary>
        [Browsable(true)]
        [PropertyMetadata("General", 300)]
        public string Cluster
        {
            get
            {
                return this.cluster;
            }
            set
            {
                this.SetProperty(ref this.cluster, value);
            }
        }
        /// <summary>
        /// Gets or sets ServerPort
        /// </summary>
        [Browsable(true)]
        [PropertyMetadata("Communication", 500, LinkedProperty = nameof(Cluster))]
        public string ServerPort
        {
            get
            {
                return this.serverPort;
            }
            set
            {
                this.SetProperty(ref this.serverPort, value);
            }
        }
        /// <summary>
        /// Gets or sets the ServerMode
        /// </summary>
        /// <remarks>
        /// This returns an empty string if <see cref="modeExists"/> is false, for uses
        /// where the server has no mode number associated with it.
        /// </remarks>
        [Browsable(true)]
        [PropertyMetadata("General", 200, LinkedProperty = nameof(ModeNumber))]
        public string ServerMode
        {
            get
            {
                return this.modeExists ? this.serverMode : string.Empty;
            }
            set
            {
                this.SetProperty(ref this.serverMode, value);
            }
        }
        /// <summary>
        /// Gets a value indicating whether the Mode Number field should be shown in the details view.
        /// </summary>
        public virtual bool IsModeNumberVisible => true;
        /// <summary>
        /// Gets a value indicating whether the Cluster field should be shown in the details view.
        /// </summary>
        public virtual bool IsClusterVisible => true;
        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            // Two servers are equal when their names match ignoring case and OrderOnType matches,
            // so a report server and another server type with the same name stay distinct.
            return obj is ServerEntity server
                && this.Name.Equals(server.Name, StringComparison.OrdinalIgnoreCase)
                && this.OrderOnType() == server.OrderOnType();
        }
        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // The name is hashed ignoring case, as Equals compares it, so "Srv" and "SRV"
            // compare equal and hash the same.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name) + this.OrderOnType();
        }
        /// <summary>
        /// Values understood for the mode 
        /// </summary>
        private enum ServerModeValue
        {
            /// <summary>
            /// Server is Primary
            /// </summary>
            Primary = 1,

            /// <summary>
            /// Server is Standby
            /// </summary>
            Standby = 2,
        }
    }
}
