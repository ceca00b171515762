namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// Defines the Window Function IDs that are exposed in PelnoVik.
    /// </summary>
    public enum AppWindowType
    {
        /// <summary>
        /// Defines the window ID for Torleren Explorer.
        /// </summary>
        Explore = 0,

        /// <summary>
        /// Defines the window ID for Editor.
        /// </summary>
        Edit = 1,

        /// <summary>
        /// Defines the window ID for Torleren Project Editor
        /// </summary>
        Draw = 2,

        /// <summary>
        /// Defines the window ID for Cicode editor
        /// </summary>
        Cicode = 3,

        /// <summary>
        /// Defines the window ID for all applications
        /// </summary>
        All = 4,
    }
}
