/*
 * Builds a grid that crosses clusters with machines and lists the servers at each crossing, and
 * keeps the card, column-header, cell and property-grid selections in step with it. Initialization
 * awaits the root topology model, then CreateView runs. CreateView checks the topology for errors,
 * rebuilds Datasource with each card padded to at least four rows, sets DefaultColumns and
 * reselects the entity that was selected before. CreateView runs again whenever an
 * "EntitySelectedNotification" message arrives, and a navigation change clears the grid. Card,
 * header and cell selections all lead into MainSelection, which feeds the property grid; a
 * selected server cell also highlights the network-address entries it names.
 */
using JaldeMex.ValraRio.Asb;
using JaldeMex.ValraRio.Services;
using JaldeMex.Common.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using JaldeMex.ConfigBrowseProvider.Utilities;

namespace JaldeMex.ValraRio.Controls
{
    using System.Windows;

    public class TopologyViewModel : NavigatableViewModelBase, IPropertyGridHost
    {
        /// <summary>
        /// Errors shown above the grid. GetTopologyError returns all of them except NonSpecified,
        /// which is set only when building the rows throws. DisplayTopologyError turns each one
        /// into a message and an optional hyperlink.
        /// </summary>
        public enum TopologyError
        {
            NoError,
            NonSpecified,
            ComputerNotDefined,
            NetworkAddressComputerNotDefined,
            ServerAddressNotDefined,
        }

        /// <summary>
        /// Owns the machine, cluster and generic sub-models. Its CurrentViewModel decides which
        /// layout the grid takes: a machine view gives machine cards with cluster columns, and a
        /// cluster view gives cluster cards with machine columns.
        /// </summary>
        private readonly TopologyRootViewModel topologyRootViewModel;
        private readonly IServiceProvider serviceProvider;

        private IEnumerable datasource;
        private IEnumerable defaultColumns;

        private IEnumerable selectedItems;
        /// <summary>
        /// Only the first element of SelectedItems is tracked here. It is dynamic so that its
        /// IsSelected member can be set on whatever row type the grid supplies, resolved at run
        /// time.
        /// </summary>
        private dynamic selectedItem;
        private object selectedCard;
        private object selectedCell;

        private BaseSummaryViewModel mainSelection;
        /// <summary>
        /// Snapshot that CreateView takes before replacing the rows. UpdateToPreviousSelection uses
        /// it to select the same entity again, because its setters overwrite MainSelection along
        /// the way.
        /// </summary>
        private BaseSummaryViewModel previousMainSelection;
        /// <summary>
        /// Network-address entries highlighted for the current server cell. They are switched off
        /// before each new selection is applied.
        /// </summary>
        private MachineSummaryViewModel[] previousSelectedNetworkAddress;

        /// <summary>
        /// Summary of the first cluster or machine in the current layout, recorded while the rows
        /// are built. It becomes the default selection when nothing was selected before.
        /// </summary>
        private object firstCard;

        /// <summary>
        /// Static, so it is generated once when the type is initialized and every instance reports
        /// the same ControlId unless a subclass overrides it.
        /// </summary>
        private static readonly string id = Guid.NewGuid().ToString();
        private bool hasError;
        private bool hasErrorHyperlink;
        private object selectedColumnHeader;

        private string cardGroup = string.Empty;
        private string errorMessage = string.Empty;
        private string errorHyperlinkMessage = string.Empty;

        private ICommand errorHyperlinkCommand;
        private ICommand deleteCardCommand;
        private ICommand deleteHeaderCommand;
        private ICommand deleteCellCommand;

        /// <summary>
        /// The messenger registration is keyed on this instance. The client manager is looked up
        /// through the service provider, and if the provider returns nothing suitable the as-cast
        /// passes null to the root model.
        /// </summary>
        public TopologyViewModel(IServiceProvider serviceProvider) : base(serviceProvider)
        {
            this.serviceProvider = serviceProvider;
            PropertyGridViewModel = new PropertyGridViewModel();
            topologyRootViewModel =
                new TopologyRootViewModel(serviceProvider.GetService(typeof(IAsbClientManager)) as IAsbClientManager);

            Messenger.Default.Register<NotificationMessage<BaseEntity>>(this, HandleSelectEntityMessage);
            // Leaving the current location empties the grid and resets the error banner, so stale
            // rows are not shown while another page loads.
            NavigationService.LocationChanging += (s, args) => ClearView();

            // Must run in the constructor. DisplayTopologyError copies CompileCommand,
            // EditComputersCommand or MigrationToolCommand into ErrorHyperlinkCommand at the
            // moment it is called, and a command that is still unassigned would leave the link
            // without an action.
            InitializeHyperlinkCommands();
        }

