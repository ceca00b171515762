/*
 * Defines the contracts for a browser's project and library selection, its item rows and the
 * source of unsaved-change notices, and implements the selection. ProjectAndLibraryViewModel keeps
 * one project and one library, each "*" (all) at first. It raises SelectionChanged only when a
 * setter, or SelectItem, actually changes either of them. Clone copies the selection into a new
 * instance and can narrow "*" to the active project and that project's first library, found
 * through the data access.
 */
using System;
using System.Linq;
using JaldeMex.Graphics.Analyzer;
using JaldeMex.Graphics.Common;
using JaldeMex.Graphics.Model;
using JaldeMex.SCADASystem;

namespace JaldeMex.Graphics.Browser
{
    /// <summary>The project and library (folder path) selected in a browser.</summary>
    public interface IProjectAndLibraryViewModel : IDisposable
    {
        BrowserOptions Options { get; }

        string SelectedProject { get; set; }

        string SelectedLibrary { get; set; }

        event EventHandler SelectionChanged;

        /// <summary>Selects the project and library of a graphic or library.</summary>
        void SelectItem(LibraryPage identity);

        /// <summary>An independent copy with other options; with the same selection as this one, or with one project and library
        /// (where this one has all ("*"), the active project and its first library).</summary>
        IProjectAndLibraryViewModel Clone(BrowserOptions options, bool useSameSelectionAsClonedObject);
    }

    /// <summary>Details of a graphic that the property grid shows.</summary>
    public interface IItemViewModel : IGraphicViewModel
    {
        ILibraryItem Model { get; }

        GraphicType GraphicType { get; }

        bool IsSuperGeniePage { get; }

        DateTime ModifiedTime { get; }

        string TemplateLibrary { get; }

        string TemplateName { get; }

        string Resolution { get; }

        bool? Titlebar { get; }

        string Width { get; }

        string Height { get; }
    }

    /// <summary>Tells the browser which graphics have unsaved changes.</summary>
    public interface IModifiedItemProvider
    {
        event EventHandler<ModifiedItemEventArgs> ModifiedChanged;

        event EventHandler ModificationsSaved;

        event EventHandler ModificationsDiscarded;

        bool IsModified(LibraryPage identity, out IEntity modifiedEntity);
    }

    public sealed class ModifiedItemEventArgs : EventArgs
    {
        public ModifiedItemEventArgs(LibraryPage identity)
        {
            this.Identity = identity;
        }

        public LibraryPage Identity { get; }
    }

    internal sealed class ProjectAndLibraryViewModel : IProjectAndLibraryViewModel
    {
        private readonly IDataAccess dataAccess;
        /// <summary>
        /// "*" stands for all projects or all libraries; Clone treats it that way when narrowing.
        /// </summary>
        private string selectedProject = "*";
        private string selectedLibrary = "*";

        public ProjectAndLibraryViewModel(BrowserOptions options, IDataAccess dataAccess)
        {
            this.Options = options;
            this.dataAccess = dataAccess;
        }

        public event EventHandler SelectionChanged;

        public BrowserOptions Options { get; }

        public string SelectedProject
        {
            get { return this.selectedProject; }
            // Setting either half goes through Select with the other half unchanged, so both
            // setters share the same change check and event.
            set { this.Select(value, this.selectedLibrary); }
        }

        public string SelectedLibrary
        {
            get { return this.selectedLibrary; }
            set { this.Select(this.selectedProject, value); }
        }

        public void SelectItem(LibraryPage identity)
        {
            // A null identity leaves the selection as it is.
            if (identity != null)
            {
                this.Select(identity.ProjectName, identity.Library);
            }
        }

        public IProjectAndLibraryViewModel Clone(BrowserOptions options, bool useSameSelectionAsClonedObject)
        {
            // The object initializer writes the fields directly, so making the clone raises no
            // SelectionChanged. The clone shares the data access but none of the handlers.
            var clone = new ProjectAndLibraryViewModel(options, this.dataAccess) { selectedProject = this.selectedProject, selectedLibrary = this.selectedLibrary };
            if (!useSameSelectionAsClonedObject)
            {
                // E.g. with project "*" and library "*", the clone takes the active project and
                // the first non-empty library the data access reports for it, or "*" when there is
                // none. A named library is kept as it is, even when the project was "*".
                clone.selectedProject = this.selectedProject == "*" ? this.dataAccess.ActiveProject : this.selectedProject;
                clone.selectedLibrary = this.selectedLibrary != "*" && !string.IsNullOrEmpty(this.selectedLibrary) ? this.selectedLibrary
                    : this.dataAccess.GetLibraries(clone.selectedProject, false).FirstOrDefault(l => l.Length > 0) ?? "*";
            }

            return clone;
        }

        public void Dispose()
        {
            // Drops every handler, so nothing is notified after disposal.
            this.SelectionChanged = null;
        }

        private void Select(string project, string library)
        {
            // The comparison is ordinal and case-sensitive, so going from "Plant" to "PLANT"
            // counts as a change and raises the event.
            if (project == this.selectedProject && library == this.selectedLibrary)
            {
                return;
            }

            this.selectedProject = project;
            this.selectedLibrary = library;
            this.SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
