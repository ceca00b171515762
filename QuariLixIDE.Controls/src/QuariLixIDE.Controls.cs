using JaldeMex.Asb.Operate.ProviderV1;
using JaldeMex.Common.DialogService;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Resources;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

/************************************************/
/************************************************/
#region Namespace : JaldeMex.ValraRio.Controls
/************************************************/
/************************************************/
namespace JaldeMex.ValraRio.Controls
{
    #region Enum ScreenOrientation
    /// <summary>
    /// Specifies whether a screen is designed to be viewed in landscape or portrait mode
    /// </summary>
    public enum ScreenOrientation
    {
        Landscape,
        Portrait
    }
    #endregion

    #region Enum ServerTypes
    /// <summary>
    /// Supported server types in the graphics runtime
    /// </summary>
    public enum ServerTypes
    {
        /// <summary>
        /// Each member has an explicit number, so reordering or inserting members does not change
        /// the stored value of an existing one.
        /// </summary>
        Io = 0,
        Alarm = 1,
        Trend = 2,
        Report = 3,
        OpcDa = 4,
        /// <summary>
        /// None sits at 255, apart from the run 0 to 4, which leaves 5 to 254 free for new server
        /// types without moving None.
        /// </summary>
        None = 255
    }
    #endregion

    #region Interface IExpandableTabControlItem
    /// <summary>
    /// Interface of an item to be displayed in <see cref="ExpandableTabControl"/>
    /// </summary>
    public interface IExpandableTabControlItem
    {
        /// <summary>
        /// The item title to be displayed on the tab header
        /// </summary>
        String Title { get; }
        /// <summary>
        /// The key of the item icon to be displayed on the tab header
        /// </summary>
        String IconKey { get; }
        /// <summary>
        /// Indicates if the tab item is selected
        /// </summary>
        Boolean IsSelected { get; set; }
    }
    #endregion

    #region Enum StepStatus
    /// <summary>
    /// Status of steps in the Commissioning Test Runner
    /// </summary>
    public enum StepStatus
    {
        NotStarted,
        InProgress,
        Failed,
        Success
    }
    #endregion

    #region Interface IApplicationBarItem
    /// <summary>
    /// Interface of a generic tab item.
    /// </summary>
    public interface IApplicationBarItem
    {
        /// <summary>
        /// The flag indicating if the tab item is selected.
        /// </summary>
        Boolean IsSelected { get; set; }
        /// <summary>
        /// The command associated with the tab item, nullable
        /// </summary>
        ICommand Command { get; }
        /// <summary>
        /// UI data associated with the command, if Command is null.
        /// </summary>
        ICommandUI CommandUI { get; }
        /// <summary>
        /// The flag indicating if the item represents a divider in a menu.
        /// </summary>
        Boolean IsDivider { get; }
        /// <summary>
        /// Specified Tags for the ApplicationBarItem.
        /// </summary>
        JaldeMex.ValraRio.Services.Tags Tags { get; }
    }
    #endregion

    #region Interface IHelpTopicId
    /// <summary>
    /// Interface for providing help topic id.
    /// </summary>
    public interface IHelpTopicId
    {
        /// <summary>
        /// Get help topic id.
        /// </summary>
        String HelpTopicId { get; }
    }
    #endregion

    #region Interface IInitializable
    /// <summary>
    /// Interface of required members of a Shell's pane view model.
    /// </summary>
    public interface IInitializable
    {
        /// <summary>
        /// The flag indicating the pane is initializing.
        /// </summary>
        Boolean IsInitializing { get; }

        /// <summary>
        /// The command executed after the pane loaded.
        /// </summary>
        ICommand InitializeCommand { get; }

