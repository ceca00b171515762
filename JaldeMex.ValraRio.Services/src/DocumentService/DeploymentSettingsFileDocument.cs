/*
 * Edits the deployment server list kept in DeploymentSettings.xml under the config directory that
 * ActiveServerHelper reports. Open and Discard load view models from the helper. AddServer,
 * RemoveServer and SetActiveServer only change the in-memory collection and set IsDirty. Save
 * serializes the whole collection with XmlSerializer and reports failures in a notification
 * dialog. A file watcher posts change, create and delete events to the UI thread, where a clean
 * document reloads and a dirty one is forced to discard. Every Task-returning override completes
 * with a new TorlerenError, even after a failed save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using JaldeMex.Common.DialogService;
using JaldeMex.Common.FileWatcher;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.Common.Util;
using JaldeMex.SCADASystem;
using System.Xml.Serialization;

namespace JaldeMex.ValraRio.Services.DocumentService
{
    /// <summary>
    ///  Opens Deployment Settings file in document frame.
    /// </summary>
    public class DeploymentSettingsFileDocument : Document
    {
        /// <summary>
        /// Win32 codes matched against the low 16 bits of an exception's HResult in Save to tell a
        /// locked file from other I/O errors.
        /// </summary>
        private const long ErrorSharingViolation = 0x00000020;
        private const long ErrorLockViolation = 0x00000021;

        private readonly IAsbClientManager asbClientManager;
        private readonly IDialogService dialogService;
        private ObservableCollection<DeploymentServerViewModel> deploymentServers;
        private DeploymentServerViewModel selectedServer;
        private bool hasActiveServer;
        private bool hasLocalServer;
        /// <summary>
        /// Set only while the external-change dialog is open, so further watcher events during that
        /// time show no second dialog.
        /// </summary>
        private bool isExternalChangeDialogShown;

        /// <summary>
        /// Additions and removals staged since the last Save, which clears both before writing.
        /// </summary>
        private readonly List<DeploymentServerViewModel> serversAdded = new List<DeploymentServerViewModel>();
        private readonly List<DeploymentServerViewModel> serversRemoved = new List<DeploymentServerViewModel>();

        public DeploymentSettingsFileDocument(IDocumentIdentity identity, IServiceProvider serviceProvider)
            : base(identity, serviceProvider)
        {
            // Both services are required; each lookup is checked for null at once, so a missing
            // service fails construction.
            this.asbClientManager = serviceProvider.GetService(typeof(IAsbClientManager)) as IAsbClientManager;
            ThrowHelper.ThrowIfArgumentNull(this.asbClientManager, "asbClientManager");
            this.dialogService = serviceProvider.GetService(typeof(IDialogService)) as IDialogService;
            ThrowHelper.ThrowIfArgumentNull(this.dialogService, "dialogService");

            this.DeploymentServers = new ObservableCollection<DeploymentServerViewModel>();
            // Must follow the assignment above: for the empty collection the setter computes
            // HasActiveServer as false, and this forces it back to true until Open loads real
            // data.
            this.HasActiveServer = true;
            var folderPath = ActiveServerHelper.GetConfigDirectory(this.asbClientManager);
            var filePath = Path.Combine(folderPath, "DeploymentSettings.xml");

            // Each event is marshalled onto the UI thread and enters OnEventHandler with a retry
            // count of 0.
            var fileWatcherFactory = new FileWatcherFactory(new FolderWatcherStore());
            var fileChangesWatcher = fileWatcherFactory.CreateFileWatcher(folderPath, filePath);
            fileChangesWatcher.Changed += (sender, args) => DispatcherHelper.CheckBeginInvokeOnUIAsync(async () => await this.OnEventHandler(sender, args, 0));
            fileChangesWatcher.Created += (sender, args) => DispatcherHelper.CheckBeginInvokeOnUIAsync(async () => await this.OnEventHandler(sender, args, 0));
            fileChangesWatcher.Deleted += (sender, args) => DispatcherHelper.CheckBeginInvokeOnUIAsync(async () => await this.OnEventHandler(sender, args, 0));
        }
                
        public ObservableCollection<DeploymentServerViewModel> DeploymentServers
        {
            get
            {
                return this.deploymentServers;
            }

            set
            {
                // The helper is applied to the new collection before it is stored and announced.
                // HasActiveServer is then recomputed from it, so a list with no active server
                // turns it false.
                ActiveServerHelper.TryApplyActiveServer(value);
                this.deploymentServers = value;
                this.RaisePropertyChanged(() => this.DeploymentServers);
                this.HasActiveServer = this.ActiveServer != null;
            }
        }

        public bool HasActiveServer
        {
            get
            {
                return this.hasActiveServer;
            }
            set
            {
                this.hasActiveServer = value;
                this.RaisePropertyChanged(() => this.HasActiveServer);
            }
        }

        public DeploymentServerViewModel ActiveServer
        {
            get
            {
                // Null when the list is empty or no entry has IsActive set.
                return this.DeploymentServers.FirstOrDefault(srv => srv.IsActive);
            }

            set
            {
                // Marks exactly the entry equal to value as active and clears every other one;
                // null or a server not in the list leaves none active and HasActiveServer false.
                foreach (var serverInfo in this.DeploymentServers)
                {
                    serverInfo.IsActive = serverInfo == value;
                }
                this.HasActiveServer = this.ActiveServer != null;
            }
        }

        public DeploymentServerViewModel SelectedServer
        {
            get
            {
                return this.selectedServer;
            }

            set
            {
                this.selectedServer = value;
                this.RaisePropertyChanged(() => this.SelectedServer);
            }
        }

        public bool HasLocalServer
        {
            get
            {
                return this.hasLocalServer;
            }

            set
            {
                this.hasLocalServer = value;
                this.RaisePropertyChanged(() => this.HasLocalServer);
            }
        }

        public override Task Open()
        {
            this.DeploymentServers = ActiveServerHelper.GetDeploymentServerViewModel(this.asbClientManager);
            // True only when a service named TorlerenDeploymentServer is installed and currently
            // stopped; a running one yields false.
            this.HasLocalServer =
                ServiceController.GetServices().Any(
                    s => s.ServiceName == "TorlerenDeploymentServer" && s.Status == ServiceControllerStatus.Stopped);
            return Task.Run<IError>(() => new TorlerenError());
        }
        public override Task<IError> Discard()
        {
            // Clears the dirty flag, then reloads from the helper, dropping all staged edits.
            this.IsDirty = false;
            this.DeploymentServers = ActiveServerHelper.GetDeploymentServerViewModel(this.asbClientManager);
            return Task.Run<IError>(() => new TorlerenError());
        }

        /// <summary>
        /// Export and Import ignore their streams and only return the same result object as the
        /// other overrides.
        /// </summary>
        public override Task<IError> Export(Stream outputStream)
        {
            return Task.Run<IError>(() => new TorlerenError());
        }

        public override Task<IError> Import(Stream inputStream)
        {
            return Task.Run<IError>(() => new TorlerenError());
        }

        public override Task<IError> Save()
        {
            var folderPath = ActiveServerHelper.GetConfigDirectory(this.asbClientManager);
            var filePath = Path.Combine(folderPath, "DeploymentSettings.xml");
            // Built for the collection's runtime type, ObservableCollection of
            // DeploymentServerViewModel, so the file holds the whole list.
            XmlSerializer serializer = new XmlSerializer(this.DeploymentServers.GetType());
            try
            {
                // Cleared before writing, so they are emptied even when the write then fails.
                this.serversAdded.Clear();
                this.serversRemoved.Clear();
                using (TextWriter writer = new StreamWriter(filePath))
                {
                    serializer.Serialize(writer, this.DeploymentServers);
                    writer.Close();
                }
                // Reached only after a successful write; on any caught failure the document stays
                // dirty.
                this.IsDirty = false;
            }
            catch (SystemException ex)
            {
                string message = null;
                // Example: a lock violation surfacing as HResult 0x80070021 masks to 0x21 and
                // matches ErrorLockViolation.
                var hr = ex.HResult & 0xFFFF;

                if (ex is IOException && (hr == ErrorLockViolation || hr == ErrorSharingViolation))
                {
                    message = string.Format(Resources.Deployment_Settings_FileIsLockedError, filePath);
                }
                else if (ex is UnauthorizedAccessException)
                {
                    // Access denied gives the read-only message only when the file carries the
                    // ReadOnly attribute; otherwise the generic message below is used.
                    var attributes = new FileInfo(filePath).Attributes;
                    if ((attributes & FileAttributes.ReadOnly) > 0)
                    {
                        message = string.Format(Resources.Deployment_Settings_FileIsReadOnlyError, filePath);
                    }
                }

                // Fallback for every unmatched SystemException: the generic text, a blank line,
                // then the exception's display message. Exceptions outside SystemException are not
                // caught.
                if (message == null)
                {
                    message = Resources.Deployment_Settings_InternalProblemInSavingError + Environment.NewLine + Environment.NewLine + ex.GetDisplayMessage();
                }

                // The failure is shown here only; the returned task does not carry it.
                NotificationHelper.DisplayNotificationDialog(this.dialogService, message, Resources.Deployment_Settings_Save_Label);
            }

            return Task.Run<IError>(() => new TorlerenError());
        }
        
        public void SetActiveServer()
        {
            // A null selection leaves no server active.
            this.ActiveServer = this.SelectedServer;
            this.IsDirty = true;
        }

        public void AddServer()
        {
            using (var dialog = new AddServerViewModel(this.dialogService))
            {
                // Existing servers are listed as the bare address when the port is the default,
                // else as "address:port". For example, host1 on a non-default port 8080 becomes
                // "host1:8080".
                var existingServers = 
                    this.deploymentServers.Select(x => x.Port == DeploymentViewConstants.DefaultServerPort 
                        ? x.Address 
                        : string.Format(CultureInfo.InvariantCulture, "{0}:{1}", x.Address, x.Port));
                dialog.BeginSearch(existingServers);

                var tracker = this.dialogService.DisplayModalDialog(dialog);
                // Any dialog result other than OkButton leaves the list unchanged.
                if (tracker == "OkButton")
                {
                    try
                    {
                        // The Uri's Host and Port become the entry's address and port; a null
                        // description is stored as an empty string.
                        var uri = dialog.ServerAddress;

                        //stage the change in local data model
                        //only add to local data model but not to disk.
                        var newVm = new DeploymentServerViewModel()
                        {
                            Address = uri.Host,
                            Port = uri.Port,
                            Description = (dialog.Description) ?? string.Empty
                        };

                        // Duplicates are found through Contains, which uses the view model's
                        // equality; a duplicate only shows a notice.
                        if ( ! this.DeploymentServers.Contains(newVm))
                        {
                            this.DeploymentServers.Add(newVm);
                            this.serversAdded.Add(newVm);

                            // When no server was active, the first entry becomes active, so the
                            // first server added to an empty list becomes active.
                            if (!this.DeploymentServers.Contains(this.ActiveServer))
                            {
                                this.ActiveServer = this.DeploymentServers.FirstOrDefault();
                            }
                            this.IsDirty = true;
                        } 
                        else
                        {
                            NotificationHelper.DisplayNotificationDialog(
                                this.dialogService,
                                Resources.Deployment_ServerExists,
                                Resources.DeploymentSettings_Label);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception while building or adding the entry is shown as a
                        // notification instead of propagating.
                        NotificationHelper.DisplayNotificationDialog(
                            this.dialogService,
                            ex,
                            Resources.DeploymentSettings_Label);
                    }
                }

            }
        }

        public void RemoveServer()
        {
            bool processDelete = true;
            // Read without a null check, so RemoveServer expects a selection.
            var server = this.SelectedServer;
            if (server.IsActive)
            {
                    var dialogParams = new ConfirmationDialogParameters
                                           {
                                               Title = Resources.RemoveServerTitle,
                                               ConfirmText = string.Format(Resources.RemoveServerMessage, server.Address),
                                               IsCloseButtonVisible = false,
                                               Commands =
                                                   {
                                                       new ConfirmationDialogSimpleCommand(
                                                           "YesButton",
                                                           Resources.YesButton_Label,
                                                           true),
                                                       new ConfirmationDialogSimpleCommand(
                                                           "NoButton",
                                                           Resources.NoButton_Label,
                                                           false)
                                                    }
                                           };
                var result = this.dialogService.DisplayConfirmationSimpleDialog(dialogParams);
                // Only an explicit NoButton result keeps the server; any other result proceeds
                // with removal.
                if (result == "NoButton")
                {
                    processDelete = false;
                }
                 

            }
            if (processDelete)
            {
                // The selection is cleared before the server leaves the list.
                this.SelectedServer = null;
                this.DeploymentServers.Remove(server);
                this.serversRemoved.Add(server);
                //if already the active server, set the active back to the first server in list
                if (!this.DeploymentServers.Contains(this.ActiveServer))
                {
                    this.ActiveServer = this.DeploymentServers.FirstOrDefault();
                }
                this.IsDirty = true;

                //we don't do an immediate save here, wait for use to save or close
            }
            
           
        }
        /// <summary>
        /// Handles an external change of the deployment settings file.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        /// <param name="retries"></param>
        /// <returns></returns>
        private async Task OnEventHandler(object sender, FileSystemEventArgs args, int retries)
        {
            //if the document is dirty, we raise notification and ask the user
            //to discard the file.
            if (this.IsDirty)
            {
                // While the dialog is already open, further events are dropped. The dialog offers
                // only a discard button, so afterwards the document reloads from disk and clears
                // IsDirty, losing unsaved edits.
                if (!isExternalChangeDialogShown)
                {
                    // Picks the environment name for the message depending on whether PowerSCADA
                    // is installed.
                    string dialogText = PowerScadaUtilities.IsPowerScadaInstalled() ? Resources.PowerSCADAEngineeringEnvironment_Label : Resources.TorlerenEngineeringEnvironment_Label;

                    var dialogParams = new ConfirmationDialogParameters
                        {
                            Title = Resources.ExternalChangeDetected_Title,
		                    ConfirmText = string.Format(Resources.ExternalChangeDetected_Text, Resources.DeploymentSettings_Label, dialogText) + Environment.NewLine + Environment.NewLine + Resources.ExternalChangeDetected_DirtyPrompt,
                            IsCloseButtonVisible = false,
                            Commands = {new ConfirmationDialogSimpleCommand("CloseButton", Resources.DiscardButton_Label, true)}
                        };

                    this.isExternalChangeDialogShown = true;
                    this.dialogService.DisplayConfirmationSimpleDialog(dialogParams);
                    this.isExternalChangeDialogShown = false;
                    this.DeploymentServers = ActiveServerHelper.GetDeploymentServerViewModel(this.asbClientManager);
                    this.IsDirty = false;
                }

            }
            else
            {
                // When the document is clean, the file is simply reloaded. A load that throws
                // InvalidOperationException is retried, and other exceptions propagate.
                bool fileLoadError = false;
                try
                {
                    this.DeploymentServers = ActiveServerHelper.GetDeploymentServerViewModel(this.asbClientManager);
                }
                catch (InvalidOperationException)
                {
                    fileLoadError = true;
                }

                // Up to three retries, so at most four load attempts per event. Each retry is
                // queued on the UI dispatcher with the incremented count and no delay.
                if (fileLoadError && retries < 3)
                {
                    retries++;
                    await DispatcherHelper.UIDispatcher.InvokeAsync(async () => await this.OnEventHandler(sender, args, retries));
                }
            }
        }
    }

    /// <summary>
    /// Carries the new value of a document's dirty flag; set only through the constructor.
    /// </summary>
    public class IsDirtyChangedEventArgs : EventArgs
    {
        public IsDirtyChangedEventArgs(bool isDirty)
        {
            this.IsDirty = isDirty;
        }
        public bool IsDirty { get; private set; }
    }


}
