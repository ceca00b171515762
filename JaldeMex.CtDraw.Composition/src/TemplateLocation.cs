namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// The class to store the information of which project library the template is stored in.
    /// </summary>
    public sealed class TemplateLocation
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TemplateLocation"/> class with <paramref name="projectName"/> and <paramref name="relativePath"/>.
        /// </summary>
        /// <param name="projectName">The name of the project that the template is stored in.</param>
        /// <param name="relativePath">The path of the CTM library, which is same as the relative path of the library info.</param>
        public TemplateLocation(string projectName, string relativePath)
        {
            this.ProjectName = projectName;
            // The relative path is the same value the library info uses, so the two can be
            // compared directly.
            this.RelativePath = relativePath;
        }

        /// <summary>
        /// Gets the name of the project.
        /// </summary>
        public string ProjectName
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the path of the CTM library.
        /// </summary>
        public string RelativePath
        {
            get;
            private set;
        }
    }
}