        /// <summary>
        /// Initializes the pane asynchronously.
        /// </summary>
        Task<Boolean> InitializeAsync();
    }
    #endregion
    /// <summary>
    /// Exposes a set of port methods required for accessing commands for project 
    /// via the ICommandService API.
    /// </summary>
    public interface ICommandManager
    {
        /// <summary>
        /// Every member returns an ICommandManager, so calls can be chained, for example
        /// BeginCommandGroup().AddSimpleCommand(...).AddSplitCommand(...).
        /// </summary>
        ICommandManager ClearCommands();

        ICommandManager BeginCommandGroup();

        /// <summary>
        /// This overload gives the group its own label and icon data; the parameterless overload
        /// takes no such data.
        /// </summary>
        ICommandManager BeginCommandGroup(ICommandUI commandUI);

        ICommandManager AddSimpleCommand(ICommand command, ICommandUI commandUI);

        /// <summary>
        /// The popup only lists the given pairs; it has no command of its own to run when it is
        /// clicked.
        /// </summary>
        ICommandManager AddPopupCommand(
            ICommandUI commandUI,
            IEnumerable<Tuple<ICommand, ICommandUI>> commands);

        ICommandManager AddPopupCommand(ICommandUI commandUI, Object content);

        /// <summary>
        /// Unlike AddPopupCommand, a split command also takes a main command next to its list of
        /// pairs.
        /// </summary>
        ICommandManager AddSplitCommand(
            ICommand command,
            ICommandUI commandUI,
            IEnumerable<Tuple<ICommand, ICommandUI>> commands);

        /// <summary>
        /// This overload takes arbitrary content for the drop-down part in place of a list of
        /// command pairs.
        /// </summary>
        ICommandManager AddSplitCommand(
            ICommand command,
            ICommandUI commandUI,
            Object content);
    }

    public interface ICommandUI
    {
        String Label { get; }

        String AccessKey { get; }

        String ToolTip { get; }

        DrawingBrush DrawingBrush { get; }

        String ShortcutKey { get; }

        /// <summary>
        /// ShowLabel is the only settable member here, so one label data object can be switched
        /// between a labelled and an icon-only display.
        /// </summary>
        Boolean ShowLabel { get; set; }
    }

    public interface ICommandUIProvider
    {
        ICommandUI GetUI(String commandName);
    }

    /// <summary>
    /// Required members of all commandable objects in Plan
    /// </summary>
    public interface ICommandable : JaldeMex.ValraRio.Services.IApplicationItem
    {
        Action Action { get; }
    }

    public interface IInternalCommandManager : ICommandManager
    {
        /// <summary>
        /// The internal view takes the groups and the commands with shortcuts straight from the
        /// manager, alongside the chaining methods it inherits.
        /// </summary>
        IEnumerable<CommandGroupViewModel> CommandGroups { get; }
        IEnumerable<CommandUIViewModel> CommandsWithShortcuts { get; }
    }

    public interface IPanZoomTouchProvider
    {
        /// <summary>
        /// doubleTapSupported is passed per element, so one element can handle double tap while
        /// another does not.
        /// </summary>
        void RegisterPanZoomTouch(FrameworkElement element, IScrollableViewport viewport, Boolean doubleTapSupported);
        /// <summary>
        /// This takes only the element, so the element is the key for undoing an earlier
        /// RegisterPanZoomTouch call.
        /// </summary>
        void UnregisterPanZoomTouch(FrameworkElement element);
    }

    /// <summary>
    /// Host of a property grid.
    /// </summary>
    public interface IPropertyGridHost
    {
        /// <summary>
        /// Marks the edited content as changed.
        /// </summary>
        void SetDirty();

        /// <summary>
        /// Gets the resource manager for the specified type.
        /// </summary>
        ResourceManager GetResourceManager(Type type);
    }

    /// <summary>
    /// Editor of screen profiles.
    /// </summary>
    internal interface IScreenProfileEditor
    {
        /// <summary>
        /// Gets a value indicating whether the profiles are read only.
        /// </summary>
        Boolean IsReadOnly { get; }

        /// <summary>
        /// Marks the specified profile as changed.
        /// </summary>
        void SetDirty(ScreenProfileViewModel profile);
    }

