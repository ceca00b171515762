/*
 * Gives a graphic editor its host services. Attributes and commits go to the configuration editor
 * site, services and galaxy data go to the repository, and dialogs go to the dialog service, owned
 * by the editor form. CommitChanges is the save path: it saves the editor, may show validation
 * warnings, commits the package, clears the dirty state, and then refreshes thumbnails. For
 * FolderId 0 it also updates the web server configuration. File-access and permission failures on
 * that path become an error dialog and a Cancel result, and every dialog here is skipped while the
 * editor manager reports an upgrade.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ArchestrA.Core;
using ArchestrA.IDE;
using ArchestrA.IDE.Extensibility;
using JaldeMex.Common.DialogService;
using JaldeMex.Graphics.Common;
using JaldeMex.Graphics.Editor.Resources;

namespace JaldeMex.Graphics.Editor
{
    internal sealed class GraphicEditorSite : IGraphicEditorSite, IDisposable
    {
        /// <summary>
        /// Compared with IOException.HResult; the value exceeds int.MaxValue, hence the unchecked
        /// cast in GetSaveErrorMessage.
        /// </summary>
        private const uint ErrorSharingViolation = 0x80070020;
        private readonly ObjectDetails _objectInfo;
        private readonly IGalaxyRepository _repository;
        private readonly IConfigurationEditorSite3 _configEditorSite;
        private readonly IaaOpenEditorService _openEditorService;
        private readonly IDialogService _dialogService;
        private readonly IEditorManager _editorManager;
        private readonly IThumbnailUpdater _thumbnailUpdater;

        public GraphicEditorSite(ObjectDetails objectInfo, bool readOnly, Form editorForm, IGalaxyRepository repository, IConfigurationEditorSite3 configEditorSite, IaaOpenEditorService openEditorService, IServiceProvider serviceProvider)
        {
            _objectInfo = objectInfo;
            ReadOnly = readOnly;
            EditorForm = editorForm;
            _repository = repository;
            _configEditorSite = configEditorSite;
            // A null open-editor service is replaced by one built for this repository's project
            // and the editor form's handle, and GetService returns whichever one is kept.
            _openEditorService = openEditorService ?? new OpenEditorService(serviceProvider, _repository.Project, EditorForm.Handle);
            // Resolved once; the explicit cast throws here if the repository returns a service of
            // another type.
            GalaxyGraphics = (ArchestrA.Configuration.GalaxyGraphics.IGalaxyGraphics)_repository.GetService(typeof(ArchestrA.Configuration.GalaxyGraphics.IGalaxyGraphics));

            GalaxyBrowser = new GalaxyBrowser(objectInfo, _repository, EditorForm.Handle, serviceProvider);
            _dialogService = serviceProvider.GetService<IDialogService>();
            _editorManager = serviceProvider.GetService<IEditorManager>();
            _thumbnailUpdater = serviceProvider.GetService<IThumbnailUpdater>();
        }

        public bool ReadOnly { get; }
        public object GalaxyBrowser { get; }
        public Form EditorForm { get; }
        public INamedColorProvider NamedColorProvider => null;
        public ArchestrA.Configuration.GalaxyGraphics.IGalaxyGraphics GalaxyGraphics { get; }
        public string ShapeInfo => string.Empty;
        public int ApplicationGObjectID => _objectInfo.Id;

        public DialogResult CommitChanges(IGraphicEditor graphicEditor)
        {
            // A clean editor returns OK without saving, committing or refreshing thumbnails.
            if (!graphicEditor.IsDirty)
            {
                return DialogResult.OK;
            }

            // Save sits outside the try, so its exceptions never reach the save error dialog.
            if (graphicEditor.Save(false) == DialogResult.Cancel)
            {
                return DialogResult.Cancel;
            }
            try
            {
                var warningsResult = DisplayWarnings();

                // A non-null result ends the commit: No returns OK without committing, and Cancel
                // returns Cancel.
                if (warningsResult != null)
                {
                    return warningsResult.Value;
                }

                // Any status other than success returns Cancel before ClearEditorDirtyState, so
                // the editor stays marked as changed.
                if (_configEditorSite.Commit(out var _) != EPACKAGEOPERATIONSTATUS.PACKAGEOPSTATUS_Success)
                {
                    return DialogResult.Cancel;
                }

                graphicEditor.ClearEditorDirtyState();
                UpdateThumbnailsAndNotifyServer();

                return DialogResult.OK;
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                // Only IOException and UnauthorizedAccessException are handled here; any other
                // exception leaves CommitChanges.
                DisplaySaveErrorMessage(ex);
                return DialogResult.Cancel;
            }
        }

        public void Execute(string action, object options) { }

        /// <summary>
        /// Three keys are answered here, matched case-insensitively. Every other key goes to the
        /// configuration editor site, and the property argument is ignored. Example:
        /// "WW:KEEPCHECKEDOUT" on a writable site returns true.
        /// </summary>
        public object GetAttribute(string attribute, string property)
        {
            if (string.IsNullOrEmpty(attribute))
            {
                return default(object);
            }

            if (attribute.Equals("ww:KeepCheckedOut", StringComparison.OrdinalIgnoreCase))
            {
                return !ReadOnly;
            }

            if (attribute.Equals("beo:PkgMgrPtr", StringComparison.OrdinalIgnoreCase))
            {
                return _repository.GetService(typeof(ArchestrA.Configuration.IGalaxyConfiguration));
            }

            if (attribute.Equals("beo:GalaxyGraphics", StringComparison.OrdinalIgnoreCase))
            {
                return _repository.GetService(typeof(ArchestrA.Configuration.GalaxyGraphics.IGalaxyGraphics));
            }

            return _configEditorSite.GetAttribute(attribute);
        }

        /// <summary>
        /// Only IaaOpenEditorService is answered locally; every other type comes from the
        /// repository.
        /// </summary>
        public object GetService(Type serviceType) => serviceType == typeof(IaaOpenEditorService) ? _openEditorService : _repository.GetService(serviceType);
        /// <summary>
        /// Null or empty names are dropped, and the property argument is not forwarded.
        /// </summary>
        public void SetAttribute(string attribute, string property, object value)
        {
            if (string.IsNullOrEmpty(attribute))
            {
                return;
            }

            _configEditorSite.SetAttribute(attribute, value);
        }

        /// <summary>
        /// Disposes the browser created in the constructor; it is exposed as object, hence the
        /// cast.
        /// </summary>
        public void Dispose()
        {
            ((IDisposable)GalaxyBrowser).Dispose();
        }

        /// <summary>
        /// Returns null to let the commit go on, or the DialogResult that CommitChanges returns at
        /// once.
        /// </summary>
        private DialogResult? DisplayWarnings()
        {
            if (!_editorManager.DisplayWarningsOnSave || _editorManager.IsUpgrading)
            {
                return null;
            }

            // _Warnings is not one of GetAttribute's own keys, so it comes from the configuration
            // editor site. A value that is not a string sequence shows no dialog.
            if (GetAttribute("_Warnings", string.Empty) is System.Collections.Generic.IEnumerable<string> messages)
            {
                messages = messages.Exclude("-----");
                using (_dialogService.SetOwner(EditorForm.Handle))
                {
                    // Yes, and any response not listed, fall through to the final null.
                    switch (_dialogService.DisplayModalDialog(new SaveValidationDialog(messages)))
                    {
                        case DialogResponseButtonText.YesButton:
                            break;

                        case DialogResponseButtonText.NoButton:
                            return DialogResult.OK;

                        case DialogResponseButtonText.CancelButton:
                            return DialogResult.Cancel;
                    }
                }
            }

            return null;
        }

        private void UpdateThumbnailsAndNotifyServer()
        {
            if (_editorManager.IsUpgrading)
            {
                return;
            }

            using (_dialogService.SetOwner(EditorForm.Handle))
            {
                _dialogService.ShowIfBusyDialog(
                    async () =>
                    {
                        // A missing thumbnail updater skips thumbnails but still allows the web
                        // server update.
                        if (_thumbnailUpdater != null)
                        {
                            await _thumbnailUpdater.UpdateThumbnails(_repository.Project, _objectInfo.Name);
                        }

                        if (_objectInfo.FolderId == 0)
                        {
                            await _repository.UpdateAIGWebServerConfig();
                        }

                        return new DialogTaskResult(DialogTaskResultCode.Success, null);
                    },
                    Resources.Strings.SaveBusyDialog_UpdatingThumbnails_Message,
                    string.Empty,
                    Resources.Strings.SaveBusyDialog_Title,
                    false);
            }
        }

        private void DisplaySaveErrorMessage(Exception ex)
        {
            // During an upgrade no dialog appears, though CommitChanges still returns Cancel.
            if (_editorManager.IsUpgrading)
            {
                return;
            }

            var dialogParams = new NotificationDialogParameters
            {
                Title = Strings.Application_Title,
                Text = GetSaveErrorMessage(ex)
            };

            using (_dialogService.SetOwner(EditorForm.Handle))
            {
                _dialogService.DisplayNotificationDialog(dialogParams);
            }
        }

        /// <summary>
        /// Builds the headline naming the project and graphic, then a blank line and one reason. An
        /// IOException with the sharing-violation HResult gets the file-locked text and any other
        /// IOException gets the not-accessible text. UnauthorizedAccessException, the only other
        /// type the catch lets through, gets the no-permissions text.
        /// </summary>
        private string GetSaveErrorMessage(Exception ex)
        {
            var message = string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.SaveError_CouldntSave_Message, _repository.Project, _objectInfo.Name);
            message += Environment.NewLine + Environment.NewLine;
            if (ex is System.IO.IOException)
            {
                if (ex.HResult == unchecked((int)ErrorSharingViolation))
                {
                    message += Strings.SaveError_FileLocked_Message;
                }
                else
                {
                    message += Strings.SaveError_FileNotAccessible_Message;
                }
            }
            else
            {
                message += Strings.SaveError_NoPermissions_Message;
            }

            return message;
        }
    }
}
