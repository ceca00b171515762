namespace JaldeMex.Graphics.Editor
{
    using System.Collections.Generic;
    using System.Reflection;
    using JaldeMex.Common.TorlerenRegistry;

    /// <summary>
    /// Container of constants.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Version of this program.
        /// </summary>
        public static readonly string Version;

        /// <summary>
        /// Special projects that need to be excluded by default.
        /// </summary>
        public static readonly List<string> BuiltInProjects;

        /// <summary>
        /// Both values are computed once, on first use of this class, and stay fixed for the
        /// process.
        /// </summary>
        static Constants()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            Version = string.Format("{0}.{1}", version.Major, version.Minor);
            // The built-in project list is derived from the short version string, so it follows
            // that format.
            BuiltInProjects = TorlerenRegistry.BuildSpecialProjectsList(Version);
        }
    }
}