    /// <summary>
    /// The initial zoom mode of a new scrollable viewport.
    /// </summary>
    public enum InitialZoomMode
    {
        /// <summary>
        /// Uses a 100% zoom level.
        /// </summary>
        Zoom100,

        /// <summary>
        /// Zooms to fit the content to the viewport.
        /// </summary>
        ZoomToFit,

        /// <summary>
        /// Zooms to fit the content to the viewport, but allows a maximum zoom level of 100%.
        /// </summary>
        ZoomToFitMax100
    }

    /// <summary>
    /// Provides a way of interacting with scroll information of an element.
    /// </summary>
    public interface IScrollInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets the minimum allowed zoom level.
        /// </summary>
        Double MinZoomLevel { get; }

        /// <summary>
        /// Gets the maximum allowed zoom level.
        /// </summary>
        Double MaxZoomLevel { get; }

        /// <summary>
        /// Gets the initial zoom mode.
        /// </summary>
        InitialZoomMode InitialZoom { get; }

        /// <summary>
        /// Gets the extents of the scrollable area of the element.
        /// </summary>
        Rect ScrollableExtents { get; }

        /// <summary>
        /// Gets the content margin.
        /// </summary>
        Thickness Margin { get; }

        /// <summary>
        /// Gets a value indicating whether zooming is enabled.
        /// </summary>
        Boolean IsZoomEnabled { get; }

        /// <summary>
        /// Gets a value indicating whether the host window extents should be used as 100% zoom.
        /// </summary>
        Boolean UseHostExtentsAs100Zoom { get; }

        /// <summary>
        /// Gets the available zoom level values.
        /// </summary>
        IEnumerable<Double> ZoomLevelValues { get; }

        /// <summary>
        /// Gets the content horizontal alignment.
        /// </summary>
        HorizontalAlignment HorizontalContentAlignment { get; }