        #region Properties (ICommands)

        public ICommand ErrorHyperlinkCommand
        {
            get => errorHyperlinkCommand;
            set => SetProperty(ref errorHyperlinkCommand, value);
        }

        /// <summary>
        /// These are plain auto-properties that raise no change notification, so they have to be
        /// assigned before anything reads them; the constructor does this through
        /// InitializeHyperlinkCommands.
        /// </summary>
        public ICommand CompileCommand { get; set; }
        public ICommand MigrationToolCommand { get; set; }
        public ICommand EditComputersCommand { get; private set; }

        public ICommand AddClusterCommand { get; set; }
        public ICommand AddMachineCommand { get; set; }

        public ICommand DeleteCellCommand
        {
            get => deleteCellCommand;
            private set => SetProperty(ref deleteCellCommand, value);
        }

        public ICommand DeleteHeaderCommand
        {
            get => deleteHeaderCommand;
            private set => SetProperty(ref deleteHeaderCommand, value);
        }

        public ICommand DeleteCardCommand
        {
            get => deleteCardCommand;
            private set => SetProperty(ref deleteCardCommand, value);
        }

        /// <summary>
        /// Forwarded from the root model, which performs the layout switch. This class reads the
        /// resulting layout from CurrentViewModel each time it rebuilds.
        /// </summary>
        public ICommand SelectTopologyMachineView => topologyRootViewModel.OnSelectTopologyMachineView;
        public ICommand SelectTopologyClusterView => topologyRootViewModel.OnSelectTopologyClusterView;
        #endregion

        #region Properties (Bound)

        public bool IsPadding { get; set; }
        public string ErrorMessage
        {
            get => errorMessage;
            set => SetProperty(ref errorMessage, value);
        }

        public string ErrorHyperlinkMessage
        {
            get => errorHyperlinkMessage;
            set => SetProperty(ref errorHyperlinkMessage, value);
        }
        public bool HasError
        {
            get => hasError;
            set => SetProperty(ref hasError, value);
        }
        public bool HasErrorHyperlink
        {
            get => hasErrorHyperlink;
            set => SetProperty(ref hasErrorHyperlink, value);
        }

        public string CardGroup
        {
            get => cardGroup;
            set => SetProperty(ref cardGroup, value);
        }
        #endregion

        #region Selection Propeties

        /// <summary>
        /// Only the first element matters. The old first item gets IsSelected false and the new one
        /// gets true. If the new first item equals the current one, the whole assignment is
        /// ignored, including any change to the rest of the collection. For example, with A
        /// selected, assigning [B, C] clears A and sets B; assigning [B] afterwards returns early,
        /// and SelectedItems still holds [B, C]. A null or empty value clears the old flag and
        /// leaves no tracked item.
        /// </summary>
        public IEnumerable SelectedItems
        {
            get => selectedItems;
            set
            {
                dynamic firstItem = value?.OfType<object>().FirstOrDefault();
                if (Equals(firstItem, selectedItem))
                {
                    return;
                }

                if (selectedItem != null)
                {
                    selectedItem.IsSelected = false;
                }

                selectedItems = value;
                selectedItem = firstItem;

                if (selectedItem != null)
                {
                    selectedItem.IsSelected = true;
                }

                OnPropertyChanged(nameof(SelectedItems));
            }
        }


        /// <summary>
        /// Card, header and cell selection all end here. Assigning the reference that is already
        /// held does nothing, so the property grid is refreshed only on an actual change; null
        /// marks the grid empty.
        /// </summary>
        public BaseSummaryViewModel MainSelection
        {
            get => mainSelection;
            set
            {
                if (mainSelection == value)
                {
                    return;
                }

                mainSelection = value;
                OnPropertyChanged(nameof(MainSelection));

                // show any properties in the property grid
                if (mainSelection != null)
                {
                    // The property grid is given the summary's Entity rather than the summary
                    // object itself.
                    PropertyGridViewModel.PreSelectedObjects = new object[] { mainSelection.Entity };
                }
                else
                {
                    PropertyGridViewModel.IsEmpty = true;
                }

            }

        }

        public PropertyGridViewModel PropertyGridViewModel { get; private set; }

