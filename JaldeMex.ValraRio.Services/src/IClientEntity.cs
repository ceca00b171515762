using System.ComponentModel;
using JaldeMex.ValraRio.Services.Entities;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// Represents a client-side entity.
    /// </summary>
    public interface IClientEntity : IEntity, IClientEntityMutator, ILinkable, INotifyPropertyChanged
    {
        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="IClientEntity"/> is local, and not a published, distributed entity.
        /// </summary>
        EditState EditState { get; set; }

        /// <summary>
        /// Gets or sets the added identifier.  This is a local, temporary Id used to distinguish
        /// separate entities with no persisted primary key.  All instances of this type must have
        /// a unique positive value and the value of zero is a flag indicating no assigned value.
        /// </summary>
        int AddedId { get; set; }

        /// <summary>
        /// Gets the row number.
        /// </summary>
        /// <value>
        /// The row number.
        /// </value>
        string RowNumber { get; }

        /// <summary>
        /// Gets the entity definition associated with this instance.
        /// </summary>
        IEntityDefinition EntityDefinition { get; }

        /// <summary>
        /// Gets the modified fields.
        /// </summary>
        IReadOnlyEntityFields ModifiedFields { get; }

        #endregion

        /// <summary>
        /// Notifies the property changed for standard values.
        /// </summary>
        /// <param name="field">The field.</param>
        void NotifyStandardValuesPropertyChanged(string field);

        /// <summary>
        /// Notifies the property changed for readonly fields
        /// </summary>
        /// <param name="field">The field.</param>
        void NotifyReadOnlyPropertyChanged(string field);
    }
}