        /// <summary>
        /// Gets the content vertical alignment.
        /// </summary>
        VerticalAlignment VerticalContentAlignment { get; }
    }

    /// <summary>
    /// Specifies the zoom control options.
    /// </summary>
    [Flags]
    public enum ZoomControlOptions
    {
        /// <summary>
        /// No options specified.
        /// </summary>
        None = 0,

        /// <summary>
        /// Enables the pan mode button.
        /// </summary>
        PanMode = 1,

        /// <summary>
        /// Enables the zoom box button.
        /// </summary>
        ZoomBox = 2,

        /// <summary>
        /// Enables the zoom slider.
        /// </summary>
        ZoomSlider = 4,

        /// <summary>
        /// Enables the zoom level text box.
        /// </summary>
        ZoomLevel = 8,

        /// <summary>
        /// Enables the 100% zoom button.
        /// </summary>
        Zoom100 = 16,

        /// <summary>
        /// Enables the zoom to fit button.
        /// </summary>
        ZoomToFit = 32,

        /// <summary>
        /// Enables double click to 100% zoom.
        /// </summary>
        DoubleClickToZoom100 = 64
    }

    /// <summary>
    /// Provides a way for zooming interaction with a viewport.
    /// </summary>
    public interface IScrollableViewport : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets or sets the underlying IScrollInfo interface.
        /// </summary>
        IScrollInfo ScrollInfo { get; set; }

        /// <summary>
        /// Gets the viewport rectangle.
        /// </summary>
        Rect Viewport { get; }

        /// <summary>
        /// Gets the current zoom level.
        /// </summary>
        Double ZoomLevel { get; }

        /// <summary>
        /// Gets the transform from the content coordinates.
        /// </summary>
        Transform TransformToContent { get; }

        /// <summary>
        /// Gets the transform from the window coordinates.
        /// </summary>
        Transform TransformToWindow { get; }

        /// <summary>
        /// Gets a value indicating whether panning is available.
        /// </summary>
        Boolean IsPanAvailable { get; }

        /// <summary>
        /// Pans the viewport by the specified offset.
        /// </summary>
        /// <param name="offset">Pan offset.</param>
        void Pan(Vector offset);

        /// <summary>
        /// Pans the viewport to a rectangle.
        /// </summary>
        /// <param name="rect">Rectangle to pan to.</param>
        void PanTo(Rect rect);

        /// <summary>
        /// Zooms the viewport to the specified zoom level.
        /// </summary>
        /// <param name="zoomLevel">Zoom level.</param>
        /// <param name="position"><c>Null</c> for center zooming, otherwise a point in viewport window coordinates.</param>
        void ZoomTo(Double zoomLevel, Point? position);

        /// <summary>
        /// Zooms to fit the content to the viewport.
        /// </summary>
        void ZoomToFit();
    }

    /// <summary>
    /// INotifyPropertyChanged is listed again, though IScrollableViewport already brings it in;
    /// this adds nothing.
    /// </summary>
    internal interface IScrollableViewportInternal : IScrollableViewport, INotifyPropertyChanged
    {
        /// <summary>
        /// Sets the window size.
        /// </summary>
        Size WindowSize { set; }

        /// <summary>
        /// Gets or sets a value indicating whether the viewport is in pan mode.
        /// </summary>
        Boolean IsInPanMode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the viewport is in zoom mode.
        /// </summary>
        Boolean IsInZoomMode { get; set; }

        /// <summary>
        /// Zooms to the specified rectangle.
        /// </summary>
        /// <param name="rect">Rectangle to zoom to.</param>
        void ZoomTo(Rect rect);
    }

    public interface ISecurityView
    {
        /// <summary>
        /// The view hands out its PasswordBox itself, so the password can be read from the control
        /// at the point of use.
        /// </summary>
        PasswordBox UserPassword { get; }
        Boolean IsVisible { get; }
        void SetFocus();
    }

    internal interface IConfigureAELManagerUrl
    {
        String AELManagerUrl { get; set; }
    }

    /// <summary>
    ///      SetPassword.
    /// </summary>
    public interface ISetPassword
    {
        /// <summary>
        /// Both passwords are set-only SecureString values, so this interface gives no way to read
        /// them back.
        /// </summary>
        SecureString NewPassword { set; }
        /// <summary>
        /// Comparing ConfirmPassword with NewPassword happens in the implementation; this interface
        /// only receives the two values.
        /// </summary>
        SecureString ConfirmPassword { set; }
    }

    internal interface IIconProvider
    {
        /// <summary>
        /// A command icon comes back as a DependencyObject, while a named icon comes back as a
        /// Visual, so the two calls return different types.
        /// </summary>
        DependencyObject GetCommandIconVector(String commandId);

        Visual GetIconVector(String iconName);
    }
    internal interface IMetadataPropertyInfo
    {
        String Name { get; }
        /// <summary>
        /// The object whose value is read is passed in each time, so one instance can read the same
        /// property from many objects.
        /// </summary>
        Object GetValue(Object obj);
    }
    /// <summary>
    /// Validate Name return state.
    /// </summary>
    public enum ValidateNameResult
    {
        /// <summary>
        /// Success.
        /// </summary>
        Success,

        /// <summary>
        /// Empty Name.
        /// </summary>
        Empty,

        /// <summary>
        /// TooLong Name.
        /// </summary>
        TooLong,

        /// <summary>
        /// Invalid Characters in Name.
        /// </summary>
        InvalidCharacters,

        /// <summary>
        /// First Character is Invalid.
        /// </summary>
        InvalidLeadingCharacter,

        /// <summary>
        /// Don't contain any Letter.
        /// </summary>
        ContainsNoLetters,

        /// <summary>
        /// Reserved word.
        /// </summary>
        MatchesReservedWord,

        /// <summary>
        /// Not a unique name.
        /// </summary>
        NotUnique,

        Ok = Success,
        Valid = Success,
        IsValid = Success,
        ParsedSuccessfully = Success
    }

    /// <summary>
    /// NamingService Provider.
    /// </summary>
    public interface INamingService
    {
        /// <summary>
        /// MaxNameLength is the length that ValidateName compares against when it reports TooLong.
        /// </summary>
        Int32 MaxNameLength { get; }
        String GenerateDefaultName(String baseName);
        ValidateNameResult ValidateName(String name);
        /// <summary>
        /// This checks one character at a time, so input can be filtered while typing, before
        /// ValidateName runs on the whole name.
        /// </summary>
        Boolean IsValidCharacter(Char character);
        String GetErrorMessage(ValidateNameResult result);
    }


    /// <summary>
    /// Interface to get required info about main project and list of all projects and raise changed event.
    /// </summary>
    public interface IAvailableProjectsViewModel
    {
        /// <summary>
        /// Interface event raised when the main project context changes.
        /// </summary>
        event EventHandler<AvailableProjectsArgs> MainProjectChanged;

        /// <summary>
        /// Interface event raised when the available projects changes.
        /// </summary>
        event EventHandler<AvailableProjectsArgs> ProjectsChanged;

        /// <summary>
        /// An asynchronous method to get all projects and main project.
        /// </summary>
        /// <returns>returns an object containing main project and all project.</returns>
        Task<AvailableProjectsArgs> GetProjectsAsync();
    }

    /// <summary>
    /// An interface to return the parameter values of an action.
    /// </summary>
    public interface IActionParameterValuesCreator
    {
        /// <summary>
        /// An asynchronous method returning the parameter values of an action.
        /// </summary>
        /// <param name="actionDefinition">The action definition for which the parameter values are being retrieved</param>
        /// <returns>The parameter values.</returns>
        Task<IReadOnlyCollection<Object>> GetActionParameterValuesAsync(ActionDefinition actionDefinition);
    }

    /// <summary>
    /// This interface allows the user to create an external independant context providing a LoginFunc Callback.
    /// Presenter can call LoginIsRequired to check if a login is required.
    /// GetLoginInteractionService can be used to get a command, that will be requested if login is required. 
    /// </summary>
    public interface ILoginContext
    {
        /// <summary>
        /// This function will be presented with the final actions once the IInteractionService.Ask returns.
        /// </summary>
        /// <returns>The IInteractionService.</returns>
        IDialogService GetLoginInteractionService();

        /// <summary>
        /// This function is been called by Presenter.
        /// </summary>
        Boolean LoginIsRequired();

        /// <summary>
        /// This function will be presented with a Callback to be called from the LoginService when completed.
        /// </summary>
        /// <param name="dialogTaskResult">E.G LoginService.LoginAsync(Username, Password, LoginInteractionService.LoginFuncCallback);</param>
        void LoginFuncCallback(IDialogTaskResult dialogTaskResult);
    }
}
#endregion

