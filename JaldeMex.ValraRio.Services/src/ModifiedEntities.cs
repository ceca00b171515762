/*
 * Tracks edits held on the client before they are saved. Edited or deleted existing entities are
 * keyed by Id, while new and placeholder entities are keyed by an AddedId issued in sequence.
 * Modify, Delete, Add and AddPlaceholder move an entity's EditState between states and keep the
 * two dictionaries in step with it. Each change raises Changed with the previous state and a flag
 * saying whether any real change is pending, and Clear drops everything.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.ValraRio.Services
{
    public class ModifiedEntities : IModifiedEntities
    {
        /// <summary>
        /// Holds entities in the Modified, ExplicitModified or Deleted state, keyed by Id. The
        /// added dictionary holds Added and Placeholder entities, keyed by AddedId.
        /// </summary>
        private ConcurrentDictionary<string, IClientEntity> modified = new ConcurrentDictionary<string, IClientEntity>();
        private ConcurrentDictionary<int, IClientEntity> added = new ConcurrentDictionary<int, IClientEntity>();
               
        /// <summary>
        /// Add and AddPlaceholder share this counter, and Clear does not reset it.
        /// </summary>
        private int addedId = 0;

        public event EventHandler<ModifiedEntitiesChangedArgs> Changed;

        public void Modify(IClientEntity entity, bool force)
        {
            // The state is captured before the switch changes it, so the Changed event can report
            // what the entity was before.
            var previousState = entity.EditState;
            var modified = entity.HasModifiedFields();
            switch (entity.EditState)
            {
                // An untouched placeholder stays as it is and raises no event, and it becomes
                // Added only once it has modified fields.
                case EditState.Placeholder:
                    if (!modified)
                        return;
                    entity.EditState = EditState.Added;
                    added[entity.AddedId] = entity;
                    break;
                case EditState.Added:
                    // An added entity whose changes have all been undone goes back to Placeholder
                    // but stays in the added dictionary.
                    if (!modified)
                    {
                        entity.EditState = EditState.Placeholder;
                    }
                    added[entity.AddedId] = entity;
                    break;
                case EditState.Modified:
                    // A forced modify only upgrades the state, because the entity is already held
                    // in the modified dictionary.
                    if (force)
                    {
                        entity.EditState = EditState.ExplicitModified;
                        break;
                    }
                    if (!modified)
                    {
                        entity.EditState = EditState.NoChange;
                        this.modified.TryRemove(entity.Id, out _);
                    }
                    else
                        this.modified[entity.Id] = entity;
                    break;
                case EditState.NoChange:
                    if (!modified && !force)
                        return;
                    entity.EditState = force ? EditState.ExplicitModified : EditState.Modified;
                    this.modified[entity.Id] = entity;
                    break;
                // Modifying a deleted entity undoes the deletion. It stays tracked if it has
                // changes or is forced, and is otherwise restored to NoChange and removed.
                case EditState.Deleted:
                    if (modified || force)
                    {
                        entity.EditState = force ? EditState.ExplicitModified : EditState.Modified;
                        this.modified[entity.Id] = entity;
                    }
                    else
                    {
                        entity.EditState = EditState.NoChange;
                        this.modified.TryRemove(entity.Id, out _);
                    }
                    break;
                // ExplicitModified is final for Modify, so nothing changes and no event is raised.
                case EditState.ExplicitModified:
                    return;
            }
            OnChanged(ModifiedEntitiesChangedEvent.Modify, entity, previousState);
        }

        public bool Delete(IClientEntity entity)
        {
            var previousState = entity.EditState;
            var wasPlaceholder = false;
            // New and placeholder entities are dropped entirely and the method returns true. Every
            // other entity is kept in the modified dictionary as Deleted so that
            // GetDeletedEntities can report it.
            switch (entity.EditState)
            {
                case EditState.Added:
                case EditState.Placeholder:
                    entity.EditState = EditState.DeletedPlaceholder;
                    added.TryRemove(entity.AddedId, out _);
                    wasPlaceholder = true;
                    break;
                default:
                    entity.EditState = EditState.Deleted;
                    modified[entity.Id] = entity;
                    break;
            }
            OnChanged(ModifiedEntitiesChangedEvent.Delete, entity, previousState);
            return wasPlaceholder;
        }

        public void Add(IClientEntity entity)
        {
            var previousState = entity.EditState;
            // The first Add gets AddedId 0, the next call gets 1, and so on.
            entity.AddedId = addedId++;
            entity.EditState = EditState.Added;
            added[entity.AddedId] = entity;
            OnChanged(ModifiedEntitiesChangedEvent.Add, entity, previousState);
        }

        public void AddPlaceholder(IClientEntity entity)
        {
            var previousState = entity.EditState;
            // Assignment of AddedId must be before setting EditState, 
            // so that anything reacting to the new EditState already sees the correct AddedId.
            entity.AddedId = addedId++;
            entity.EditState = EditState.Placeholder;
            added[entity.AddedId] = entity;
            OnChanged(ModifiedEntitiesChangedEvent.AddPlaceholder, entity, previousState);
        }

        public bool TryGetEntity(string id, out IClientEntity entity)
        {
            return modified.TryGetValue(id, out entity);
        }

        public IEnumerable<IClientEntity> GetAddedEntities()
        {
            // Placeholders without changes are left out, which is the only difference from
            // GetAddedAndPlaceholderEntities.
            return added.Values.Where(e => e.EditState != EditState.Placeholder);
        }

        public IEnumerable<IClientEntity> GetAddedAndPlaceholderEntities()
        {
            return added.Values;
        }

        public IEnumerable<IClientEntity> GetModifiedEntities()
        {
            return modified.Values.Where(entity => (entity.EditState == EditState.Modified) || (entity.EditState == EditState.ExplicitModified));
        }

        public IEnumerable<IClientEntity> GetDeletedEntities()
        {
            return modified.Values.Where(entity => entity.EditState == EditState.Deleted);
        }

        /// <summary>
        /// Only entities in the modified dictionary are reset to NoChange, while added entities
        /// keep their current state. Both dictionaries are then replaced with new ones rather than
        /// emptied.
        /// </summary>
        public void Clear()
        {
            foreach (var entity in modified.Values)
            {
                entity.EditState = EditState.NoChange;
            }
            modified = new ConcurrentDictionary<string, IClientEntity>();
            added = new ConcurrentDictionary<int, IClientEntity>();
            OnChanged(ModifiedEntitiesChangedEvent.Clear, null, EditState.NoChange);
        }

        private void OnChanged(ModifiedEntitiesChangedEvent eventType, IClientEntity entity, EditState oldEntityState)
        {
            // The flag is true if any modified or deleted entry exists, or any added entry that is
            // not a placeholder. Clear passes a null entity.
            Changed?.Invoke(this, new ModifiedEntitiesChangedArgs(modified.Any() || added.Any(e => e.Value.EditState != EditState.Placeholder), eventType, entity, oldEntityState));
        }
    }
}
