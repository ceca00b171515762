/*
 * Carries a change to the set of modified entities: a HasUpdates flag, the kind of event, the
 * entity involved and the edit state it had before the change. The values are set only in the
 * constructor.
 */
namespace JaldeMex.ValraRio.Services
{
    public class ModifiedEntitiesChangedArgs
    {
        public ModifiedEntitiesChangedArgs(bool hasUpdates, ModifiedEntitiesChangedEvent eventType, IClientEntity entity, EditState oldEntityState)
        {
            HasUpdates = hasUpdates;
            Event = eventType;
            Entity = entity;
            OldEntityState = oldEntityState;
        }

        public bool HasUpdates { get; private set; }
        public ModifiedEntitiesChangedEvent Event { get; private set; }
        public IClientEntity Entity { get; private set; }
        public EditState OldEntityState { get; private set; }
    }
}