        /// <summary>
        /// Every value is stored, but only cluster and computer summaries change MainSelection; any
        /// other non-null value leaves it as it was. Each non-null value clears highlighted network
        /// addresses. Null is stored and returns at once, leaving MainSelection and the highlights
        /// untouched.
        /// </summary>
        public object SelectedCard
        {
            get => selectedCard;
            set
            {
                SetProperty(ref selectedCard, value);

                if (value == null)
                {
                    return;
                }

                var clusterCard = value as ClusterSummaryViewModel;

                if (clusterCard != null)
                {
                    MainSelection = clusterCard;
                }

                var computerCard = value as ComputerSummaryViewModel;

                if (computerCard != null)
                {
                    MainSelection = computerCard;
                }

                UpdatePreviousNetworkAddressSelection(null);
            }
        }

        /// <summary>
        /// The header value is an entity name. In machine layout the name is matched against the
        /// first machine's clusters, and in cluster layout against the first cluster's machines.
        /// For example, if the first machine has clusters C1 and C2, header "C2" selects C2's
        /// summary. A name missing from that first row entity leaves MainSelection unchanged, but
        /// highlights are still cleared.
        /// </summary>
        public object SelectedColumnHeader
        {
            get => selectedColumnHeader;
            set
            {
                SetProperty(ref selectedColumnHeader, value);

                if (value == null)
                {
                    return;
                }

                var machineView = topologyRootViewModel.CurrentViewModel as TopologyMachineViewModel;

                if (machineView != null)
                {
                    var machine = machineView.Machines.FirstOrDefault();

                    if (machine != null)
                    {
                        var cluster =
                            machine.Clusters.FirstOrDefault(
                                c => c.Cluster.Entity.Name == (string)value);

                        if (cluster != null)
                        {
                            MainSelection = cluster.Cluster;
                        }
                    }
                }
                else
                {
                    var clusterView = topologyRootViewModel.CurrentViewModel as TopologyClusterViewModel;

                    if (clusterView != null)
                    {
                        var cluster = clusterView.Clusters.FirstOrDefault();

                        if (cluster != null)
                        {
                            var machine =
                                cluster.Machines.FirstOrDefault(
                                    m => m.Machine.Entity.Name == (string)value);

                            if (machine != null)
                            {
                                MainSelection = machine.Machine;
                            }
                        }
                    }
                }

                UpdatePreviousNetworkAddressSelection(null);
            }
        }

        /// <summary>
        /// Any value that is not a ServerSummaryViewModel becomes null through the as-cast, so
        /// clicking a padding or empty cell clears MainSelection. If the result already equals
        /// MainSelection, the method returns before touching the stored cell or the highlights; for
        /// example, null while nothing is selected changes nothing.
        /// </summary>
        public object SelectedCell
        {
            get => selectedCell;
            set
            {
                if (MainSelection == value as ServerSummaryViewModel)
                {
                    return;
                }

                MainSelection = value as ServerSummaryViewModel;
                // Stores the cast result rather than the raw value, so SelectedCell holds either a
                // server summary or null.
                SetProperty(ref selectedCell, MainSelection);

                UpdatePreviousNetworkAddressSelection(null);

                if (SelectedCell == null)
                {
                    return;
                }

                // Network-address highlighting exists only in machine layout. In cluster layout
                // the highlights have already been cleared above and nothing more is done.
                var machineView = topologyRootViewModel.CurrentViewModel as TopologyMachineViewModel;

                if (machineView == null)
                {
                    return;
                }

                // The server's NetworkAddress is turned into a set of names with
                // GetTrimmedStringHashSetByToken and a comma token. Every network-address entry
                // across all machines whose entity name is in that set is collected. The set is
                // rebuilt inside the lambda for each candidate entry, and Distinct removes entries
                // that are equal to one another.
                var addresses =
                    machineView.Machines.SelectMany(
                        m =>
                            m.Machine.NetworkAddresses.Where(
                                na =>
                                    ((ServerEntity)MainSelection.Entity).NetworkAddress.
                                        GetTrimmedStringHashSetByToken(",").Contains(na.Entity.Name))).Distinct();

                UpdatePreviousNetworkAddressSelection(addresses.ToArray());
            }
        }


        #endregion

        #region Datasource

        /// <summary>
        /// For the lists built by CreateMachineClusterCrossTab, Equals compares references. Each
        /// rebuild creates a new list, so change notification is raised on every rebuild, even when
        /// the rows are empty.
        /// </summary>
        public IEnumerable Datasource
        {
            get => datasource;
            set
            {
                if (Equals(value, datasource)) return;
                datasource = value;
                OnPropertyChanged(nameof(Datasource));
            }
        }

