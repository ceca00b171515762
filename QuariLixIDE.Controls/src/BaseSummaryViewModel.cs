namespace JaldeMex.ValraRio.Controls
{
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Command;
    using GalaSoft.MvvmLight.Messaging;
    using JaldeMex.ValraRio.Asb.Web.CommonV1;
    using System;
    using System.Windows;
    using System.Windows.Media;
    /// <summary>
    /// Defines the base class for all Summary View Objects
    /// </summary>
    public abstract class BaseSummaryViewModel : ViewModelBase
    {
        /// <summary>
        /// Notification identifier for the what item has been selected on the view.</summary>
        public const string EntitySelectedNotification = "EntitySelectedNotification";
        /// <summary>
        /// Created once and exposed through OnSelectEntity, so bindings always see the same
        /// command.
        /// </summary>
        private readonly RelayCommand onSelectEntity;
        private readonly TopologyViewConstants.SummaryView.ItemLevel itemLevel;
        private BaseEntity entity;
        private bool isSelected;
        private string tooltipDisplayValue;
        /// <summary>
        /// Initializes a new instance of the <see cref="BaseSummaryViewModel"/> class.
        /// </summary>
        /// <param name="entity">The underlying model object</param>
        /// <param name="level">The level in the hierarchy</param>
        protected BaseSummaryViewModel(BaseEntity entity, TopologyViewConstants.SummaryView.ItemLevel level)
            : base()
        {
            this.Entity = entity;
            this.onSelectEntity = new RelayCommand(this.SelectEntity);
            this.itemLevel = level;
            // Every instance subscribes to the default messenger so that a selection anywhere
            // updates IsSelected on all summary items.
            Messenger.Default.Register<NotificationMessage<BaseEntity>>(this, this.HandleSelectEntityMessage);
        }
        /// <summary>
        /// Gets or sets the underlying model object.
        /// </summary>
        public BaseEntity Entity
        {
            get
            {
                return this.entity;
            }

            set
            {
                this.Set(() => this.Entity, ref this.entity, value);
            }
        }
        /// <summary>
        /// Gets the command that is issued when the user selects this item.
        /// </summary>
        public RelayCommand OnSelectEntity => this.onSelectEntity;
        /// <summary>
        /// Gets the size of the underlying font to use based on the element level
        /// </summary>
        /// <exception cref="InvalidOperationException">ItemLevel is unknown.</exception>
        public double FontSize
        {
            get
            {
                switch (this.itemLevel)
                {
                    case TopologyViewConstants.SummaryView.ItemLevel.TopLevel:
                        // Top and middle levels share 18; only the bottom level is smaller at 16.
                        return TopologyViewConstants.SummaryView.TopLevel.FontSize;
                    case TopologyViewConstants.SummaryView.ItemLevel.MiddleLevel:
                        return TopologyViewConstants.SummaryView.MiddleLevel.FontSize;
                    case TopologyViewConstants.SummaryView.ItemLevel.BottomLevel:
                        return TopologyViewConstants.SummaryView.BottomLevel.FontSize;
                    default:
                        // Reached only if itemLevel holds a value outside the three known levels.
                        throw new InvalidOperationException("Invalid Item Level: " + this.itemLevel.ToString());
                }
            }
        }
        /// <summary>
        /// Gets the length of the border button to use based on the element level
        /// </summary>
        /// <exception cref="InvalidOperationException">ItemLevel is unknown.</exception>
        public double BorderSize
        {
            get
            {
                switch (this.itemLevel)
                {
                    case TopologyViewConstants.SummaryView.ItemLevel.TopLevel:
                        // Top and middle levels use 25 and the bottom level 16, matching the font
                        // size at that level.
                        return TopologyViewConstants.SummaryView.TopLevel.BorderSize;
                    case TopologyViewConstants.SummaryView.ItemLevel.MiddleLevel:
                        return TopologyViewConstants.SummaryView.MiddleLevel.BorderSize;
                    case TopologyViewConstants.SummaryView.ItemLevel.BottomLevel:
                        return TopologyViewConstants.SummaryView.BottomLevel.BorderSize;
                    default:
                        throw new InvalidOperationException("Invalid Item Level: " + this.itemLevel.ToString());
                }
            }
        }
        /// <summary>
        /// Gets the size of the underlying column to use based on the element level
        /// </summary>
        /// <exception cref="InvalidOperationException">ItemLevel is unknown.</exception>
        public GridLength ColumnWidth
        {
            get
            {
                switch (this.itemLevel)
                {
                    case TopologyViewConstants.SummaryView.ItemLevel.TopLevel:
                        return TopologyViewConstants.SummaryView.TopLevel.ColumnWidth;
                    case TopologyViewConstants.SummaryView.ItemLevel.MiddleLevel:
                        return TopologyViewConstants.SummaryView.MiddleLevel.ColumnWidth;
                    case TopologyViewConstants.SummaryView.ItemLevel.BottomLevel:
                        return TopologyViewConstants.SummaryView.BottomLevel.ColumnWidth;
                    default:
                        throw new InvalidOperationException("Invalid Item Level: " + this.itemLevel.ToString());
                }
            }
        }
        /// <summary>
        /// Gets the icon to display on the node.
        /// </summary>
        public Visual Icon => this.entity.Icon;
        /// <summary>
        /// Gets or sets a value indicating whether this item is selected.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return this.isSelected;
            }
            set
            {
                this.Set(() => this.IsSelected, ref this.isSelected, value);
            }
        }
        /// <summary>
        /// Gets the description to display for the tooltip
        /// </summary>
        public virtual string Description
        {
            get
            {
                // Bottom-level items show no description.
                if (this.itemLevel == TopologyViewConstants.SummaryView.ItemLevel.BottomLevel)
                {
                    return string.Empty;
                }
                string description = this.Entity.Comment;
                if (!string.IsNullOrEmpty(description))
                {
                    // A non-empty comment is returned with a ": " prefix so it can follow the name
                    // directly; TooltipDisplayValue is not updated on this path.
                    return ": " + description;
                }
                // Reached only when the comment is null or empty, so the tooltip is set to that
                // same empty value.
                this.TooltipDisplayValue = description;
                return description;
            }
        }
        /// <summary>
        /// Gets the tooltip to display
        /// </summary>
        public string TooltipDisplayValue
        {
            get
            {
                return this.tooltipDisplayValue;
            }

            private set
            {
                this.Set(() => this.TooltipDisplayValue, ref this.tooltipDisplayValue, value);
            }
        }
        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            bool areEqual = this == obj;
            if (areEqual)
            {
                return true;
            }
            // Two view models are equal when their entities are equal, so for servers this follows
            // ServerEntity.Equals on name and type order.
            return obj is BaseSummaryViewModel && Equals(this.Entity, ((BaseSummaryViewModel)obj).Entity);
        }
        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Matches Equals, where two view models with null entities compare equal through
            // object.Equals.
            if (this.entity == null)
            {
                return 0;
            }
            return this.entity.GetHashCode();
        }
        private void HandleSelectEntityMessage(NotificationMessage<BaseEntity> obj)
        {
            if (obj.Notification == EntitySelectedNotification)
            {
                // Matches on exact runtime type and a case-sensitive name, unlike
                // ServerEntity.Equals, which ignores case; every other item with this notification
                // is deselected.
                this.IsSelected = this.Entity != null && obj.Content != null && obj.Content.GetType() == this.Entity.GetType() && obj.Content.Name == this.Entity.Name;
            }
        }
        private void SelectEntity()
        {
            // Set before sending; the same instance also receives the message and re-evaluates
            // IsSelected against its own entity.
            this.IsSelected = true;
            Messenger.Default.Send(new NotificationMessage<BaseEntity>(this.entity, EntitySelectedNotification));
        }
    }
}
