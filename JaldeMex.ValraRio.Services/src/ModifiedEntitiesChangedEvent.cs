namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// Provides event types for <see cref="ModifiedEntitiesChangedArgs"/>.
    /// </summary>
    public enum ModifiedEntitiesChangedEvent
    {
        /// <summary>
        /// An entity has been modified.
        /// </summary>
        Modify,

        /// <summary>
        /// An entity has been deleted.
        /// </summary>
        Delete,

        /// <summary>
        /// An entity has been added.
        /// </summary>
        Add,

        /// <summary>
        /// An add placeholder has been added
        /// </summary>
        AddPlaceholder,

        /// <summary>
        /// The modified entities have been reset.
        /// </summary>
        Reset,

        /// <summary>
        /// The modified entities have been cleared.
        /// </summary>
        Clear
    }
}
