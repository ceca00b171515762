/*
 * Drives a page browser whose property grid edits page entities held in an entity document. On
 * initialization the view-model opens the document through the document manager. Each selection
 * change loads entities for newly selected pages into a cache keyed by page identity and
 * subscribes to their property changes. Those changes mark the entity modified in the document and
 * are reported through the nested modified-item provider, which reads the same cache.
 * Document-manager events (closed, saving, saved, discarded) and external entity changes clear
 * that cache and rebuild the selection. All cache removal goes through ClearEntityCache, which
 * also unsubscribes the entity handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows.Input;

using JaldeMex.ValraRio.Services;
using JaldeMex.ValraRio.Services.DocumentService;
using JaldeMex.Common;
using JaldeMex.Common.DialogService;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.Common.Util;
using JaldeMex.Graphics.Analyzer;
using JaldeMex.Graphics.Browser;
using JaldeMex.Graphics.Common;
using JaldeMex.Graphics.Model;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Adds page-specific document handling to the shared graphics browser view-model. The
    /// constructor needs an IServiceProvider that can supply an IDocumentManager.
    /// </summary>
    internal sealed class BrowquariLixPagesViewModel : BrowquariLixGraphicsViewModel
    {
        private readonly IDocumentManager documentManager;
        private readonly PageModifiedItemProvider modifiedItemProvider;
        /// <summary>
        /// Holds the entity loaded for each selected page identity. Entries are added only by
        /// GetEntitiesForPages, which also subscribes OnEntityPropertyChanged, so they must be
        /// removed through ClearEntityCache. PageModifiedItemProvider.IsModified reads this
        /// dictionary.
        /// </summary>
        private readonly IDictionary<LibraryPage, IClientEntity> selectedEntityCache = new Dictionary<LibraryPage, IClientEntity>();
        /// <summary>
        /// True while the external-change dialog is open. OnScadaSystemEntityChanged ignores
        /// notifications while it is set.
        /// </summary>
        private bool isExternalChangeDialogShown;
        /// <summary>
        /// Set in OnDocumentSaving and read then reset to null in OnDocumentSaved. OnDocumentSaved
        /// uses it to decide what change notification to send.
        /// </summary>
        private IList<IClientEntity> modifiedEntities;

        /// <summary>
        /// Initializes a new instance of the <see cref="BrowquariLixPagesViewModel"/> class.
        /// </summary>
        /// <param name="serviceProvider">Creates services for the plugin.</param>
        public BrowquariLixPagesViewModel(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            this.documentManager = serviceProvider.GetService(typeof(IDocumentManager)) as IDocumentManager;
            // Construction stops here when the provider has no IDocumentManager, because every
            // document operation below depends on it.
            ThrowHelper.ThrowInvalidOperation(this.documentManager == null, "ServiceProvider has no IDocumentManager");
            // Dispose removes these four subscriptions. Each handler compares e.Document with
            // Document by reference and ignores events for any other document.
            this.documentManager.DocumentClosed += this.OnDocumentClosed;
            this.documentManager.DocumentSaving += this.OnDocumentSaving;
            this.documentManager.DocumentSaved += this.OnDocumentSaved;
            this.documentManager.DocumentDiscarded += this.OnDocumentDiscarded;

            // The provider keeps a back-reference to this view-model so it can read
            // selectedEntityCache.
            this.modifiedItemProvider = new PageModifiedItemProvider(this);
        }

        #region Properties

        /// <summary>Gets the document being used by the view-model.</summary>
        public IEntityDocument Document { get; private set; }

        public override string EmptyPropertyGridMessage => Resources.PropertyGrid_NoSelectedPages_Label;

        /// <inheritdoc/>
        public override bool ShowPropertyGrid => true;

        /// <summary>Command to save the document.</summary>
        public ICommand SaveCommand
        {
            // Each get returns a new RelayCommand. Save can run only while a document is loaded
            // and dirty; with no document, IsDirty ?? false gives false.
            get
            {
                return new RelayCommand(
                    () =>
                    {
                        EntityDocumentHelper.Save(this.Document, this.documentManager, this.DialogService);
                    },
                    () => this.Document?.IsDirty ?? false);
            }
        }

        /// <summary>Command to discard unsaved changes to the document.</summary>
        public ICommand DiscardCommand
        {
            // Discard uses the same enablement rule as Save, so both are available only when there
            // are unsaved changes.
            get
            {
                return new RelayCommand(
                    () => EntityDocumentHelper.Discard(this.Document, this.documentManager, this.DialogService),
                    () => this.Document?.IsDirty ?? false);
            }
        }

        /// <summary>
        /// Command to create a new page.
        /// </summary>
        public ICommand NewPageCommand
        {
            get
            {
                // Page creation is passed to the base graphics-builder command and is disabled
                // while IsUpdating is true.
                return new RelayCommand(
                    async () =>
                    {
                        await this.ExecuteGraphicsBuilderCommand("NewPage");
                    },
                    () => !this.IsUpdating);
            }
        }

        /// <summary>Command to export the document to a different format.</summary>
        public ICommand ExportCommand
        {
            get
            {
                // Export needs a loaded document with no unsaved changes. For a null Document,
                // null == false evaluates to false, so the command stays disabled.
                return new RelayCommand(
                    () =>
                    {
                        EntityDocumentHelper.ExportToCsv(this.Document, this.DialogService);
                    },
                    () => this.Document?.IsDirty == false);
            }
        }

        #endregion Properties

        /// <summary>
        /// Gets an interface for providing items whose modification state has been changed.
        /// </summary>
        protected override IModifiedItemProvider ModifiedItemProvider => this.modifiedItemProvider;

        /// <summary>
        /// Deleting is blocked while the document is dirty. With no document, null != true is true,
        /// so only base.CanDelete decides.
        /// </summary>
        protected override bool CanDelete => this.Document?.IsDirty != true && base.CanDelete;

        #region Methods

        /// <summary>
        /// Waits for initialization so the browser is populated, then tries to select the page
        /// named by the error's project and entity id.
        /// </summary>
        public override async Task GotoError(EntityGotoParameter param)
        {
            await this.InitializationComplete;

            // When SelectItem returns false, the page could not be found, and the user gets a
            // dialog with a single OK command.
            if (!this.Browser.SelectItem(new LibraryPage(param.Project, string.Empty, param.EntityId, GraphicType.Page)))
            {
                ConfirmationDialogParameters openFailedDialogParams = new ConfirmationDialogParameters
                {
                    Title = Resources.GotoErrorDialog_Title,
                    ConfirmText = Resources.GotoErrorDialogPage_ErrorMessage,
                    IsCloseButtonVisible = false,
                    Commands = { new ConfirmationDialogSimpleCommand("OkButton", Services.Resources.OkButton_Label, true) },
                };
                this.DialogService.DisplayConfirmationSimpleDialog(openFailedDialogParams);
            }
        }

        /// <summary>
        /// The browser lists only pages. It starts in Library mode, can switch to Project mode, and
        /// hides system projects by default.
        /// </summary>
        protected override BrowserOptions CreateBrowserOptions() => new BrowserOptions
        {
            ItemTypes = { GraphicType.Page },
            InitialMode = ProjectAndLibraryMode.Library,
            AllowedModes = { ProjectAndLibraryMode.Library, ProjectAndLibraryMode.Project },
            ExcludeSystemProjectsByDefault = true,
            FilterTypes = { FilterType.SuperGenieOnly, FilterType.NonSuperGenieOnly, FilterType.None },
            DetailsModeColumns =
            {
                DetailsModeColumn.ShowFolderColumn,
                DetailsModeColumn.ShowDescriptionColumn,
                DetailsModeColumn.ShowIsSuperGenieColumn,
                DetailsModeColumn.ShowWidthColumn,
                DetailsModeColumn.ShowHeightColumn,
                DetailsModeColumn.ShowModifiedDateColumn,
                DetailsModeColumn.ShowModifiedByColumn,
                DetailsModeColumn.ShowNotesColumn,
                DetailsModeColumn.ShowIncludeModesColumn,
                DetailsModeColumn.ShowRequiresProjectNameColumn,
                DetailsModeColumn.ShowProjectColumn,
            },
        };

        protected override void OnRegisterCommands()
        {
            // The chained calls set the command order: save and discard, then the page commands,
            // then export, then update. BeginCommandGroup starts each new group.
            CommandManager.AddSimpleCommand(this.SaveCommand, ControlsModule.UIProvider.GetUI("Save"))
                .AddSimpleCommand(this.DiscardCommand, ControlsModule.UIProvider.GetUI("Discard"))
                .BeginCommandGroup()
                .AddSimpleCommand(this.NewPageCommand, ControlsModule.UIProvider.GetUI("NewPage"))
                .AddSimpleCommand(this.OpenCommand, ControlsModule.UIProvider.GetUI("OpenPage"))
                .AddSimpleCommand(this.DeleteCommand, ControlsModule.UIProvider.GetUI("DeletePage"))
                .BeginCommandGroup()
                .AddSimpleCommand(this.ExportCommand, ControlsModule.UIProvider.GetUI("Export"))
                .BeginCommandGroup()
                .AddSimpleCommand(this.UpdateCommand, ControlsModule.UIProvider.GetUI("Update"));
        }

        protected override async Task<bool> OnInitializeAsync()
        {
            // The counter is decremented in the finally block, so it stays balanced even when
            // opening the document or base initialization throws.
            ++this.WorkInProgressCount;
            try
            {
                var doc = await this.documentManager.OpenDocument(this.ContentUri, null, default);
                // A returned document that is not an IEntityDocument throws InvalidCastException
                // here. A null result passes through.
                IEntityDocument entityDocument = (IEntityDocument)doc;
                // Document is replaced only when the manager returns a different instance, so
                // repeated initialization keeps the same document.
                if (this.Document != entityDocument)
                {
                    this.Document = entityDocument;
                    if (this.Document != null)
                    {
                        var providers = await this.AvailableProjects.GetProjectsAsync();
                        int totalPages = 0;
                        this.Document.Repository.GetEntityCount(providers.AvailableProjects.ToArray(), out totalPages);
                    }
                }

                if (entityDocument != null)
                {
                    // The enumeration provider is loaded on every initialization, even when the
                    // document did not change, and before the base class finishes.
                    await entityDocument.EnumerationProvider.LoadAsync();
                }

                return await base.OnInitializeAsync();
            }
            finally
            {
                --this.WorkInProgressCount;
            }
        }

        /// <summary>
        /// A main-project change closes the current document and clears the grid before the base
        /// class handles the new project.
        /// </summary>
        protected override void OnMainProjectChanged(object sender, AvailableProjectsArgs e)
        {
            if (this.Document != null)
            {
                this.documentManager.CloseDocument(this.Document);
                this.PropertyGridViewModel.ResetSelection();
            }

            base.OnMainProjectChanged(sender, e);
        }

        protected override void OnSelectionChanged()
        {
            // The grid becomes read-only if any selected item is a SuperGenie page.
            this.IsReadOnly = this.Browser.ItemList.SelectedItems.Any(i => i.IsSuperGeniePage);
            if (!this.Browser.ItemList.SelectedItems.Any())
            {
                this.PropertyGridViewModel.ResetSelection();
            }
            else
            {
                // Only identities not yet cached are fetched. For example, selecting A and B with
                // A already cached fetches only B.
                this.GetEntitiesForPages(this.Browser.ItemList.SelectedItems.Select(i => i.Identity).Except(this.selectedEntityCache.Keys).ToHashSet());
                var entities = this.Browser.ItemList.SelectedItems
                    .Select(
                        i =>
                        {
                            // Pages with no matching entity in the document yield null and are
                            // removed by the Where below. Such pages do not appear in the grid.
                            if (!this.selectedEntityCache.TryGetValue(i.Identity, out IClientEntity entity))
                            {
                                return null;
                            }

                            return new CombinedEntity(entity, new PageItemViewModel(i), true);
                        })
                    .Where(x => x != null)
                    .ToArray();
                this.PropertyGridViewModel.PreSelectedObjects = entities;
            }
        }

        #region ScadaSystem Event Handlers

        protected override void OnScadaSystemEntityChanged(object sender, EntityChangedEventArgs e)
        {
            // The handler is marshalled onto the UI thread, where it awaits the document check and
            // may show a dialog.
            DispatcherHelper.CheckBeginInvokeOnUI(
                async () =>
                {
                    // The dialog flag is checked first so that change events arriving while the
                    // dialog is open are dropped.
                    if (!this.isExternalChangeDialogShown
                        && await EntityDocumentHelper.IsEntityChangeForDocument(e, this, this.Document, this.AvailableProjects))
                    {
                        // A cascading change refreshes the whole browser from the current
                        // projects, then drops every cached entity.
                        if (e.IsCascade)
                        {
                            var projects = await this.AvailableProjects.GetProjectsAsync();
                            await this.ResetBrowser(projects);
                            this.ClearEntityCache();
                        }
                        else
                        {
                            // The external-change dialog is shown only when this view is the
                            // current navigation target and has unsaved edits. The finally block
                            // resets the flag even if the dialog throws.
                            if (this.IsNavigationHere() && this.Document.IsDirty)
                            {
                                try
                                {
                                    this.isExternalChangeDialogShown = true;
                                    EntityDocumentHelper.DisplayExternalChangeDialog(this.NavigationService, this.DialogService);
                                }
                                finally
                                {
                                    this.isExternalChangeDialogShown = false;
                                }
                            }

                            if (this.Document.IsDirty)
                            {
                                // if user discards the changes, then this.documentManager.DocumentDiscarded will get fired,
                                // which will clear the cache and refresh the page.
                                await this.documentManager.Discard(this.Document);
                            }
                            else
                            {
                                // With no pending edits, clearing the cache and replaying the
                                // selection reloads the entities from the document.
                                this.ClearEntityCache();
                                this.OnSelectionChanged();
                            }
                        }
                    }
                });
        }

        #endregion ScadaSystem Event Handlers

        /// <summary>
        /// Removes the document-manager subscriptions and the entity handlers so that neither keeps
        /// this view-model alive.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.documentManager != null)
                {
                    this.documentManager.DocumentClosed -= this.OnDocumentClosed;
                    this.documentManager.DocumentSaving -= this.OnDocumentSaving;
                    this.documentManager.DocumentSaved -= this.OnDocumentSaved;
                    this.documentManager.DocumentDiscarded -= this.OnDocumentDiscarded;
                }

                this.ClearEntityCache();

                // Don't need to dispose of Document, because it has the same lifetime as the DocumentManager.
                this.Document = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a page identity from the entity's PROJECTNAME and NAME values. Cache lookups
        /// depend on this identity matching the browser item's Identity. The string casts throw if
        /// either value is not a string.
        /// </summary>
        private static LibraryPage GetIdentityForEntity(IClientEntity entity) => new LibraryPage((string)entity["PROJECTNAME"].Value, string.Empty, (string)entity["NAME"].Value, GraphicType.Page);

        /// <summary>
        /// Fetches the document entities for the given pages and caches them. An empty set returns
        /// at once, which also keeps the filter expression below from being null.
        /// </summary>
        private void GetEntitiesForPages(HashSet<LibraryPage> identities)
        {
            if (!identities.Any())
            {
                return;
            }

            // Make a filter to get only the entities we need, based on the ProjectName of all pages in `identities`
            var projectNames = identities.Select(i => i.ProjectName).Distinct();
            // The expression builds a filter of the form entity => (string)entity.PROJECTNAME ==
            // p1 || ... for each distinct project. The PROJECTNAME access is bound dynamically
            // because entities are DynamicObjects.
            var parameter = Expression.Parameter(typeof(DynamicObject), "entity");
            var projectMemberAccess = Expression.Convert(Expression.Dynamic(Microsoft.CSharp.RuntimeBinder.Binder.GetMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, "PROJECTNAME", typeof(object), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) }), typeof(object), parameter), typeof(string));
            Expression expression = null;
            foreach (string prj in projectNames)
            {
                var thisExpression = Expression.MakeBinary(ExpressionType.Equal, projectMemberAccess, Expression.Constant(prj));
                // Each project adds an OrElse term. Projects "A" and "B" give PROJECTNAME == "A"
                // || PROJECTNAME == "B".
                expression = expression == null
                    ? thisExpression
                    : Expression.OrElse(expression, thisExpression);
            }
            Expression<Func<DynamicObject, bool>> filter = Expression.Lambda<Func<DynamicObject, bool>>(expression, parameter);

            var entities = this.Document.Contents.Where(filter).Take(int.MaxValue);
            foreach (IClientEntity entity in entities)
            {
                var identity = GetIdentityForEntity(entity);
                // The filter matches whole projects, so this check keeps only the pages that were
                // asked for before subscribing and caching.
                if (identities.Contains(identity))
                {
                    entity.PropertyChanged += this.OnEntityPropertyChanged;
                    this.selectedEntityCache[identity] = entity;
                }
            }
        }

        #region DocumentManager event handlers

        /// <summary>
        /// When the view-model's own document closes, cached entities are released and Document is
        /// cleared.
        /// </summary>
        private void OnDocumentClosed(object sender, DocumentEventArgs e)
        {
            if (ReferenceEquals(e.Document, this.Document))
            {
                this.ClearEntityCache();

                // Set to null to prevent disposing of the document.
                this.Document = null;
            }
        }

        private void OnDocumentSaving(object sender, DocumentEventArgs e)
        {
            // Save modified entities for the change notification after saving
            if (ReferenceEquals(e.Document, this.Document))
            {
                // ToList snapshots the modified entities before the save runs, for OnDocumentSaved
                // to use.
                this.modifiedEntities = this.Document.ModifiedEntities.GetModifiedEntities().ToList();
            }
        }

        /// <summary>
        /// After a save, raises ModificationsSaved and refreshes the cache and selection. If any
        /// entities were modified, it sends Config.NotifyGraphicChanged.
        /// </summary>
        private async void OnDocumentSaved(object sender, DocumentEventArgs e)
        {
            if (ReferenceEquals(e.Document, this.Document))
            {
                this.modifiedItemProvider.OnModificationsSaved();
                this.OnDocumentSavedOrDiscarded();

                var entitiesCount = this.modifiedEntities?.Count ?? 0;
                if (entitiesCount > 0)
                {
                    IClientEntity entity = this.modifiedEntities[0];
                    var client = await this.AsbClientManager.GetConfigOperateClient();
                    // The argument is the entity's project name when exactly one entity was
                    // modified. With two or more, for example three, it is string.Empty.
                    await client.ExecuteActionAsync("ConfigProvider", "Config.NotifyGraphicChanged", new ReadOnlyCollection<object>(new object[] { entitiesCount > 1 ? string.Empty : entity.GetProjectName() }));
                }
                // Cleared so the next save starts from a new snapshot.
                this.modifiedEntities = null;
            }
        }

        /// <summary>
        /// After a discard, raises ModificationsDiscarded, then refreshes the cache and selection
        /// in the same way as a save.
        /// </summary>
        private void OnDocumentDiscarded(object sender, DocumentEventArgs e)
        {
            if (ReferenceEquals(e.Document, this.Document))
            {
                this.modifiedItemProvider.OnModificationsDiscarded();
                this.OnDocumentSavedOrDiscarded();
            }
        }

        private void ClearEntityCache()
        {
            // Handlers are removed before the dictionary is cleared. Otherwise dropped entities
            // would keep raising OnEntityPropertyChanged.
            foreach (IClientEntity entity in this.selectedEntityCache.Values)
            {
                entity.PropertyChanged -= this.OnEntityPropertyChanged;
            }

            this.selectedEntityCache.Clear();
        }

        /// <summary>
        /// Shared follow-up to save and discard. It reloads the selected entities from the document
        /// and calls InvalidateRequerySuggested so WPF re-checks CanExecute for commands that
        /// depend on IsDirty.
        /// </summary>
        private void OnDocumentSavedOrDiscarded()
        {
            this.ClearEntityCache();
            this.OnSelectionChanged();
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        #endregion DocumentManager event handlers

        #region Entity event handlers

        private void OnEntityPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // EditState notifications are skipped so that only data property changes mark the
            // entity modified.
            if (e.PropertyName == nameof(IClientEntity.EditState))
            {
                return;
            }

            IClientEntity entity = (IClientEntity)sender;
            this.Document.ModifiedEntities.Modify(entity, false);
            // The modified-item provider then raises ModifiedChanged for this page's identity.
            this.modifiedItemProvider.OnItemModified(GetIdentityForEntity(entity));
        }

        #endregion Entity event handlers

        #endregion Methods

        /// <summary>
        /// Reports the modification state of cached pages to the base view-model. Its three events
        /// are raised only through the On... methods that the parent calls.
        /// </summary>
        private sealed class PageModifiedItemProvider : IModifiedItemProvider
        {
            private readonly BrowquariLixPagesViewModel parent;

            public PageModifiedItemProvider(BrowquariLixPagesViewModel parent)
            {
                this.parent = parent;
            }

            /// <inheritdoc/>
            public event EventHandler<ModifiedItemEventArgs> ModifiedChanged;

            /// <inheritdoc/>
            public event EventHandler ModificationsSaved;

            /// <inheritdoc/>
            public event EventHandler ModificationsDiscarded;

            /// <summary>
            /// Only cached pages can report a modification. An uncached identity returns false with
            /// a null entity, even if the document holds edits for it.
            /// </summary>
            public bool IsModified(LibraryPage identity, out IEntity modifiedEntity)
            {
                if (this.parent.selectedEntityCache.TryGetValue(identity, out var entity))
                {
                    modifiedEntity = entity;
                    return entity.EditState != EditState.NoChange;
                }

                modifiedEntity = null;
                return false;
            }

            public void OnItemModified(LibraryPage identity)
            {
                this.ModifiedChanged?.Invoke(this, new ModifiedItemEventArgs(identity));
            }

            public void OnModificationsSaved()
            {
                this.ModificationsSaved?.Invoke(this, EventArgs.Empty);
            }

            public void OnModificationsDiscarded()
            {
                this.ModificationsDiscarded?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
