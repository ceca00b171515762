namespace JaldeMex.ValraRio.Services
{
    using ArchestrA.Visualization.Client.Application;
    using System;
    using System.ComponentModel.Composition;
    using System.Collections.Generic;
    using System.Linq;
    using JaldeMex.Common.MELTALIXSystem;
    using JaldeMex.Common.ThrowHelper;

    /// <summary>
    /// <para>Provides a service for browsing, navigation and search within the application UI.</para>
    /// <para>The service maintains an internal navigation history.
    /// This can be manipulated via the <see cref="NavigatePrevious"/> and <see cref="NavigateNext"/> methods.</para>
    /// <para>If any UI or other components desire to arbitrarily control or implement an alternative navigation history,
    /// this can be achieved using the <see cref="NavigateTo(INavigatable)"/> method.</para>
    /// </summary>
    public class NavigationService : INavigationService, IExtension
    {
        #region Fields

        /// <summary>
        /// All locations registered with the service, including descendants of the root locations.
        /// </summary>
        private readonly IEnumerable<INavigatable> registeredLocations;

        /// <summary>
        /// The locations visited before the current location.
        /// </summary>
        private readonly Stack<INavigatable> previousLocationStack = new Stack<INavigatable>();

        /// <summary>
        /// The locations that can be navigated forward to.
        /// </summary>
        private readonly Stack<INavigatable> nextLocationStack = new Stack<INavigatable>();

        /// <summary>
        /// The last selected child location for each node without content.
        /// </summary>
        private readonly Dictionary<INavigatable, INavigatable> lastSelectedChildForNode = new Dictionary<INavigatable, INavigatable>();

        #endregion

        #region Construction

        /// <summary>
        /// Initialises a new instance of the <see cref="NavigationService"/> class.
        /// </summary>
        public NavigationService()
            : this(Links.Level1.ToArray())
        { }

        /// <summary>
        /// Initialises a new instance of the <see cref="NavigationService"/> class,
        /// registered with an explicit set of locations.
        /// </summary>    
        /// <param name="rootLocations">The root locations to register..</param>
        /// <exception cref="ArgumentNullException"><paramref name="rootLocations"/> is <see langword="null"/>.</exception>
        internal NavigationService(params INavigatable[] rootLocations)
        {
            ThrowHelper.ThrowIfArgumentNull(rootLocations, "rootLocations");

            this.RootLocations = rootLocations;
            // The query is lazy, so every membership check walks the whole tree again; the tree is
            // built once and never changes, so the result stays the same.
            this.registeredLocations = rootLocations.SelectMany(location => location.SelfAndDescendants);
        }

        #endregion

        #region INavigationService

        /// <summary>
        /// Occurs before <see cref="LocationChanging"/> when <see cref="NavigateTo(INavigatable,IDictionary{string,object})"/> is called to request navigation to a different location.
        /// </summary>
        /// <remarks>In addition to the UI aspects, other external or internal actions may also consider this event.</remarks>
        public event EventHandler<PreviewLocationChangingEventArgs> PreviewLocationChanging;

        /// <summary>
        /// Occurs when <see cref="NavigateTo(INavigatable,IDictionary{string,object})"/> is called to request navigation to a different location.
        /// </summary>
        /// <remarks>In addition to the UI aspects, other external or internal actions may also consider this event.</remarks>
        public event EventHandler<LocationChangingEventArgs> LocationChanging;

        /// <summary>
        /// Occurs when a new location is committed after a call to <see cref="NavigateTo(INavigatable,IDictionary{string,object})"/>
        /// or after a successful call to <see cref="NavigateNext()"/> or <see cref="NavigatePrevious"/>.
        /// </summary>
        /// <remarks>In addition to the UI aspects, other external or internal actions may also consider this event.</remarks>
        public event EventHandler<LocationChangedEventArgs> LocationChanged;

        /// <summary>
        /// Gets the read-only collection of the registered root locations.
        /// </summary>
        public IEnumerable<INavigatable> RootLocations { get; private set; }

        /// <summary>
        /// Gets a value indicating whether navigation to a previous location in <see cref="previousLocationStack"/> can succeed at this time.
        /// </summary>
        public bool CanNavigatePrevious
        {
            get { return this.previousLocationStack.Any(); }
        }

        /// <summary>
        /// Gets a value indicating whether navigation to a forward location in <see cref="nextLocationStack"/> can succeed at this time.
        /// </summary>
        public bool CanNavigateNext
        {
            get { return this.nextLocationStack.Any(); }
        }
        /// <summary>
        /// Gets a value indicating the current navigatable entity
        /// </summary>
        public INavigatable CurrentLocation { get; private set; }


        /// <summary>
        /// Gets a value indicating the current entity name if allowed
        /// </summary>
        public string CurrentEntityView
        {
            get
            {
                var currentView = string.Empty;
                if (CurrentLocation != null && CurrentLocation.ContentUri.AbsoluteUri.Contains("cit://entities/"))
                {
                    currentView = CurrentLocation.ContentUri.AbsolutePath.TrimStart('/');
                }

                return currentView;
            }
        }

        /// <summary>
        /// Gets identifier of the <see cref="T:ArchestrA.Visualization.Client.Application.IExtension" />
        /// </summary>
        /// <value>An <see cref="T:System.String" />.</value>
        public string ExtensionTypeName
        {
            get { return "NavigationService"; }
        }

        /// <summary>
        /// Requests navigation to the specified location.
        /// </summary>
        /// <param name="location">The location to attempt to navigate to.</param>
        /// <returns>True if navigation was successful, otherwise false.</returns>
        /// <remarks>
        /// <para>Raises the <see cref="PreviewLocationChanging"/> event before <see cref="LocationChanging"/> <see cref="LocationChanged"/> events when <paramref name="location"/> is different to the current location and cancellable.</para>
        /// <para>After the location is successfully changed, pushes the last visited location into the <see cref="previousLocationStack"/>, clears the <see cref="nextLocationStack"/> and raises the <see cref="LocationChanged"/> event.</para>
        /// </remarks>
        public bool NavigateTo(INavigatable location)
        {
            return NavigateTo(location, null);
        }

        /// <summary>
        /// Requests navigation to the specified location.
        /// </summary>
        /// <param name="location">The locaton to attempt to navigate to.</param>
        /// <param name="parameters">Optional dictionary parameters that may be used to control the initial construction of the target UI.</param>
        /// <returns>True if navigation was successful, otherwise false.</returns>
        public bool NavigateTo(INavigatable location, IDictionary<string, object> parameters)
        {
            ThrowHelper.ThrowIfArgumentNull(location, "location");
            // Only nodes reachable from the root locations are accepted; a location built
            // elsewhere fails this reference check even when it looks the same.
            ThrowHelper.ThrowInvalidOperation(!(this.registeredLocations.Contains(location)), "Location is not valid");
            var previousLocation = this.CurrentLocation;

            // Asking for the location already shown adds no history. Passing parameters still runs
            // the navigation again so listeners get the new parameters, and its result is ignored.
            if (ReferenceEquals(previousLocation, location))
            {
                if (parameters != null)
                {
                    // The requested location here may be a group node that DoNavigation redirects
                    // to its remembered child, but the history is left untouched either way.
                    this.DoNavigation(location, parameters); // Update parameters
                }

                return true;
            }

            // The location actually shown can differ from the one requested, because DoNavigation
            // swaps a group node for its last selected or first content child.
            var succeeded = this.DoNavigation(location, parameters);

            if (succeeded)
            {
                if (previousLocation != null)
                {
                    // The first navigation has no current location, so nothing is pushed and Back
                    // stays unavailable until a second successful navigation.
                    this.previousLocationStack.Push(previousLocation);
                }

                // A new branch of history drops the forward entries, as a browser does.
                this.nextLocationStack.Clear();
            }

            return succeeded;
        }

        /// <summary>
        /// Attempts to navigate to the next location in <see cref="nextLocationStack"/>.
        /// </summary>
        /// <returns>True if navigation was successful, otherwise false.</returns>
        /// <remarks>
        /// <para>Raises the <see cref="PreviewLocationChanging"/> event, the <see cref="LocationChanging"/>  <see cref="LocationChanged"/> events when the <see cref="CanNavigateNext"/> property is <see langword="true"/> and the next location is cancellable.</para>
        /// <para>After the location is successfully changed, pushes the last visited location into the <see cref="previousLocationStack"/>, pops the next location from the <see cref="nextLocationStack"/> and raises the <see cref="LocationChanged"/> event.</para>
        /// </remarks>
        public bool NavigateNext()
        {
            if (!this.CanNavigateNext)
            {
                return false;
            }

            var previousLocation = this.CurrentLocation;
            // The entry is only peeked so that a cancelled or failed navigation leaves the forward
            // history unchanged; it is popped only on success.
            var succeeded = this.DoNavigation(this.nextLocationStack.Peek(), null);

            if (succeeded)
            {
                if (previousLocation != null)
                {
                    this.previousLocationStack.Push(previousLocation);
                }

                this.nextLocationStack.Pop();
            }

            return succeeded;
        }

        /// <summary>
        /// Attempts to navigate to the last location in <see cref="previousLocationStack"/>.
        /// </summary>
        /// <returns>True if navigation was successful, otherwise false.</returns>
        /// <remarks>
        /// <para>Raises the <see cref="PreviewLocationChanging"/> event, the <see cref="LocationChanging"/> and <see cref="LocationChanged"/> events when the <see cref="CanNavigatePrevious"/> property is <see langword="true"/> and the previous location is cancellable.</para>
        /// <para>After the location is successfully changed, pushes the last visited location into the <see cref="nextLocationStack"/>, pops the previous location from the <see cref="previousLocationStack"/> and raises the <see cref="LocationChanged"/> event.</para>
        /// </remarks>
        public bool NavigatePrevious()
        {
            if (!this.CanNavigatePrevious)
            {
                return false;
            }

            var previousLocation = this.CurrentLocation;
            // Peek first for the same reason as NavigateNext: the entry is removed only once
            // DoNavigation reports success.
            var succeeded = this.DoNavigation(this.previousLocationStack.Peek(), null);

            if (succeeded)
            {
                if (previousLocation != null)
                {
                    // The page being left becomes the first forward entry, so NavigateNext right
                    // after this returns to it.
                    this.nextLocationStack.Push(previousLocation);
                }

                this.previousLocationStack.Pop();
            }

            return succeeded;
        }

        #endregion

        #region Navigation helpers

        /// <summary>
        /// Gets the last selected child of a location, or the first descendant with content when the location has no content of its own.
        /// </summary>
        /// <param name="location">The requested location.</param>
        /// <returns>The location to actually navigate to, or <see langword="null"/> if none has content.</returns>
        private INavigatable GetLastSelectedOrDefaultChild(INavigatable location)
        {
            INavigatable lastSelectedChild;

            // A remembered child takes priority even over a node that has its own content, though
            // UpdateLastSelectedChild only records children for nodes without content.
            if (this.lastSelectedChildForNode.TryGetValue(location, out lastSelectedChild))
            {
                location = lastSelectedChild;
            }
            else if (location.ContentUri == null)
            {
                // SelfAndDescendants is walked in its own order, so for a never-visited group the
                // first content page found becomes the default, for example "Home" under
                // "Project". Returns null when no node in the subtree has content.
                location = location.SelfAndDescendants.FirstOrDefault(descendant => descendant.ContentUri != null);
            }

            return location;
        }

        /// <summary>
        /// Records the specified location as the last selected child of each ancestor without content.
        /// </summary>
        /// <param name="childNode">The selected location.</param>
        private void UpdateLastSelectedChild(INavigatable childNode)
        {
            // Every ancestor without content records the same leaf, so going back to either
            // "Topology" or "Edit" after opening "Edit/Clusters" reopens Clusters.
            for (var parent = childNode.Parent; parent != null; parent = parent.Parent)
            {
                if (parent.ContentUri == null)
                {
                    // The indexer overwrites any older entry, so only the most recent child is
                    // kept per group.
                    this.lastSelectedChildForNode[parent] = childNode;
                }
            }
        }

        /// <summary>
        /// Changes the current location, raising the navigation events.
        /// </summary>
        /// <param name="location">The location to navigate to.</param>
        /// <param name="parameters">Optional parameters passed on with the <see cref="LocationChanged"/> event.</param>
        /// <returns>True if navigation was successful, otherwise false.</returns>
        private bool DoNavigation(INavigatable location, IDictionary<string, object> parameters)
        {
            // The redirect runs before the events, so listeners always see the resolved target and
            // never a group node without content.
            location = this.GetLastSelectedOrDefaultChild(location);

            if (location == null)
            {
                // The current location and history stay as they were when no content page can be
                // found.
                return false;
            }

            var previewArgs = new PreviewLocationChangingEventArgs();
            // Both argument objects capture the old location before CurrentLocation is assigned
            // below.
            var changingArgs = new LocationChangingEventArgs(this.CurrentLocation, location);
            var changedArgs = new LocationChangedEventArgs(this.CurrentLocation, location, parameters);

            // Preview listeners cannot cancel; only the IsCancelled flag on the changing arguments
            // stops the navigation.
            ExtensionMethods.Raise(this.PreviewLocationChanging, this, previewArgs);
            ExtensionMethods.Raise(this.LocationChanging, this, changingArgs);

            if (changingArgs.IsCancelled)
            {
                return false;
            }

            // Assigned before the remembered child is updated and LocationChanged is raised, so
            // handlers read the new location from the service.
            this.CurrentLocation = location;
            this.UpdateLastSelectedChild(location);
            ExtensionMethods.Raise(this.LocationChanged, this, changedArgs);

            return true;
        }

        #endregion

        #region Build navigation tree
        internal static class Links
        {
            /// <summary>
            /// Nodes whose URI is null act as groups: navigating to one opens its last selected
            /// child or its first descendant that has content.
            /// </summary>
            static readonly INavigatable setup = new Page(
                string.Empty,
                "Setup",
                Tags.Primary | Tags.Group1,
                null,
                HelpTopicId.Default,
                new Page(
                    string.Empty,
                    "Alarming",
                    Tags.Primary,
                    null,
                    HelpTopicId.Default,
                    new Page("@EntityViewCategories", "Alarm_Categories", Tags.Primary, new Uri("cit://entities/CATEGORY?placeholderRows=20"), HelpTopicId.Alarm_Categories_Properties),
                    new Page("@EntityViewPriorities", "Alarm_Priorities", Tags.Primary, new Uri("cit://entities/ALMPRIOR?placeholderRows=20"), HelpTopicId.Alarm_Priorities_Properties),
                    new Page("@EntityViewModes", "Alarm_Modes", Tags.Primary, new Uri("cit://entities/ALMMODES?placeholderRows=20"), HelpTopicId.Alarm_Modes_Properties),
                    new Page("@EntityViewResponses", "Alarm_Responses", Tags.Primary, new Uri("cit://entities/ALMRESP?placeholderRows=20"), HelpTopicId.Alarm_Responses_Properties)),
                new Page("@EntityViewParameters", "Parameters", Tags.Primary, new Uri("cit://entities/PARAM?placeholderRows=20"), HelpTopicId.Parameters_Properties),
                new Page("@EntityViewScreenProfiles", "ScreenProfiles", Tags.Primary, new Uri("cit://entities/SCRPRFL?placeholderRows=5"), HelpTopicId.Screen_Profiles_Properties),
                new Page("@EntityViewDevices", "Devices", Tags.Primary, new Uri("cit://entities/DEVICES?placeholderRows=20"), HelpTopicId.Devices_Properties),
                new Page("@EntityViewEvents", "Events", Tags.Primary, new Uri("cit://entities/EVENTS?placeholderRows=20"), HelpTopicId.Events_Properties),
                new Page(
                    string.Empty,
                    "Languages",
                    Tags.Primary,
                    null,
                    HelpTopicId.Default,
                    new Page("@EntityViewLanguages", "LanguagesStandard", Tags.Primary, new Uri("cit://entities/LANG?placeholderRows=20"),HelpTopicId.Languages_Standard_Properties),
                    new Page("@IndustrialLanguages", "LanguagesIndustrialGraphics", Tags.Primary, new Uri("cit://nodes/Languages"), HelpTopicId.Languages_Industrial_Properties)),
                new Page("@EntityViewKeyboard", "KeyboardKeys", Tags.Primary, new Uri("cit://entities/KEYS?placeholderRows=20"), HelpTopicId.Keyboard_Keys_Properties),
                new Page("@EntityViewCustomFiles", "CustomFiles", Tags.Primary, new Uri("cit://entities/CUSTFILE?placeholderRows=20"), HelpTopicId.Web_Client_Files_Properties));

            static readonly INavigatable project = new Page(
                string.Empty,
                "Project",
                Tags.Primary,
                null,
                HelpTopicId.Default,
                new Page("Projects", "Home", Tags.Primary | Tags.Group1, new Uri("cit://nodes/Projects"), HelpTopicId.CMD_OPEN_properties_def),
                new Page("@EntityViewIncludes", "Includes", Tags.Primary, new Uri("cit://entities/INCLUDE?placeholderRows=20"), HelpTopicId.Include_Properties));

            static readonly INavigatable standards = new Page(
                string.Empty,
                "Standards",
                Tags.Primary | Tags.Group1,
                null,
                HelpTopicId.Default,
                new Page("@EntityViewLabels", "Labels", Tags.Primary, new Uri("cit://entities/LABELS?placeholderRows=20"), HelpTopicId.Labels_Properties),
                new Page("@Styles", "Styles", Tags.Primary, new Uri("cit://nodes/Styles"), HelpTopicId.Styles_Properties),
                new Page("@EntityViewGroups", "Groups", Tags.Primary, new Uri("cit://entities/GROUPS?placeholderRows=20"), HelpTopicId.Groups_Properties),
                new Page("@EntityViewFonts", "Fonts", Tags.Primary, new Uri("cit://entities/FONTS?placeholderRows=20"), HelpTopicId.Fonts_Properties));

            static readonly INavigatable topology = new Page(
                "Topology",
                "Topology",
                Tags.Primary | Tags.Group1,
                null,
                HelpTopicId.Default,
                new Page("Topology", "Computers", Tags.Primary, new Uri("cit://nodes/Topology"), HelpTopicId.Topology_View_Computers),
                new Page(
                    "Edit",
                    "Edit",
                    Tags.Primary,
                    null,
                    HelpTopicId.Default,
                    new Page("@EntityViewClusters", "Clusters", Tags.Primary, new Uri("cit://entities/CLUSTER?placeholderRows=20"), HelpTopicId.Cluster_Properties),
                    new Page("@EntityViewComputers", "Computers", Tags.Primary, new Uri("cit://entities/COMPUTER?placeholderRows=20"), HelpTopicId.Computer_Properties),
                    new Page("@EntityViewNetworkAddresses", "NetworkAddresses", Tags.Primary, new Uri("cit://entities/NETADDR?placeholderRows=20"), HelpTopicId.Network_Address_Properties),
                    new Page("@EntityViewAlarmServers", "AlarmServers", Tags.Primary, new Uri("cit://entities/ALMSRV?placeholderRows=20"), HelpTopicId.Alarm_Servers_Properties),
                    new Page("@EntityViewBoardsReportServers", "ReportServers", Tags.Primary, new Uri("cit://entities/REPSRV?placeholderRows=20"), HelpTopicId.Report_Servers_Properties),
                    new Page("@EntityViewBoardsTrendServers", "TrendServers", Tags.Primary, new Uri("cit://entities/TRNSRV?placeholderRows=20"), HelpTopicId.Trend_Servers_Properties),
                    new Page("@EntityViewBoardsIoServers", "IoServers", Tags.Primary, new Uri("cit://entities/SCANNER?placeholderRows=20"), HelpTopicId.Server_Properties),
                    new Page("@EntityViewBoardsOpcDaServers", "OpcDaServers", Tags.Primary, new Uri("cit://entities/OPCSRV?placeholderRows=20"), HelpTopicId.OPC_DA_Servers_Properties)),
                new Page("@EntityViewProfiles", PowerScadaRegistry.PowerScadaInstalled ? "PowerSCADA_ComputerProfiles" :  "Profiles", Tags.Primary, new Uri("cit://entities/PROFILE?placeholderRows=0&canAddRows=false"), HelpTopicId.Topology_View_Profiles),
                new Page("@EntityViewIoDevices", "IODevices", Tags.Primary, new Uri("cit://entities/UNITS?placeholderRows=20"), HelpTopicId.IO_Devices_Properties),
                new Page(
                    "@EntityViewComponentsAndMapping",
                    "ComponentsAndMapping",
                    Tags.Primary,
                    null,
                    HelpTopicId.Default,
                    new Page("@EntityViewBoards", "Boards", Tags.Primary, new Uri("cit://entities/BOARDS?placeholderRows=20"), HelpTopicId.Boards_Properties),
                    new Page("@EntityViewPorts", "Ports", Tags.Primary, new Uri("cit://entities/PORTS?placeholderRows=20"), HelpTopicId.Ports_Properties),
                    new Page("@EntityViewModems", "Modems", Tags.Primary, new Uri("cit://entities/MODEMS?placeholderRows=20"), HelpTopicId.Modems_Properties),
                    new Page("@EntityViewRemapping", "Remapping", Tags.Primary, new Uri("cit://entities/REMAP?placeholderRows=20"), HelpTopicId.Remapping_Properties)));

            static readonly INavigatable systemModel = new Page(
                string.Empty,
                "SystemModel",
                Tags.Primary | Tags.Group1,
                null,
                HelpTopicId.Default,
                new Page(
                    string.Empty,
                    "Equipment",
                    Tags.Primary,
                    null,
                    HelpTopicId.Default,
                    new Page("@EntityViewEquipmentModel", "EquipmentModel", Tags.Primary, new Uri("cit://entities/EQUIP?placeholderRows=20"), HelpTopicId.EQUIPMENT_FORM),
                    new Page("@EntityViewEquipmentConfigurationParameters", "EquipmentConfigurationParameters", Tags.Primary, new Uri("cit://entities/EQCONFIG?placeholderRows=20"), HelpTopicId.Equipment_ConfigurationParameters_Properties),
                    new Page("@EntityViewEquipmentParameters", "EquipmentParameters", Tags.Primary, new Uri("cit://entities/EQPARAM?placeholderRows=20"), HelpTopicId.Equipment_RuntimeParameters_Properties),
                    new Page("@EntityViewEquipmentStates", "EquipmentStates", Tags.Primary, new Uri("cit://entities/EQSTATE?placeholderRows=20"), HelpTopicId.Equipment_States_Properties),
                    new Page("@EntityViewEquipmentTypes", "EquipmentTypes", Tags.Primary, new Uri("cit://entities/EQTYPE?placeholderRows=20"), HelpTopicId.Equipment_Types_Properties),
                    new Page("@EntityViewEquipmentReferences", "EquipmentReferences", Tags.Primary, new Uri("cit://entities/EQREF?placeholderRows=20"), HelpTopicId.Equipment_References_Properties)),
                new Page(
                    string.Empty,
                    "Variables",
                    Tags.Primary,
                    null,
                    HelpTopicId.Default,
                    new Page("@EntityViewVariables", "Variables", Tags.Primary, new Uri("cit://entities/VARIABLE?placeholderRows=20"), HelpTopicId.Variable_Tags_Properties),
                    new Page("@EntityViewLocalVariables", "LocalVariables", Tags.Primary, new Uri("cit://entities/LOCVAR?placeholderRows=20"), HelpTopicId.Local_Variable_Properties)),
                new Page(
                    string.Empty,
                    "Alarms",
                    Tags.Primary,
                    null,
                    HelpTopicId.Default,
                    new Page("@EntityViewDigitalAlarms", "DigitalAlarms", Tags.Primary, new Uri("cit://entities/DIGALM?placeholderRows=20"), HelpTopicId.Digital_Alarms_Properties),
                    new Page("@EntityViewTimestampedAlarms", "TimeStampedAlarms", Tags.Primary, new Uri("cit://entities/HRESALM?placeholderRows=20"), HelpTopicId.Time_Stamped_Alarms_Properties),
                    new Page("@EntityViewAnalogAlarms", "AnalogAlarms", Tags.Primary, new Uri("cit://entities/ANAALM?placeholderRows=20"), HelpTopicId.Analog_Alarms_Properties),
                    new Page("@EntityViewAdvancedAlarms", "AdvancedAlarms", Tags.Primary, new Uri("cit://entities/ADVALM?placeholderRows=20"), HelpTopicId.Advanced_alarms_properties),
                    new Page("@EntityViewMultiDigitalAlarms", "MultiDigitalAlarms", Tags.Primary, new Uri("cit://entities/ARGDIG?placeholderRows=20"), HelpTopicId.Multi_Digital_Alarms_Properties),
                    new Page("@EntityViewTimestampedDigitalAlarms", "TimeStampedDigitalAlarms", Tags.Primary, new Uri("cit://entities/TSDIG?placeholderRows=20"), HelpTopicId.Time_Stamped_Digital_Alarms_Properties),
                    new Page("@EntityViewTimestampedAnalogAlarms", "TimeStampedAnalogAlarms", Tags.Primary, new Uri("cit://entities/TSANA?placeholderRows=20"), HelpTopicId.Time_Stamped_Analog_Alarms_Properties)),
                new Page("@EntityViewTrends", "Trends", Tags.Primary, new Uri("cit://entities/TREND?placeholderRows=20"), HelpTopicId.Trend_Tags_Properties),
                new Page("@EntityViewAccumulators", "Accumulators", Tags.Primary, new Uri("cit://entities/ACCUMS?placeholderRows=20"), HelpTopicId.Accumulator_Properties),
                new Page("@EntityViewSpc", "Spc", Tags.Primary, new Uri("cit://entities/SPC?placeholderRows=20"), HelpTopicId.SPC_Tag_Properties));

            static readonly INavigatable visualization = new Page(
                string.Empty,
                "Visualization",
                Tags.Primary | Tags.Group1,
                null,
                HelpTopicId.Default,
                new Page(
                    string.Empty,
                    "MenuConfiguration",
                    Tags.Primary,
                    null,
                    HelpTopicId.Default,
                    new Page("@EntityViewMenuConfiguration", "MenuConfigurationStandard", Tags.Primary, new Uri("cit://entities/PAGEMENU?placeholderRows=20"),HelpTopicId.Menu_Standard_Configuration_Properties),
                    new Page("@IndustrialGraphicsMenuView", "MenuConfigurationIndustrialGraphics", Tags.Primary, new Uri("cit://jsonobject/navigation.json?type=JaldeMex.ValraRio.Controls.Menu.IndustrialGraphicsMenuNode&assembly=QuariLixIDE.Controls"), HelpTopicId.Menu_Industrial_Configuration_Properties)),
                new Page(
                    string.Empty,
                    "Pages",
                    Tags.Primary,
                    null,
                    HelpTopicId.Default,
                    new Page("@BrowquariLixPagesView", "TorlerenPages", Tags.Primary, new Uri("cit://entities/PAGES"), HelpTopicId.TorlerenPages_Properties),
                    new Page("@BrowseIndustrialPagesView", "IndustrialPages", Tags.Primary, new Uri("cit://nodes/IndustrialPages"), HelpTopicId.IndustrialPages_Properties)),
                new Page(
                    string.Empty,
                    "Libraries",
                    Tags.Primary,
                    null,
                    HelpTopicId.Default,
                    new Page("@BrowquariLixLibrariesView", "TorlerenLibraries", Tags.Primary, new Uri("cit://nodes/BrowquariLixLibraries"), HelpTopicId.TorlerenLibraries_Properties),
                    new Page("@BrowseIndustrialLibrariesView", "IndustrialLibraries", Tags.Primary, new Uri("cit://nodes/BrowseIndustrialLibraries"), HelpTopicId.IndustrialLibraries_Properties)),
                new Page("@EntityViewContentTypes", "ContentTypes", Tags.Primary, new Uri("cit://entities/CONTYPE?placeholderRows=20"), HelpTopicId.Content_Types_Properties),
                new Page("@EntityViewKeyboardCommands", "KeyboardCommands", Tags.Primary, new Uri("cit://entities/KEYBOARD?placeholderRows=20"), HelpTopicId.System_Keyboard_Properties),
                new Page("@EntityViewReports", "Reports", Tags.Primary, new Uri("cit://entities/REPORTS?placeholderRows=20"), HelpTopicId.Reports_Properties));

            static readonly INavigatable security = new Page(
                string.Empty,
                "Security",
                Tags.Primary | Tags.Group1,
                null,
                HelpTopicId.Default,
                new Page("@EntityViewRoles", "Roles", Tags.Primary, new Uri("cit://entities/ROLES?placeholderRows=20"), HelpTopicId.Roles_Properties),
                new Page("@EntityViewUsers", "Users", Tags.Primary, new Uri("cit://entities/USERS?placeholderRows=20"), HelpTopicId.Users_Properties));

            static readonly INavigatable deploy = new Page(
                string.Empty,
                "Deploy",
                Tags.Primary | Tags.Group2,
                null,
                HelpTopicId.Default,
                new Page("DeploymentDeploy", "DeploymentDeploy", Tags.Primary, new Uri("cit://nodes/DeploymentDeploy"), HelpTopicId.Deployment_Deploy),
                new Page("DeploymentBuild", "DeploymentBuild", Tags.Primary, new Uri("cit://nodes/DeploymentBuild"), HelpTopicId.Deployment_Build),
                new Page("DeploymentSettings", "DeploymentSettings", Tags.Primary, new Uri("cit://nodes/DeploymentSettings"), HelpTopicId.Deployment_Settings));


            static readonly INavigatable license = new Page(
                string.Empty,
                "License",
                Tags.Secondary | Tags.Group3,
                null,
                HelpTopicId.Default,
                new Page("@License", "Home", Tags.Primary | Tags.Group1, new Uri("cit://nodes/License"), HelpTopicId.License));

            /// <summary>
            /// The order here sets the order of RootLocations and, through it, of FindAllLocations
            /// results and of the registered location search.
            /// </summary>
            public static IEnumerable<INavigatable> Level1
            {
                get
                {
                    yield return Links.project;
                    yield return Links.topology;
                    yield return Links.systemModel;
                    yield return Links.visualization;
                    yield return Links.security;
                    yield return Links.standards;
                    yield return Links.setup;
                    yield return Links.deploy;
                    yield return Links.license;
                }
            }
        }

        #endregion
    }
}