        public IEnumerable DefaultColumns
        {
            get => defaultColumns;
            set
            {
                if (Equals(value, defaultColumns)) return;
                defaultColumns = value;
                OnPropertyChanged(nameof(DefaultColumns));
            }
        }
        #endregion

        #region Command Registration

        /// <summary>
        /// The add commands need explicit OnPropertyChanged calls because their setters are plain
        /// auto-properties, while the delete commands notify through SetProperty in their setters.
        /// Every command here can always execute.
        /// </summary>
        protected override void OnRegisterCommands()
        {
            AddClusterCommand = new AwaitableDelegateCommand(async () => await AddCluster(), () => true);
            AddMachineCommand = new AwaitableDelegateCommand(async () => await AddMachine(), () => true);
            OnPropertyChanged(nameof(AddClusterCommand));
            OnPropertyChanged(nameof(AddMachineCommand));
            DeleteCellCommand = new AwaitableDelegateCommand(async () => await DeleteServer(), () => true);
            DeleteHeaderCommand = new AwaitableDelegateCommand(async () => await DeleteCluster(), () => true);
            DeleteCardCommand = new AwaitableDelegateCommand(async () => await DeleteMachine(), () => true);
        }

        /// <summary>
        /// Order matters: the root model must finish initializing before CreateView reads its
        /// cluster, machine and generic sub-models. Failures surface as exceptions; otherwise the
        /// result is true.
        /// </summary>
        protected override async Task<bool> OnInitializeAsync()
        {
            await topologyRootViewModel.InitializeAsync();
            CreateView();
            return true;
        }

        #endregion

        #region Helper Methods

        protected virtual string ControlId => id;

        /// <summary>
        /// Maps a server type to the entity class used for filtering by exact runtime type. Any
        /// other value, such as None, yields null, which matches no server, so that type
        /// contributes zero rows. A subclass of a listed entity type does not match either, because
        /// GetType is compared for equality.
        /// </summary>
        private static Type GetServerEntityType(ServerTypes serverType)
        {
            Type serverEntityType = null;

            switch (serverType)
            {
                case ServerTypes.Alarm:
                    serverEntityType = typeof(AlarmServerEntity);
                    break;
                case ServerTypes.Io:
                    serverEntityType = typeof(IOServerEntity);
                    break;
                case ServerTypes.OpcDa:
                    serverEntityType = typeof(OpcServerEntity);
                    break;
                case ServerTypes.Report:
                    serverEntityType = typeof(ReportServerEntity);
                    break;
                case ServerTypes.Trend:
                    serverEntityType = typeof(TrendServerEntity);
                    break;
            }
            return serverEntityType;
        }

        private void InitializeHyperlinkCommands()
        {
            // Hyperlink Commands
            CompileCommand = new AwaitableDelegateCommand(async () => await OperationContextHelper.RunTask(serviceProvider, "Config.Compile", null), () => true);
            // The project name is read inside the lambda, so it is taken when the command runs,
            // not when it is created, and it is wrapped in quotes after /project:.
            MigrationToolCommand = new AwaitableDelegateCommand(async () => await OperationContextHelper.RunTask(serviceProvider, "Project.MigrationTool", $"/project:\"{topologyRootViewModel.ProjectName}\""), () => true);
            // Walks the navigation tree through the CommandName path Topology, Edit, Computers. A
            // missing step at any level yields null, which disables EditComputersCommand through
            // its can-execute check. The lookup runs once, at construction.
            var computersPage = NavigationService.RootLocations.FirstOrDefault(n => ((IApplicationItem)n).CommandName == "Topology")?.Children.FirstOrDefault(n => ((IApplicationItem)n).CommandName == "Edit")?.Children.FirstOrDefault(n => ((IApplicationItem)n).CommandName == "Computers");

            EditComputersCommand = new RelayCommand(
                () =>
                {
                    NavigationService.NavigateTo(computersPage);
                },
                () => computersPage != null);
        }

        #endregion

        #region Commands

        /// <summary>
        /// Each add and delete command reruns the full initialization, which reloads the root model
        /// and rebuilds the grid. AddCluster passes on the bool result, and the others discard it.
        /// </summary>
        private async Task<bool> AddCluster()
        {
            return await OnInitializeAsync();
        }

        private async Task AddMachine()
        {
            await OnInitializeAsync();
        }

        private async Task DeleteServer()
        {
            await OnInitializeAsync();
        }

