using System;

namespace JaldeMex.Graphics.Editor
{
    /// <summary>Tracks the active project</summary>
    internal interface IActiveProjectManager
    {
        /// <summary>Event raised when the active project changes.</summary>
        event EventHandler ActiveProjectChanged;

        /// <summary>Name of the active project; may be <c>null</c>.</summary>
        string ActiveProject { get; }

        /// <summary>Must be called by the shell when the active project changes.</summary>
        /// <param name="projectName">Name of the active project.</param>
        void OnActiveProjectChanged(string projectName);
    }
}
