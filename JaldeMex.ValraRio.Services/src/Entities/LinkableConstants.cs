namespace JaldeMex.ValraRio.Services.Entities
{
    /// <summary>
    /// Property names used by linkable entities.
    /// </summary>
    public static class LinkableConstants
    {
        /// <summary>
        /// The value matches the ILinkable property name, so it can be used in property change
        /// notices.
        /// </summary>
        public const string IsDatabaseTypeDefined = "IsDatabaseTypeDefined";
    }
}