        private async Task DeleteCluster()
        {
            await OnInitializeAsync();
        }

        private async Task DeleteMachine()
        {
            await OnInitializeAsync();

        }
        #endregion

        #region Selection Methods

        /// <summary>
        /// Clears the other selection kinds first, then reselects by the kind of the previous
        /// entity. Which control receives it depends on the layout: in cluster layout, clusters are
        /// cards and machines are headers, and in machine layout the reverse. For example, a
        /// computer selected before a cluster-layout rebuild is selected again by setting
        /// SelectedColumnHeader to its name. Setting SelectedCell to null first also sets
        /// MainSelection to null, so the following card or header assignment counts as a change and
        /// refreshes the property grid.
        /// </summary>
        private void UpdateToPreviousSelection()
        {

            var server = previousMainSelection as ServerSummaryViewModel;
            var computer = previousMainSelection as ComputerSummaryViewModel;
            var cluster = previousMainSelection as ClusterSummaryViewModel;
            var viewModel = topologyRootViewModel.CurrentViewModel as TopologyClusterViewModel;

            if (server != null)
            {
                SelectedCard = null;
                SelectedColumnHeader = null;
                SelectedCell = server;
                return;
            }

            if (computer != null)
            {
                SelectedCell = null;

                if (viewModel != null)
                {
                    SelectedCard = null;
                    SelectedColumnHeader = computer.Entity.Name;
                }
                else
                {
                    SelectedColumnHeader = null;
                    SelectedCard = computer;
                }

                return;
            }

            if (cluster != null)
            {
                SelectedCell = null;

                if (viewModel != null)
                {
                    SelectedColumnHeader = null;
                    SelectedCard = cluster;
                }
                else
                {
                    SelectedCard = null;
                    SelectedColumnHeader = cluster.Entity.Name;

                }

                return;
            }

            // When nothing was selected before, the first card in the new layout is selected, or
            // nothing if the layout is empty.
            SelectedCell = null;
            SelectedColumnHeader = null;
            SelectedCard = firstCard;

        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Messages with any other notification text are ignored. A matching message rebuilds the
        /// whole view whatever entity it carries.
        /// </summary>
        private void HandleSelectEntityMessage(NotificationMessage<BaseEntity> message)
        {
            if (message.Notification != "EntitySelectedNotification")
                return;

            CreateView();
        }

        private void ClearView()
        {
            CardGroup = string.Empty;
            Datasource = null;
            DefaultColumns = null;
            DisplayTopologyError(TopologyError.NoError);
        }

        /// <summary>
        /// The snapshot must come before the rebuild, because UpdateToPreviousSelection's setters
        /// overwrite MainSelection on their way to restoring it.
        /// </summary>
        private void CreateView()
        {
            previousMainSelection = MainSelection;
            Datasource = CreateMachineClusterCrossTab();
            UpdateToPreviousSelection();
        }

        /// <summary>
        /// Columns come from GenericViewModel: one column per cluster name in machine layout, or
        /// per machine name in cluster layout, created with true, followed by fixed columns created
        /// with false. The fixed names match the keys that CreateMachineClusterCrossTab writes into
        /// each row; ServerType is written into rows but has no column here. With no generic model,
        /// or neither layout, CardGroup and DefaultColumns keep their earlier values.
        /// </summary>
        private void InitializeDefaultColumns()
        {
            var genericModel = topologyRootViewModel.GenericViewModel;

            if (genericModel == null)
            {
                return;
            }

            var machineView = topologyRootViewModel.CurrentViewModel as TopologyMachineViewModel;

            if (machineView != null)
            {
                CardGroup = "Machine";

                DefaultColumns =
                    genericModel.Clusters.Select(c => new FieldDefinition(c.Cluster.Entity.Name, c.Cluster.Entity.Name, true))
                        .ToList()
                        .Concat(
                            new[]
                            {
                                new FieldDefinition("Machine", "M", false),
                                new FieldDefinition("Name", "MN", false),
                                new FieldDefinition("Comment", "MD", false),
                                new FieldDefinition("IsSelected", "IS", false),
                                new FieldDefinition("IsPadding", "PD", false)
                            }
                        );

                return;
            }

            var clusterView = topologyRootViewModel.CurrentViewModel as TopologyClusterViewModel;

            if (clusterView != null)
            {
                CardGroup = "Cluster";

                DefaultColumns =
                    genericModel.Machines.Select(m => new FieldDefinition(m.Machine.Entity.Name, m.Machine.Entity.Name, true)).
                        ToList().Concat(
                        new[]
                        {
                            new FieldDefinition("Cluster", "C", false),
                            new FieldDefinition("Name", "CN", false),
                            new FieldDefinition("Comment", "CD", false),
                            new FieldDefinition("IsSelected", "IS", false),
                            new FieldDefinition("IsPadding", "PD", false)
                        }
                    );
            }
        }

        /// <summary>
        /// Checks in a fixed priority and returns the first hit. The first check looks for network
        /// addresses without a computer in any cluster, the next for servers with an empty
        /// NetworkAddress, and the last for a machine view with no machines. For example, if one
        /// cluster has an unbound address and another has a server without an address, the result
        /// is NetworkAddressComputerNotDefined. A null cluster or machine sub-model skips its
        /// checks.
        /// </summary>
        private TopologyError GetTopologyError()
        {
            var clusterView = topologyRootViewModel.ClusterViewModel;

            if (clusterView != null)
            {
                foreach (ClusterMachineViewModel cluster in clusterView.Clusters)
                {
                    IEnumerable<NetworkAddressEntity> computers = cluster.NetworkAddresses.Where(address => !address.Computer.Any());

                    if (computers.Any())
                    {
                        return TopologyError.NetworkAddressComputerNotDefined;
                    }
                }

                foreach (ClusterMachineViewModel cluster in clusterView.Clusters)
                {
                    IEnumerable<ServerEntity> serversNoComputer = cluster.Servers.Where(server => !server.NetworkAddress.Any());

                    if (serversNoComputer.Any())
                    {
                        return TopologyError.ServerAddressNotDefined;
                    }
                }
            }

            var machineView = topologyRootViewModel.MachineViewModel;

            if (machineView != null && !machineView.Machines.Any())
            {
                return TopologyError.ComputerNotDefined;
            }

            return TopologyError.NoError;
        }

        /// <summary>
        /// For each card entity and each server type, in the order Enum.GetValues gives, it adds as
        /// many rows as the largest count of that type among the card's column entities. Row i
        /// holds each column entity's i-th server of that type, or null. Example: cluster K with
        /// machine M1 holding one Alarm and two Io servers, and M2 holding one Io server, gives one
        /// Alarm row and two Io rows, three in all, then one padding row. On a topology error the
        /// error is shown and an empty list is returned without touching columns or firstCard.
        /// </summary>
        private IEnumerable<DictionaryToDynamic> CreateMachineClusterCrossTab()
        {
            var retVal = new List<DictionaryToDynamic>();

            TopologyError error = GetTopologyError();

            if (error != TopologyError.NoError)
            {
                DisplayTopologyError(error);
                return retVal;
            }

            DisplayTopologyError(TopologyError.NoError);

            try
            {
                var serverTypes = Enum.GetValues(typeof(ServerTypes));

                var clusterView = topologyRootViewModel.CurrentViewModel as TopologyClusterViewModel;
                if (clusterView != null)
                {
                    var firstCluster = clusterView.Clusters.FirstOrDefault();
                    firstCard = firstCluster == null ? null : firstCluster.Cluster;

                    HelpTopicId = clusterView.HelpTopicId;

                    foreach (ClusterMachineViewModel cluster in clusterView.Clusters)
                    {
                        // The row count before this card, so the difference taken after the loop
                        // counts only this card's rows.
                        int itemCount = retVal.Count;

                        foreach (ServerTypes serverType in serverTypes.Cast<ServerTypes>())
                        {
                            int maxRowCount = 0;

                            foreach (MachineServerViewModel machine in cluster.Machines)
                            {
                                int rowCount = machine.Servers.Count(s => s.Entity.GetType() == GetServerEntityType(serverType));

                                if (rowCount > maxRowCount)
                                {
                                    maxRowCount = rowCount;
                                }
                            }

                            for (int i = 0; i < maxRowCount; i++)
                            {
                                // Keyed by machine name, so two machines with the same name in one
                                // cluster make ToDictionary throw ArgumentException, which is
                                // caught below as NonSpecified.
                                Dictionary<string, object> serversDictionary =
                                    cluster.Machines.ToDictionary(m => m.Machine.Entity.Name,
                                        m =>
                                            (object)m.Servers.Where(s => s.Entity.GetType() == GetServerEntityType(serverType))
                                                .ElementAtOrDefault(i));

                                // Skipped rows do not count toward the four-row minimum, so
                                // padding rows take their place.
                                if (serversDictionary.Values.All(v => v == null || string.IsNullOrEmpty(v.ToString())))
                                {
                                    // don't add an empty row
                                    continue;
                                }

                                serversDictionary["IsSelected"] = false;
                                serversDictionary["ServerType"] = serverType;
                                serversDictionary["Cluster"] = cluster.Cluster;
                                serversDictionary["Name"] = cluster.Cluster.Entity.Name;
                                serversDictionary["Comment"] = cluster.Cluster.Entity.Comment;
                                serversDictionary["IsPadding"] = false;

                                retVal.Add(new DictionaryToDynamic(serversDictionary));
                            }

                        }

                        // Add a padding row to ensure that the intersection cell is blank. 
                        int numberOfRows = retVal.Count - itemCount;
                        // Each card gets at least four rows in total. A card with one data row
                        // receives three padding rows, and a card with five receives none.
                        int requiredNumberOfRows = 4 - numberOfRows;

                        if (requiredNumberOfRows > 0)
                        {
                            for (int i = 0; i < requiredNumberOfRows; i++)
                            {
                                // Padding rows are keyed by every machine in GenericViewModel,
                                // with null values, while data rows carry only this cluster's own
                                // machines. IsPadding true and ServerType None mark them.
                                Dictionary<string, object> serversDictionary =
                                    topologyRootViewModel.GenericViewModel.Machines.ToDictionary(m => m.Machine.Entity.Name,
                                        m => (object)null);

                                serversDictionary["IsSelected"] = false;
                                serversDictionary["ServerType"] = ServerTypes.None;
                                serversDictionary["Cluster"] = cluster.Cluster;
                                serversDictionary["Name"] = cluster.Cluster.Entity.Name;
                                serversDictionary["Comment"] = cluster.Cluster.Entity.Comment;
                                serversDictionary["IsPadding"] = true;

                                retVal.Add(new DictionaryToDynamic(serversDictionary));
                            }
                        }
                    }
                }

                // Mirror of the cluster branch with the roles swapped: machine cards, cluster-name
                // keys, and a "Machine" entry in place of "Cluster".
                var machineView = topologyRootViewModel.CurrentViewModel as TopologyMachineViewModel;
                if (machineView != null)
                {
                    var firstMachine = machineView.Machines.FirstOrDefault();

                    firstCard = firstMachine == null ? null : firstMachine.Machine;
                    HelpTopicId = machineView.HelpTopicId;

                    foreach (MachineClusterViewModel machine in machineView.Machines)
                    {
                        int itemCount = retVal.Count;

                        foreach (var serverType in serverTypes.Cast<ServerTypes>())
                        {
                            int maxRowCount = 0;

                            foreach (ClusterServerViewModel cluster in machine.Clusters)
                            {
                                int rowCount = cluster.Servers.Count(s => s.Entity.GetType() == GetServerEntityType(serverType));

                                if (rowCount > maxRowCount)
                                {
                                    maxRowCount = rowCount;
                                }
                            }

                            for (int i = 0; i < maxRowCount; i++)
                            {
                                // Duplicate cluster names under one machine make ToDictionary
                                // throw ArgumentException, which is reported as NonSpecified.
                                Dictionary<string, object> serversDictionary =
                                    machine.Clusters.ToDictionary(c => c.Cluster.Entity.Name,
                                            c => (object)c.Servers.Where(s => s.Entity.GetType() == GetServerEntityType(serverType))
                                                .ElementAtOrDefault(i));

                                if (serversDictionary.Values.All(v => v == null || string.IsNullOrEmpty(v.ToString())))
                                {
                                    // don't add an empty row
                                    continue;
                                }

                                serversDictionary["IsSelected"] = false;
                                serversDictionary["ServerType"] = serverType;
                                serversDictionary["Machine"] = machine.Machine;
                                serversDictionary["Name"] = machine.Machine.Entity.Name;
                                serversDictionary["Comment"] = machine.Machine.Entity.Comment;
                                serversDictionary["IsPadding"] = false;

                                retVal.Add(new DictionaryToDynamic(serversDictionary));
                            }
                        }

                        // Add a padding row to ensure that the intersection cell is blank. 
                        int numberOfRows = retVal.Count - itemCount;
                        // The same four-row minimum as in cluster layout; padding here is keyed by
                        // every cluster in GenericViewModel.
                        int requiredNumberOfRows = 4 - numberOfRows;

                        if (requiredNumberOfRows > 0)
                        {
                            for (int i = 0; i < requiredNumberOfRows; i++)
                            {
                                Dictionary<string, object> serversDictionary =
                                    topologyRootViewModel.GenericViewModel.Clusters.ToDictionary(
                                        c => c.Cluster.Entity.Name, c => (object)null);

                                serversDictionary["IsSelected"] = false;
                                serversDictionary["ServerType"] = ServerTypes.None;
                                serversDictionary["Machine"] = machine.Machine;
                                serversDictionary["Name"] = machine.Machine.Entity.Name;
                                serversDictionary["Comment"] = machine.Machine.Entity.Comment;
                                serversDictionary["IsPadding"] = true;

                                retVal.Add(new DictionaryToDynamic(serversDictionary));
                            }
                        }
                    }
                }

                // Columns are rebuilt only after every row was built without an exception. Any
                // exception skips this call and leaves the earlier columns in place.
                InitializeDefaultColumns();
            }
            catch (ArgumentException)
            {
                // Rows added before the exception remain in the returned list, so a partial grid
                // can appear together with the error banner.
                DisplayTopologyError(TopologyError.NonSpecified);
            }
            catch (InvalidOperationException)
            {
                DisplayTopologyError(TopologyError.NonSpecified);
            }

            return retVal;
        }

        /// <summary>
        /// Each case sets all five bound error properties. NoError clears them, and
        /// ServerAddressNotDefined shows a message without a link. The hyperlink command is copied
        /// by reference when this runs, and a value outside the enum changes nothing.
        /// </summary>
        private void DisplayTopologyError(TopologyError error)
        {
            switch (error)
            {
                case TopologyError.NoError:
                    {
                        HasError = false;
                        ErrorMessage = string.Empty;
                        HasErrorHyperlink = false;
                        ErrorHyperlinkCommand = null;
                        ErrorHyperlinkMessage = string.Empty;
                        return;
                    }
                case TopologyError.NonSpecified:
                    {
                        HasError = true;
                        ErrorMessage = Resources.TopologyError_Label;
                        HasErrorHyperlink = true;
                        ErrorHyperlinkCommand = CompileCommand;
                        ErrorHyperlinkMessage = Resources.TopologyError_Link;
                        break;
                    }
                case TopologyError.ComputerNotDefined:
                    {
                        HasError = true;
                        ErrorMessage = Resources.TopologyError_NoComputer_Label;
                        HasErrorHyperlink = true;
                        ErrorHyperlinkCommand = EditComputersCommand;
                        ErrorHyperlinkMessage = Resources.Topology_NoComputer_Error_Link;
                        break;
                    }
                case TopologyError.ServerAddressNotDefined:
                    {
                        HasError = true;
                        ErrorMessage = Resources.TopologyError_NoServerNetworkAddress_Label;
                        HasErrorHyperlink = false;
                        ErrorHyperlinkCommand = null;
                        ErrorHyperlinkMessage = string.Empty;
                        break;
                    }
                case TopologyError.NetworkAddressComputerNotDefined:
                    {
                        HasError = true;
                        ErrorMessage = Resources.TopologyError_NoNetworkAddressComputer_Label;
                        HasErrorHyperlink = true;
                        ErrorHyperlinkCommand = MigrationToolCommand;
                        ErrorHyperlinkMessage = Resources.Topology_NoComputerSpecified_Error_Link;
                    }
                    break;
            }
        }

        /// <summary>
        /// Switches off the old highlights, then switches on the new ones. Passing null to the
        /// params array hands in a null array, so a call with null only clears. For example, after
        /// highlighting [A, B], a call with [C] leaves only C selected.
        /// </summary>
        private void UpdatePreviousNetworkAddressSelection(params MachineSummaryViewModel[] newValue)
        {
            if (previousSelectedNetworkAddress != null)
            {
                previousSelectedNetworkAddress.ToList().ForEach(na => na.IsSelected = false);
            }

            previousSelectedNetworkAddress = newValue;

            if (previousSelectedNetworkAddress != null)
            {
                previousSelectedNetworkAddress.ToList().ForEach(na => na.IsSelected = true);
            }
        }

        #endregion

        #region IPropertyGridHost Implementation

        /// <summary>
        /// The body is empty, so calls through this host method have no effect.
        /// </summary>
        public void SetDirty()
        {
        }

        #endregion

        #region public ResourceManager GetResourceManager(Type type)

        /// <summary>
        /// The type argument is ignored; the same Resources.ResourceManager is returned for every
        /// type.
        /// </summary>
        public ResourceManager GetResourceManager(Type type)
        {
            return Resources.ResourceManager;
        }

        #endregion
    }
}
