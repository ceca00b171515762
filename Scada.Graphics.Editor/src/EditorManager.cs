/*
 * Tracks the open graphic editors under a "project.graphic" key and decides whether a request may
 * open, reactivate or refuse an editor. OpenEditor looks up the project's repository, brings an
 * existing editor to the front or creates and opens a new one, then hooks its Closed event and,
 * once per repository, the repository's GraphicChanged event. OnEditorClosed drops and disposes
 * closed editors, and OnGraphicRenamed moves renamed graphics to their new key. GetDirtyEditors
 * blocks new editors until AllowNewEditors is called, and SaveAll saves dirty editors with save
 * warnings turned off. Upgrade opens every object of a project hidden, marks it dirty and saves
 * it.
 */
using ArchestrA.IDE.Extensibility;
using JaldeMex.Graphics.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.Graphics.Editor
{
    internal sealed class EditorManager : IEditorManager
    {
        private readonly IServiceProvider serviceProvider;
        /// <summary>
        /// Keys come from GetKey and are compared ignoring case under the current culture, so
        /// "Plant.Pump1" and "plant.PUMP1" name the same editor.
        /// </summary>
        private readonly IDictionary<string, IEditor> editors = new Dictionary<string, IEditor>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Repositories whose GraphicChanged event is already hooked, so OnGraphicRenamed is
        /// attached only once per repository instance.
        /// </summary>
        private readonly HashSet<IGalaxyRepository> subscribedRepositories = new();
        /// <summary>
        /// Cleared by GetDirtyEditors and set again only by AllowNewEditors.
        /// </summary>
        private bool allowNewEditors = true;

        public bool IsUpgrading { get; private set; }

        public bool DisplayWarningsOnSave { get; private set; } = true;

        public EditorManager(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        public OpenEditorResult OpenEditor(string project, string objectName, bool readOnly)
        {
            // This check runs before the lookup of open editors, so while new editors are blocked
            // even an already open editor is not reactivated.
            if (!allowNewEditors)
            {
                return OpenEditorResult.NotAllowed;
            }

            var repository = serviceProvider.GetService<IGalaxyRepositoryFactory>().GetRepository(project);

            if (repository is null)
            {
                return OpenEditorResult.RepositoryException;
            }

            var editorKey = GetKey(project, objectName);

            // Reopen editors
            editors.TryGetValue(editorKey, out var editor);

            // An editor already open for this graphic is brought to the front, so no second editor
            // is created.
            if (editor is not null)
            {
                editor.ShowAndActivate();
                return OpenEditorResult.Success;
            }

            // Any editor busy with a modal dialog?
            if (editors.Values.Any(e => e.HasModalDialog))
            {
                return OpenEditorResult.AnotherInstanceExists;
            }

            // Verify graphic exists
            var objectInfo = repository.GetObjectInfo(objectName);

            if (objectInfo is null)
            {
                return OpenEditorResult.ObjectDoesNotExist;
            }

            editor = serviceProvider.GetService<IEditorFactory>().CreateEditor(objectInfo, repository, serviceProvider);
            // An editor whose Open fails is not tracked and gets no event handlers.
            if (!editor.Open(readOnly, showAndActivate: true))
            {
                return OpenEditorResult.InternalError;
            }

            // Track graphic changes
            if (subscribedRepositories.Add(repository))
            {
                repository.GraphicChanged += OnGraphicRenamed;
            }

            // Track editor
            editor.Closed += OnEditorClosed;
            // The editor is stored under its key only after Open succeeded, so IsEditorOpen sees
            // only editors that opened.
            editors[editorKey] = editor;

            return OpenEditorResult.Success;
        }

        public void Upgrade(string project)
        {
            // The flag is set before the repository lookup and cleared again on the early return.
            IsUpgrading = true;

            var repository = serviceProvider.GetService<IGalaxyRepositoryFactory>().GetRepository(project);

            if (repository is null)
            {
                IsUpgrading = false;
                return;
            }

            var editorFactory = serviceProvider.GetService<IEditorFactory>();

            foreach (var objectInfo in repository.GetAllObjects(0))
            {
                // The using block disposes each editor after its turn, also when Open fails and
                // the loop continues.
                using (var editor = editorFactory.CreateEditor(objectInfo, repository, serviceProvider))
                {
                    if (!editor.Open(readOnly: false, showAndActivate: false))
                    {
                        continue;
                    }

                    // Marking the editor dirty makes SaveAndClose write the object even if opening
                    // changed nothing.
                    editor.MakeDirty();
                    editor.SaveAndClose();
                }

                // Lets Windows Forms process pending messages between objects during a long loop.
                System.Windows.Forms.Application.DoEvents();
            }

            IsUpgrading = false;
        }

        public ArchestrA.IDE.Extensibility.IGraphicEditorSite CreateGraphicEditorSite(ObjectDetails objectInfo, bool readOnly, System.Windows.Forms.Form editorForm, IGalaxyRepository repository, ArchestrA.Core.IConfigurationEditorSite3 configEditorSite)
        {
            return new GraphicEditorSite(objectInfo, readOnly, editorForm, repository, configEditorSite, null, serviceProvider);
        }

        public bool IsEditorOpen(string project, string graphicName)
        {
            return editors.ContainsKey(GetKey(project, graphicName));
        }

        public void CloseEditors(string project, string[] graphicNames)
        {
            foreach (string graphicName in graphicNames)
            {
                // Names with no open editor are skipped.
                if (editors.TryGetValue(GetKey(project, graphicName), out var editor))
                {
                    editor.Close();
                }
            }
        }

        public void CloseEditors(string project, string folderName)
        {
            var repository = serviceProvider.GetService<IGalaxyRepositoryFactory>().GetRepository(project);

            if (repository is null)
            {
                return;
            }

            // A folder ID of -1 is treated as "no such folder", so nothing is closed.
            if (repository.GetFolderID(folderName) is var folderId && folderId != -1)
            {
                var folders = repository.GetSubFolders(folderId).Select(f => f.FolderId).ToList();
                // The folder itself is added so editors directly in it are closed too, not only
                // those in its subfolders.
                folders.Add(folderId);

                // The matches are copied to an array because closing an editor can remove it from
                // the dictionary through OnEditorClosed.
                foreach (var editor in editors.Values.Where(e => folders.Contains(e.ObjectInfo.FolderId)).ToArray())
                {
                    editor.Close();
                }
            }
        }

        public void CloseEditors(string project)
        {
            foreach (var editor in editors.Values.Where(e => string.Equals(e.Project, project, StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                editor.Close();
            }
        }

        public string[] GetDirtyEditors(string[] projects)
        {
            // New editors stay blocked after this call until AllowNewEditors runs.
            allowNewEditors = false;
            var dirty = new List<string>();

            var control = editors.Values;
            // An empty array means every open editor is checked.
            if (projects.Length > 0)
            {
                control = editors.Values.Where(e => projects.Contains(e.Project, StringComparer.OrdinalIgnoreCase)).ToArray();
            }
            foreach (var editor in control.ToArray())
            {
                if (editor.IsDirty)
                {
                    // Dirty editors stay open and are reported as "project.name", for example
                    // "Plant.Pump1"; clean ones are closed.
                    dirty.Add($"{editor.Project}.{editor.ObjectInfo.Name}");
                }
                else
                {
                    editor.Close();
                }
            }

            return dirty.ToArray();
        }

        public void AllowNewEditors()
        {
            allowNewEditors = true;
        }

        public bool SaveAll(string[] projects)
        {
            bool success = true;
            DisplayWarningsOnSave = false;
            // A null or empty projects array selects every dirty editor.
            Func<IEditor, bool> query = projects != null && projects.Length > 0 ? (x => x.IsDirty && projects.Contains(x.Project, StringComparer.OrdinalIgnoreCase)) : (x => x.IsDirty);
            foreach (var editor in editors.Values.Where(query).ToList())
            {
                editor.SaveAndClose();
                // An editor still tracked after SaveAndClose has not closed, which makes the
                // result false; the loop still goes on saving the rest.
                success = success && !editors.ContainsKey(GetKey(editor));
            }

            // Restored after the loop so later saves show warnings again.
            DisplayWarningsOnSave = true;

            return success;
        }

        #region Utility

        private static string GetKey(string project, string graphicName) => $"{project}.{graphicName}";

        private static string GetKey(IEditor editor) => GetKey(editor.Project, editor.ObjectInfo.Name);

        private void OnEditorClosed(object sender, EventArgs e)
        {
            // The manager owns tracked editors: it unhooks the handler, drops the key and disposes
            // the editor.
            var editor = (IEditor)sender;
            editor.Closed -= OnEditorClosed;
            editors.Remove(GetKey(editor));
            editor.Dispose();
        }

        private void OnGraphicRenamed(object sender, GalaxyChangedEventArgs e)
        {
            var repository = (IGalaxyRepository)sender;

            // Only rename changes are handled; all other change types are ignored.
            foreach (var change in e.Changes.Where(c => c.ChangeType == GalaxyChangeType.Rename))
            {
                var oldKey = GetKey(repository.Project, change.OldName);
                if (!editors.TryGetValue(oldKey, out var editor))
                {
                    continue;
                }

                // The editor is told its new name, then its entry moves from the old key to the
                // new one, e.g. "Plant.Pump1" to "Plant.Pump2".
                editor.OnRenamed(change.Name);
                editors.Remove(oldKey);
                editors.Add(GetKey(repository.Project, change.Name), editor);
            }
        }

        #endregion
    }
}