/************************************************/
/************************************************/
#region Namespace : JaldeMex.ValraRio.Controls.Menu
/************************************************/
/************************************************/
namespace JaldeMex.ValraRio.Controls.Menu
{
    public enum IndustrialGraphicsMenuNodeType
    {
        Root,
        Container,
        Leaf,
        AppName,
        HomeSymbol
    }

    public interface IIndustrialGraphicsMenuPageRenameService
    {
        /// <summary>
        /// The result comes back as a Task&lt;Boolean&gt;, so the caller has to await it to learn
        /// whether the rename took place.
        /// </summary>
        Task<Boolean> RenamePage(String oldPageName, String newPageName);
    }

    public interface IIndustrialGraphicsMenuTreeNodeViewModelFactory
    {
        IIndustrialGraphicsMenuViewModel TreeViewModel { get; }

        IIndustrialGraphicsMenuTreeNodeViewModel CreateViewModel(IndustrialGraphicsMenuNode model);

        /// <summary>
        /// This lets a caller match an existing view model to a model, so a new one is created only
        /// when no match is found.
        /// </summary>
        Boolean IsViewModelForThisModel(IIndustrialGraphicsMenuTreeNodeViewModel viewModel, IndustrialGraphicsMenuNode model);
    }

    public interface IIndustrialGraphicsMenuTreeNodeViewModel : INotifyPropertyChanged
    {
        String DisplayName { get; set; }

