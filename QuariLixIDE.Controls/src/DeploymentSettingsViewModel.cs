/*
 * View model for the deployment settings editor, which opens a settings document through the
 * document manager and routes add, remove, make-active, save and configurator commands to it.
 * Commands that change the server list are disabled while the document has unsaved edits, and save
 * is enabled only then. Invalid address or port notifications arriving through the messenger are
 * shown as dialogs, and a change of active project closes the open document. Construction requires
 * dialog, document manager and event aggregator services, and Dispose unregisters from the
 * messenger and clears registered commands unless commands are skipped.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using JaldeMex.Common.DialogService;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.ValraRio.Services;
using JaldeMex.ValraRio.Services.DocumentService;
using JaldeMex.ValraRio.Services.EventAggregator;
using JaldeMex.ValraRio.Services.Events;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// View model for the deployment setting.
    /// </summary>
    public class DeploymentSettingsViewModel : NavigatableViewModelBase, IPropertyGridHost, IDisposable
    {
        /// <summary>
        /// When true, Dispose leaves the command manager's registered commands untouched.
        /// </summary>
        private readonly bool skipCommands;
        private readonly IDialogService dialogService;
        private readonly IDocumentManager documentManager;
        private readonly IServiceProvider serviceProvider;
        /// <summary>
        /// Null until OnInitializeAsync has opened a settings document, and it stays null if the
        /// opened document is of another type.
        /// </summary>
        private DeploymentSettingsFileDocument document;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeploymentSettingsViewModel"/> class.
        /// </summary>
        /// <param name="serviceProvider">THe service provider.</param>
        /// <param name="skipCommands">Indicates if commands should be skipped.</param>
        public DeploymentSettingsViewModel(IServiceProvider serviceProvider, bool skipCommands = false)
            : base(serviceProvider)
        {
            ThrowHelper.ThrowIfArgumentNull(serviceProvider, $"{nameof(serviceProvider)}");
            this.serviceProvider = serviceProvider;
            this.dialogService = serviceProvider.GetService(typeof(IDialogService)) as IDialogService;
            ThrowHelper.ThrowIfArgumentNull(this.dialogService, $"{nameof(this.dialogService)}");
            this.documentManager = serviceProvider.GetService(typeof(IDocumentManager)) as IDocumentManager;
            ThrowHelper.ThrowIfArgumentNull(this.documentManager, "documentManger");
            IEventAggregatorService eventAggregator = serviceProvider.GetService(typeof(IEventAggregatorService)) as IEventAggregatorService;
            ThrowHelper.ThrowIfArgumentNull(eventAggregator, $"{nameof(eventAggregator)}");

            // The handler closes the open document whenever the active project changes.
            eventAggregator.Register<ActiveProjectChangedEvent>(this, this.OnActiveProjectChanged);

            this.skipCommands = skipCommands;
            // Removing and adding servers is blocked while there are unsaved edits, and removing
            // also needs a selected server.
            this.OnDeleteKeyCommand = new RelayCommand(this.RemoveServer, () => !this.IsDirty && this.Document != null && this.Document.SelectedServer != null);
            this.OnEditMadeCommand = new RelayCommand(this.SetDirty);
            this.OnAddServerCommand = new RelayCommand(this.AddServer, () => !this.IsDirty);
            // The configurator can be opened only when the document reports a local server; the
            // command is awaitable because EditServer runs asynchronously.
            this.OnEditServerCommand = new AwaitableDelegateCommand(async () => await this.EditServer(), () => this.Document != null && this.Document.HasLocalServer);

            // Every NotificationMessage sent through the default messenger reaches this handler,
            // which reacts to just two notification keys.
            Messenger.Default.Register<NotificationMessage>(this, this.HandleInvalidConfigDetectedMessage);
        }

        /// <summary>
        /// Occurs when saving the settings.
        /// </summary>
        public event EventHandler Saving;

        /// <summary>
        /// Access to the deployment settings document.
        /// </summary>
        public DeploymentSettingsFileDocument Document
        {
            get { return this.document; }
            set { this.SetProperty(ref this.document, value, nameof(this.Document)); }
        }

        /// <summary>
        /// Indicates if a document is 'dirty'.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                // Without a document the view model counts as clean, and the setter below does
                // nothing.
                return this.Document != null && this.Document.IsDirty;
            }

            set
            {
                if (this.Document != null)
                {
                    this.Document.IsDirty = value;
                }
            }
        }

        /// <summary>
        /// Command to delete a server from the list.
        /// </summary>
        public RelayCommand OnDeleteKeyCommand { get; private set; }

        /// <summary>
        /// Command to detect when an edit has been made.
        /// </summary>
        public RelayCommand OnEditMadeCommand { get; private set; }

        /// <summary>
        /// Command to add a server to the list.
        /// </summary>
        public RelayCommand OnAddServerCommand { get; private set; }

        /// <summary>
        /// Command to edit a server to the list.
        /// </summary>
        public ICommand OnEditServerCommand { get; private set; }

        /// <summary>
        /// Sets the file to dirty, indicating a change has been made.
        /// </summary>
        public void SetDirty()
        {
            // Marks edits through the document, so nothing happens while no document is loaded.
            this.IsDirty = true;
        }

        /// <inheritdoc/>
        public ResourceManager GetResourceManager(Type type)
        {
            return Resources.ResourceManager;
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Messenger.Default.Unregister<NotificationMessage>(this);
                if (!this.skipCommands)
                {
                    CommandManager.ClearCommands();
                }
            }
        }

        protected override async Task<bool> OnInitializeAsync()
        {
            // The document is opened for ContentUri with no extra argument and no cancellation; a
            // document of another type leaves Document null, so the document-dependent commands
            // stay disabled.
            var doc = await this.documentManager.OpenDocument(
                this.ContentUri,
                null,
                CancellationToken.None);

            this.Document = doc as DeploymentSettingsFileDocument;

            if (this.Document != null)
            {
                this.Document.Identity.Name = Resources.DeploymentSettingsViewModel_Server_Settings;
            }

            // Initialization reports success even when no settings document was obtained.
            return true;
        }

        protected override void OnRegisterCommands()
        {
            // Save is enabled only while there are unsaved edits, the reverse of the list-changing
            // commands.
            var saveCommand = new RelayCommand(this.SaveSettings, () => this.IsDirty);
            var deleteCommand = this.OnDeleteKeyCommand;
            // Make active also requires that the selected server is not already the active one.
            var makeActiveCommand = new RelayCommand(this.SetActiveServer, () => !this.IsDirty && this.Document != null && this.Document.SelectedServer != null && this.Document.ActiveServer != this.Document.SelectedServer);
            // The null entry is a separator: when the loop reaches it a new command group begins,
            // so make-active sits in its own group after the other four commands.
            var menuItems = new List<Tuple<string, ICommand>>()
            {
                new Tuple<string, ICommand>(DeploymentViewConstants.SaveCommandId, saveCommand),
                new Tuple<string, ICommand>(DeploymentViewConstants.AddCommandId, this.OnAddServerCommand),
                new Tuple<string, ICommand>(DeploymentViewConstants.RemoveCommandId, deleteCommand),
                new Tuple<string, ICommand>(DeploymentViewConstants.ConfiguratorCommandId, this.OnEditServerCommand),
                null,
                new Tuple<string, ICommand>(DeploymentViewConstants.MakeActiveCommandId, makeActiveCommand)
            };

            foreach (var item in menuItems)
            {
                if (item == null)
                {
                    CommandManager.BeginCommandGroup();
                }
                else
                {
                    // Each command is paired with the UI element that the UI provider returns for
                    // its command id.
                    CommandManager.AddSimpleCommand(item.Item2, ControlsModule.UIProvider.GetUI(item.Item1));
                }
            }
        }

        private void HandleInvalidConfigDetectedMessage(NotificationMessage message)
        {
            if (message == null)
            {
                return;
            }

            // Only the invalid address and invalid port keys open a notification dialog under the
            // deployment settings title; other notifications are ignored.
            switch (message.Notification)
            {
                case DeploymentViewConstants.InvalidServerAddressNotification:
                    NotificationHelper.DisplayNotificationDialog(this.dialogService, Resources.DeploymentSettingsViewInvalidServerAddress, Resources.DeploymentSettings_Label);
                    break;
                case DeploymentViewConstants.InvalidServerPortNotification:
                    NotificationHelper.DisplayNotificationDialog(this.dialogService, Resources.DeploymentSettingsViewInvalidServerPort, Resources.DeploymentSettings_Label);
                    break;
                default:
                    // No action required;
                    break;
            }
        }

        private void SaveSettings()
        {
            if (this.Document != null)
            {
                // Saving is raised before Save so that subscribers can write their pending values
                // into the document first.
                this.OnSaving(new EventArgs());
                this.Document.Save();
            }
        }

        private void OnSaving(EventArgs e)
        {
            // Raise the Save event to allow other classes save their settings into memory.
            if (this.Saving != null)
            {
                this.Saving(this, e);
            }
        }

        private void SetActiveServer()
        {
            // These server actions take no argument and are forwarded to the document; with no
            // document loaded they do nothing.
            if (this.Document != null)
            {
                this.Document.SetActiveServer();
            }
        }

        private void RemoveServer()
        {
            if (this.Document != null)
            {
                this.Document.RemoveServer();
            }
        }

        private void AddServer()
        {
            if (this.Document != null)
            {
                this.Document.AddServer();
            }
        }

        private async Task EditServer()
        {
            // Runs the configurator operation through the operation context helper with the
            // service provider and no further argument.
            await OperationContextHelper.RunTask(this.serviceProvider, "Config.Configurator", null);
        }

        private void OnActiveProjectChanged(ActiveProjectChangedEvent args)
        {
            if (this.Document == null)
            {
                return;
            }

            // The document is only closed here; the Document property keeps its reference.
            this.documentManager.CloseDocument(this.Document);
        }
    }
}
