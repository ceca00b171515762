namespace JaldeMex.Graphics.Editor
{
    using System;
    using JaldeMex.Common.IniFile;

    /// <summary>
    /// Manages the state of the active project.
    /// </summary>
    internal sealed class ActiveProjectManager : IActiveProjectManager
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ActiveProjectManager"/> class.
        /// </summary>
        /// <param name="serviceProvider">The <see cref="IServiceProvider"/> to load dependencies from.</param>
        public ActiveProjectManager(IServiceProvider serviceProvider)
        {
            // When no ini-file service is registered, the active project starts as null instead of
            // failing.
            var iniFile = serviceProvider.GetService<ITorlerenIniFile>();

            // load the initial active project from the ini file
            this.ActiveProject = iniFile?.IniFile.GetString("CtEdit", "LASTDATABASE", null);
        }

        /// <summary>
        /// Occurs when the active project has been changed.
        /// </summary>
        public event EventHandler ActiveProjectChanged;

        /// <summary>
        /// Gets the active project.
        /// </summary>
        public string ActiveProject { get; private set; }

        /// <summary>
        /// Updates the active project and notifies listeners that the active project has changed.
        /// </summary>
        /// <param name="projectName">The name of the new active project.</param>
        public void OnActiveProjectChanged(string projectName)
        {
            // The comparison ignores case, so a change that differs only in letter case raises no
            // event.
            if (string.Equals(this.ActiveProject, projectName, StringComparison.CurrentCultureIgnoreCase))
                return;

            // The property is set before the event is raised, so handlers read the new project.
            this.ActiveProject = projectName;
            this.ActiveProjectChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