        String Id { get; }

        Boolean CanHaveChildren { get; }

        Boolean CanRemove { get; }

        Boolean CanInsertBefore { get; }

        Boolean CanRename { get; }

        Boolean CanMove { get; }

        Int32 Depth { get; }

        ObservableCollection<IIndustrialGraphicsMenuTreeNodeViewModel> Children { get; }

        IIndustrialGraphicsMenuTreeNodeViewModel Parent { get; set; }

        IIndustrialGraphicsMenuViewModel ParentTreeViewModel { get; set; }

        String GetFullyQualifiedNameHierarchy();

        IIndustrialGraphicsMenuTreeNodeViewModel GetNextSibling();

        IIndustrialGraphicsMenuTreeNodeViewModel GetPreviousSibling();

        IIndustrialGraphicsMenuTreeNodeViewModel GetNextNodeForSelection();

        /// <summary>
        /// The constraint lets the visitor take a derived node type; the Boolean that visitorFunc
        /// returns feeds the Boolean result of Visit.
        /// </summary>
        Boolean Visit<T>(Func<T, Boolean> visitorFunc, Boolean visitParentAfterChildren, Boolean depthFirst)
            where T : class, IIndustrialGraphicsMenuTreeNodeViewModel;

        Boolean IsValid();

        Int32 GetBranchLength();
    }

    public interface IIndustrialGraphicsMenuItemViewModel : IIndustrialGraphicsMenuTreeNodeViewModel, INotifyPropertyChanged
    {
        String PageName { get; set; }

        /// <summary>
        /// This is a public way to raise change notification from outside the item.
        /// </summary>
        void RaisePropertyChange();
    }
}
#endregion
namespace JaldeMex.ValraRio.Controls.Generic.Events
{
    public enum WorkScope
    {
        Global,
        Local
    }
}
/************************************************/
/************************************************/
#region Namespace : JaldeMex.ValraRio.Controls.View
/************************************************/
/************************************************/
namespace JaldeMex.ValraRio.Controls.View
{
    using Telerik.Windows.Controls;

    internal interface ISelectionBlock
    {
        void Reset();

        /// <summary>
        /// The Try prefix means a failure comes back as false and is not thrown, so callers must
        /// check the result before they read the blocks.
        /// </summary>
        bool TryBuild(IList items);

        bool IsValid { get; }

        int RowOffset { get; }

        SelectionMode Mode { get; }

        /// <summary>
        /// The two block properties hold the same kind of data and differ only in the starting
        /// point: the current cell or the top left cell.
        /// </summary>
        IEnumerable<Tuple<int, IEnumerable<GridViewCellInfo>>> BlockFromCurrentCell { get; }

        IEnumerable<Tuple<int, IEnumerable<GridViewCellInfo>>> BlockFromTopLeft { get; }

        /// <summary>
        /// The offset is signed and the call returns false when the selection cannot be changed by
        /// that amount.
        /// </summary>
        bool AdjustVerticalSelection(int rowOffset);

        bool AdjustHorizontalSelection(int columnOffset);

        void ScrollIntoView(bool vertically, bool horizontally);

        int GetLastItemIndex();

        GridViewColumn GetLastItemColumn();
    }
    /// <summary>
    /// Because this enum is declared inside the namespace, inside this namespace it wins over any
    /// SelectionMode brought in by the using directives.
    /// </summary>
    internal enum SelectionMode
    {
        Cells,
        Rows
    }
    internal enum VerticalDirection
    {
        Up,
        Down
    }
    internal enum HorizontalDirection
    {
        Left,
        Right
    }
}
#endregion
