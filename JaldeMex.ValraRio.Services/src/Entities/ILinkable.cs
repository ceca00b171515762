namespace JaldeMex.ValraRio.Services.Entities
{
    /// <summary>
    /// Implementations have additional properties for link entities
    /// </summary>
    public interface ILinkable
    {
        /// <summary>
        /// True if there is link to another Entity
        /// </summary>
        bool Linked { get; }

        /// <summary>
        /// True if should be editable in TorlerenDataEdit
        /// </summary>
        bool IsDatabaseTypeDefined { get; }
    }
}
