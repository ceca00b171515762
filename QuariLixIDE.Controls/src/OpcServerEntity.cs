namespace JaldeMex.ValraRio.Controls
{
    using JaldeMex.ValraRio.Asb.Web.CommonV1;
    using JaldeMex.ValraRio.Services;
    using JaldeMex.ConfigBrowseProvider.Entities;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Markup;
    using System.Windows.Media;
    /// <summary>
    /// Represents an OPC Server within the topology hierarchy
    /// </summary>
    internal class OpcServerEntity : ServerEntity
    {
        /// <summary>
        /// Values are copied once from the browse entity when constructed; later changes to the
        /// source node are not picked up.
        /// </summary>
        private string ctrlMode;
        private string field;
        private string hierarchy;
        private string @override;
        private string overrideMode;
        private string status;
        private string valid;
        /// <summary>
        /// Initializes a new instance of the <see cref="OpcServerEntity"/> class.
        /// </summary>
        /// <param name="node">The source of the entity.</param>
        public OpcServerEntity(Node node)
            : base(node, false)
        {
            // Reads the same node as the base constructor, which already filled name, comment,
            // cluster, port, address and mode from it.
            JaldeMex.ConfigBrowseProvider.Entities.OpcServerEntity opcServer = node.GetEntity<JaldeMex.ConfigBrowseProvider.Entities.OpcServerEntity>();
            // Each assignment goes through SetProperty, so these raise change notifications during
            // construction.
            this.CtrlMode = opcServer.CtrlMode;
            this.Field = opcServer.Field;
            this.Hierarchy = opcServer.Hierarchy;
            this.Override = opcServer.Override;
            this.OverrideMode = opcServer.OverrideMode;
            this.Status = opcServer.Status;
            this.Valid = opcServer.Valid;
        }
        /// <summary>
        /// Gets or sets CtrlMode.
        /// </summary>
        [Browsable(true)]
        [PropertyMetadata("Other", 808)]
        public string CtrlMode
        {
            get
            {
                return this.ctrlMode;
            }
            set
            {
                this.SetProperty(ref this.ctrlMode, value);
            }
        }
        /// <summary>
        /// Gets or sets Field.
        /// </summary>
        [Browsable(true)]
        [PropertyMetadata("Other", 804)]
        public string Field
        {
            get
            {
                return this.field;
            }
            set
            {
                this.SetProperty(ref this.field, value);
            }
        }
        /// <summary>
        /// Gets or sets Hierarchy.
        /// </summary>
        [Browsable(true)]
        [PropertyMetadata("Other", 803)]
        public string Hierarchy
        {
            get
            {
                return this.hierarchy;
            }
            set
            {
                this.SetProperty(ref this.hierarchy, value);
            }
        }
        /// <summary>
        /// Gets or sets Override.
        /// </summary>
        [Browsable(true)]
        [PropertyMetadata("Other", 807)]
        public string Override
        {
            get
            {
                return this.@override;
            }
            set
            {
                this.SetProperty(ref this.@override, value);
            }
        }
        /// <summary>
        /// Gets or sets OverrideMode.
        /// </summary>
        [Browsable(true)]
        [PropertyMetadata("Other", 806)]
        public string OverrideMode
        {
            get
            {
                return this.overrideMode;
            }
            set
            {
                this.SetProperty(ref this.overrideMode, value);
            }
        }
        /// <summary>
        /// Gets or sets Status.
        /// </summary>
        [Browsable(true)]
        [PropertyMetadata("Other", 809)]
        public string Status
        {
            get
            {
                return this.status;
            }
            set
            {
                this.SetProperty(ref this.status, value);
            }
        }
        /// <summary>
        /// Gets or sets Valid.
        /// </summary>
        [Browsable(true)]
        [PropertyMetadata("Other", 805)]
        public string Valid
        {
            get
            {
                return this.valid;
            }
            set
            {
                this.SetProperty(ref this.valid, value);
            }
        }
        /// <summary>
        /// Gets the Icon to display for the server.
        /// </summary>
        public override Visual Icon => IconProvider.Instance.GetIconVector("aaIconKeys");
        /// <summary>
        /// Gets a value indicating whether the Mode Number field should be shown in the details view.
        /// </summary>
        public override bool IsModeNumberVisible => false;
        /// <summary>
        /// Gets a value indicating whether the Cluster field should be shown in the details view.
        /// </summary>
        public override bool IsClusterVisible => false;
    }
}
