/*
 * Shows a modal dialog around a graphics browser view model, where the user picks one graphic to
 * embed. The constructor stores its dependencies, builds the browser, and starts loading the
 * browser with the included-project list without waiting for it. IsBusy stays true while that load
 * runs. A handler on the browser's item list re-raises IsOkEnabled whenever the selection changes,
 * which turns the Embed button on or off. CheckIncludeProjects reloads the browser when the
 * project list changes, and Dispose disposes the browser the dialog created.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JaldeMex.Common.DialogService;
using JaldeMex.Common.Util;
using JaldeMex.Graphics.Analyzer;
using JaldeMex.Graphics.Browser;
using JaldeMex.Graphics.Common;
using JaldeMex.Graphics.Editor.Resources;
using JaldeMex.Graphics.Model;
using JaldeMex.SCADASystem;

namespace JaldeMex.Graphics.Editor
{
    /// <summary>
    /// Modal browser for choosing one graphic to embed, limited to the current project and its
    /// included projects.
    /// </summary>
    internal sealed class EmbedSymbolDialog : ModalDialogBase, IDisposable
    {
        /// <summary>
        /// The fields must be assigned before CreateBrowser runs, because it reads _repository,
        /// _objectInfo and _serviceProvider. Browser must be set before InitBrowser, which awaits
        /// Browser.Init.
        /// </summary>
        public EmbedSymbolDialog(ObjectDetails objectInfo, IGalaxyRepository repository, IServiceProvider serviceProvider)
        {
            _objectInfo = objectInfo;
            _repository = repository;
            _serviceProvider = serviceProvider;

            Browser = CreateBrowser();
            InitBrowser(_serviceProvider.GetService<ISystem>().GetIncludedProjects(_repository.Project, true));

            // Starts at 1100 by 635 and cannot shrink below 725 by 425; MaxWidth of int.MaxValue
            // leaves the width unbounded.
            Width = 1100;
            Height = 635;
            MinWidth = 725;
            MinHeight = 425;
            MaxWidth = int.MaxValue;
        }

        public IBrowserViewModel Browser { get; }
        /// <summary>
        /// Assumes at least one selection; the OK button is enabled only when IsOkEnabled is true.
        /// </summary>
        public string SelectedSymbol => ((IGraphicViewModel)Browser.ItemList.SelectedItems.First()).Identity.PageName;

        /// <summary>
        /// SetProperty raises change notification, so bound UI can follow the loading state.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set { SetProperty(ref _isBusy, value); }
        }

        /// <summary>
        /// Re-raised from the item list's SelectedItems change so the OK button state follows the
        /// selection.
        /// </summary>
        public bool IsOkEnabled => Browser.ItemList.SelectedItems.Any();

        public override bool CanResize => true;
        public override SizeToContent SizeToContent => SizeToContent.Manual;

        public override string Title => Strings.EmbedSymbolDialog_Title;

        /// <summary>
        /// A new array is built on every read. The OK button shows the embed label and binds its
        /// enabled state by name to IsOkEnabled.
        /// </summary>
        public override System.Collections.Generic.IEnumerable<DialogResponseButton> ResponseButtons =>
          new DialogResponseButton[]
          {
                new DialogResponseButton(DialogResponseButtonText.OkButton)
                {
                    Text = Strings.EmbedButton_Label,
                    IsEnabledProperty = "IsOkEnabled"
                },
                new DialogResponseButton(DialogResponseButtonText.CancelButton),
                new DialogResponseButton(DialogResponseButtonText.HelpButton, OnHelp)
          };

        public void CheckIncludeProjects()
        {
            // While _projects is null, the first InitBrowser has not finished, so the method
            // returns without resetting the browser.
            var projects = _serviceProvider.GetService<ISystem>().GetIncludedProjects(_repository.Project, true);
            // Rebuilds the browser only when the included-project list has changed; order matters
            // in this comparison.
            if (_projects == null || _projects.SequenceEqual(projects))
            {
                return;
            }

            // _projects keeps the old list until the new Init finishes, so a second call in that
            // window still compares against the old list.
            Browser.Reset();
            InitBrowser(projects);
        }

        /// <summary>
        /// The dialog created the browser itself, so it disposes it here.
        /// </summary>
        public void Dispose()
        {
            ((IDisposable)Browser).Dispose();
        }

        private bool OnHelp()
        {
            _serviceProvider.GetService<IHelpProvider>().ShowHelp(HelpTopicId.EmbedIndustrialSymbol);
            // Returning false leaves the dialog open after help is shown.
            return false;
        }

        /// <summary>
        /// Limits the browser to single selection of Graphic items. SourceItem describes the object
        /// being edited: a FolderId of 0 makes it a Page, and any other value makes it a Graphic.
        /// The Description column is 500 wide.
        /// </summary>
        private IBrowserViewModel CreateBrowser()
        {
            var options = new BrowserOptions
            {
                ItemTypes = { GraphicType.Graphic },
                InitialMode = ProjectAndLibraryMode.Current,
                AllowedModes =
                {
                    ProjectAndLibraryMode.Current | ProjectAndLibraryMode.System, ProjectAndLibraryMode.Current,
                    ProjectAndLibraryMode.System, ProjectAndLibraryMode.Shared
                },
                ExcludeSystemProjectsByDefault = false,
                IndicateEmptyProjectsAndLibraries = false,
                FilterTypes =
                {
                    FilterType.Automatic, FilterType.Graphic
                },
                SourceItem = new LibraryPage(_repository.Project, _repository.GetFolderFullName(_objectInfo.FolderId),
                                             _objectInfo.Name, _objectInfo.FolderId == 0 ? GraphicType.Page : GraphicType.Graphic),
                DetailsModeColumns =
                    { DetailsModeColumn.Name, DetailsModeColumn.Description, DetailsModeColumn.ChildDependencies },
                DetailsModeColumnWidths = { [DetailsModeColumn.Description] = 500 },
                SelectionMode = SelectionMode.Single,
                OpenCommand = new RelayCommand(() => OnCloseDialog(DialogResponseButtonText.OkButton)),
            };

            // Data access is taken from the cache for the current project.
            var browser = _serviceProvider.GetService<IBrowserViewModelFactory>().CreateBrowser(
                _serviceProvider.GetService<IDataAccessCache>().GetDataAccess(_repository.Project),
                _serviceProvider.GetService<ISystem>(),
                _serviceProvider.GetService<IGalaxyRepositoryFactory>(),
                null, System.Text.Encoding.Unicode, options);

            browser.ItemList.PropertyChanged += (s, e) =>
            {
                // Only SelectedItems changes matter; other item-list property changes are ignored.
                if (e.PropertyName == nameof(IItemList.SelectedItems))
                {
                    OnPropertyChanged(nameof(IsOkEnabled));
                }
            };

            return browser;
        }

        /// <summary>
        /// async void: the constructor cannot wait for it, and exceptions from Init are not seen by
        /// the caller; _projects stays unset until Init finishes.
        /// </summary>
        private async void InitBrowser(System.Collections.Generic.IReadOnlyCollection<string> projects)
        {
            // IsBusy is set before the await, so it is already true while Init runs; an exception
            // from Init leaves it true and _projects unchanged.
            IsBusy = true;
            await Browser.Init(projects, _repository.Project);

            _projects = projects;
            IsBusy = false;
        }

        private bool _isBusy;
        private System.Collections.Generic.IReadOnlyCollection<string> _projects;
        private readonly ObjectDetails _objectInfo;
        private readonly IGalaxyRepository _repository;
        private readonly IServiceProvider _serviceProvider;
    }
}
