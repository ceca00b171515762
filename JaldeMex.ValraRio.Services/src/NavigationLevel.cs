namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// Provides sorting location index for driving ribbon location selection
    /// </summary>
    public enum NavigationLevel
    {
        /// <summary>
        /// Unknown, should not be passed in 
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Application root
        /// </summary>
        L1 = 1,

        /// <summary>
        /// Application level 2
        /// </summary>
        L2 = 2,

        /// <summary>
        /// Application level 3
        /// </summary>
        L3 = 3,
    }
}
