/*
 * Supplies a windowless editor and its factory for the editor manager tests. FakeEditor appends a
 * string to Calls for each manager request and raises Closed on SaveAndClose and Close. The
 * factory keeps every editor in creation order and sets its project from the repository it is
 * given.
 */
using System;
using System.Collections.Generic;
using JaldeMex.Graphics.Common;
using JaldeMex.Graphics.Editor;

namespace GraphicsEditor.Tests
{
    /// <summary>An editor without a window: records what the manager asks of it.</summary>
    internal sealed class FakeEditor : IEditor
    {
        public FakeEditor(string project, ObjectDetails objectInfo)
        {
            this.Project = project;
            this.ObjectInfo = objectInfo;
        }

        public event EventHandler Closed;

        public string Project { get; }

        public ObjectDetails ObjectInfo { get; private set; }

        public bool HasModalDialog { get; set; }

        public bool IsDirty { get; set; }

        public List<string> Calls { get; } = new List<string>();

        public bool Open(bool readOnly, bool showAndActivate)
        {
            // Interpolated booleans print as "True" and "False", which is how the tests spell the
            // expected calls.
            this.Calls.Add($"Open({readOnly},{showAndActivate})");
            return true;
        }

        public void SaveAndClose()
        {
            this.Calls.Add("SaveAndClose");
            // IsDirty is cleared before Closed is raised, so a handler reacting to the close
            // already sees a clean editor.
            this.IsDirty = false;
            this.Closed?.Invoke(this, EventArgs.Empty);
        }

        public void ShowAndActivate() => this.Calls.Add("ShowAndActivate");

        public void Close()
        {
            this.Calls.Add("Close");
            this.Closed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A rename keeps the folder and id and is not recorded in Calls.
        /// </summary>
        public void OnRenamed(string name) => this.ObjectInfo = new ObjectDetails(name, this.ObjectInfo.FolderId, this.ObjectInfo.Id);

        public void MakeDirty()
        {
            this.Calls.Add("MakeDirty");
            this.IsDirty = true;
        }

        /// <summary>
        /// Dispose only records itself and raises no Closed event.
        /// </summary>
        public void Dispose() => this.Calls.Add("Dispose");
    }

    internal sealed class FakeEditorFactory : IEditorFactory
    {
        public List<FakeEditor> Created { get; } = new List<FakeEditor>();

        public IEditor CreateEditor(ObjectDetails objectInfo, IGalaxyRepository repository, IServiceProvider serviceProvider)
        {
            var editor = new FakeEditor(repository.Project, objectInfo);
            this.Created.Add(editor);
            return editor;
        }
    }
}
