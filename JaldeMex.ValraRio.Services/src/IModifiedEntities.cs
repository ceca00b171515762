using System;
using System.Collections.Generic;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// Manages the collection of changed entities per server and provides change tracking capabilities.
    /// </summary>
    public interface IModifiedEntities
    {
        /// <summary>
        /// Event occurring when the modified entities contents have changed.
        /// </summary>
        event EventHandler<ModifiedEntitiesChangedArgs> Changed;

        /// <summary>
        /// Modifies the specified entity.   This will be reflected as an update operation once saved.
        /// If the entity is marked as Added it will remain in the Added state.
        /// If the entity is marked as Deleted it will be removed from the deleted list.
        /// </summary>
        /// <param name="entity">The entity to be updated.</param>
        /// <param name="force">Forces the entity modification flag.</param>
        void Modify(IClientEntity entity, bool force);

        /// <summary>
        /// Deletes the specified entity if it has previously been added or modified.
        /// </summary>
        /// <param name="entity">The entity to be deleted.</param>
        /// <returns>
        /// True if the entity is added.
        /// </returns>
        bool Delete(IClientEntity entity);

        /// <summary>
        /// Marks the specified entity as added regardless of its current state.  This will be reflected as an
        /// add operation once saved to the repository.
        /// </summary>
        /// <param name="entity">The entity to be marked as added.</param>
        void Add(IClientEntity entity);

        /// <summary>
        /// Markes the specified entity as an Add placeholder.
        /// </summary>
        /// <param name="entity">The entity to be marked as added.</param>
        void AddPlaceholder(IClientEntity entity);

        /// <summary>
        /// Marks all entities as unmodified.
        /// </summary>
        void Clear();

        /// <summary>
        /// Gets the entity with the specified identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="entity">The entity represented by the identifier.</param>
        /// <returns>True if the identifier is found, and the entity populated with the identified entity.</returns>
        bool TryGetEntity(string id, out IClientEntity entity);

        /// <summary>
        /// Gets a collection of added entities.
        /// </summary>
        /// <returns>The added entities.</returns>
        IEnumerable<IClientEntity> GetAddedEntities();

        /// <summary>
        /// Gets a collection of the added and add placeholder entities.
        /// </summary>
        /// <returns>The added entities.</returns>
        IEnumerable<IClientEntity> GetAddedAndPlaceholderEntities();

        /// <summary>
        /// Gets a collection of modified entities.
        /// </summary>
        /// <returns>The modified entities.</returns>
        IEnumerable<IClientEntity> GetModifiedEntities();

        /// <summary>
        /// Gets a collection of deleted entities.
        /// </summary>
        /// <returns>The deleted entities.</returns>
        IEnumerable<IClientEntity> GetDeletedEntities();
    }

    /// <summary>
    /// Provides enumeration of the state of a client entity.
    /// </summary>
    public enum EditState
    {
        /// <summary>
        /// Entity has no changes.
        /// </summary>
        NoChange,

        /// <summary>
        /// Entity has been modified.
        /// </summary>
        Modified,

        /// <summary>
        /// Entity has been deleted.
        /// </summary>
        Deleted,

        /// <summary>
        /// Entity is a new entity.
        /// </summary>
        Added,

        /// <summary>
        /// Entity is an add placeholder entity
        /// </summary>
        Placeholder,

        /// <summary>
        /// Entity is an add placeholder entity in the deleted state
        /// </summary>
        DeletedPlaceholder,
        
        /// <summary>
        /// Entity has been modified
        /// </summary>
        ExplicitModified
    }
}
