/*
 * Runs the deployment page, which shows computers, some of them in groups, and lets the user
 * choose a package, version, profile and update method for each computer, then deploy, persist,
 * regroup, rename or remove. DeploymentServiceManager fills flat entity lists, and
 * DisplayComputersView turns them into package, version, profile and update-method collections
 * plus a two-level tree of group and computer nodes in RootNodes. A Timer posts
 * BackgroundLoadComputersView to the UI thread, which patches nodes in place or rebuilds the whole
 * tree when its shape has changed. The timer is stopped during loads and user choices and
 * restarted in finally blocks. Check state is summarized into IsCheckedAllComputers and
 * NodesStatusOk and is kept by node id in a static set, so it survives rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using Torleren.PelnoVik.RuntimeManager;
using GalaSoft.MvvmLight.Messaging;
using JaldeMex.Asb.Operate.ProviderV1;
using JaldeMex.Asb.Web.OperateV1;
using JaldeMex.ValraRio.Asb;
using JaldeMex.ValraRio.Controls.Deployment;
using JaldeMex.ValraRio.Services;
using JaldeMex.Common.DialogService;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.Common.Util;
using JaldeMex.ConfigBrowseProvider;
using JaldeMex.ConfigBrowseProvider.Utilities;
using JaldeMex.Scada.Deployment.Model;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using DeviceEntity = JaldeMex.Asb.Deployment.Core.Model.DeviceEntity;
using GroupEntity = JaldeMex.Asb.Deployment.Core.Model.GroupEntity;
using RelayCommand = GalaSoft.MvvmLight.Command.RelayCommand;
using OperationStatus = JaldeMex.Asb.Web.OperateV1.OperationStatus;

namespace JaldeMex.ValraRio.Controls
{
    using Asb = JaldeMex.Asb;

    /// <summary>
    /// Represents the deployment view model used to deploy projects to computers.
    /// </summary>
    public class DeploymentDeployViewModel : DeploymentViewModelBase
    {
        /// <summary>
        /// Constant for SetGroupIdNotification
        /// </summary>
        public const string SetGroupIdNotification = "SetGroupIdNotification";

        /// <summary>
        /// Constant for node item status changed notification
        /// </summary>
        public const string DeploymentNodeItemStatusChangedNotification = "DeploymentNodeItemStatusChangedNotification";

        // Computer fields
        private readonly AwaitableDelegateCommand onInitializeCommand;
        /// <summary>
        /// Deploy command; its CanExecute needs at least one checked computer, usable buttons and
        /// NodesStatusOk, as wired in the constructor.
        /// </summary>
        private readonly RelayCommand onDeployCommand;
        private readonly GalaSoft.MvvmLight.Command.RelayCommand<GridViewCurrentCellChangedEventArgs> onCurrentCellChanged;
        private readonly GalaSoft.MvvmLight.Command.RelayCommand<SelectionChangeEventArgs> onSelectionChangedEvent;

        /// <summary>
        /// Periodic refresh timer whose callback starts BackgroundLoadComputersView. Every load
        /// path and every update-method change turns it off with Change(Infinite, Infinite) and
        /// turns it back on in a finally block.
        /// </summary>
        private readonly Timer refreshTimer;

        /// <summary>
        /// Tree shown by the grid: group nodes first, then computers that have no group; grouped
        /// computers sit in their group's Children.
        /// </summary>
        private ObservableCollection<DeploymentNodeItemViewModel> rootNodes;

        /// <summary>
        /// Group nodes only. The same instances are also in RootNodes, and group names are checked
        /// against this list.
        /// </summary>
        private ObservableCollection<DeploymentNodeItemViewModel> groups;

        private ObservableCollection<DeployPackageViewModel> packages;

        private ObservableCollection<ProfileViewModel> profiles;

        private ObservableCollection<PackageFileViewModel> versions;

        private ObservableCollection<DeploymentUpdateMethodViewModel> updateMethods;

        /// <summary>
        /// Tri-state value behind the "check all" box: true or false when every node agrees, null
        /// when the nodes are mixed or there are none.
        /// </summary>
        private bool? isCheckedAllComputers;

        private ObservableCollection<DeploymentNodeItemViewModel> selectedItems;

        private DeploymentNodeItemViewModel selectedNode;

        /// <summary>
        /// Node of the grid row that holds the current cell. Remove actions fall back to it when
        /// SelectedNode is null.
        /// </summary>
        private DeploymentNodeItemViewModel currentCellNode;

        /// <summary>
        /// While true, the timer callback skips the background refresh, so server data cannot
        /// overwrite what the user is editing in a dialog.
        /// </summary>
        private bool isOperationInProgress;

        /// <summary>
        /// Becomes true after the first call to SetSelectedUpdateMethod. From then on the
        /// background refresh stops copying the server's update method into nodes, and this class
        /// never clears it.
        /// </summary>
        private bool isUpdateMethodSet;

        /// <summary>
        ///     Initializes a new instance of the <see cref="DeploymentDeployViewModel" /> class.
        /// </summary>
        /// <param name="serviceProvider">Service provider.</param>
        /// <exception cref="ArgumentNullException">serviceProvider</exception>
        public DeploymentDeployViewModel(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            // The base constructor has already run with the same argument by this point, so this
            // check comes after base initialization.
            ThrowHelper.ThrowIfArgumentNull(serviceProvider, nameof(serviceProvider));

            // Both handlers receive every message of their type and filter on the Notification
            // string themselves, because other senders share the default Messenger.
            Messenger.Default.Register<NotificationMessage<DropIndicationDetails>>(this, HandleMovingNodesMessage);
            Messenger.Default.Register<NotificationMessage>(this, HandleUpdateIsCheckedStatusMessage);

            isCheckedAllComputers = false;
            isOperationInProgress = false;
            // Goes through SetProperty as well as the field so that the check-all box starts
            // unchecked.
            SetProperty(ref isCheckedAllComputers, false);
            PackageList = new ObservableCollection<DeployPackageViewModel>();
            ProfileList = new ObservableCollection<ProfileViewModel>();
            VersionList = new ObservableCollection<PackageFileViewModel>();
            UpdateMethodList = new ObservableCollection<DeploymentUpdateMethodViewModel>();
            GroupList = new ObservableCollection<DeploymentNodeItemViewModel>();
            RootNodes = new ObservableCollection<DeploymentNodeItemViewModel>();

            // Initialize, add, remove and refresh are all disabled while CanUseButtons is false.
            onInitializeCommand = new AwaitableDelegateCommand(async () => await InitializeAsync(), () => CanUseButtons);
            onDeployCommand = new RelayCommand(Deploy, () => DeployableNodes.Any() && CanUseButtons && NodesStatusOk);
            onDeployCommand.ListenOn(this, () => NodesStatusOk);
            AddGroupCommand = new RelayCommand(AddGroupConfirmation, () => CanUseButtons);
            // Remove is enabled only when the selection is a single computer or exactly one group
            // with only its own children selected; see CanRemoveSelection.
            RemoveCommand = new RelayCommand(RemoveConfirmation, () => CanRemoveSelection && CanUseButtons);
            // Refresh always reports load errors, because it passes the default ignoreError of
            // false.
            RefreshViewCommand = new RelayCommand(() => LoadComputersView(), () => CanUseButtons);
            // These commands are bound to grid events; they track the current cell and pull a
            // selected group's children into the selection.
            onCurrentCellChanged = new GalaSoft.MvvmLight.Command.RelayCommand<GridViewCurrentCellChangedEventArgs>(ProcessCurrentCellChangedEvent);
            onSelectionChangedEvent = new GalaSoft.MvvmLight.Command.RelayCommand<SelectionChangeEventArgs>(ProcessSelectionChangedEvent);
            OnCheckboxChanged = new GalaSoft.MvvmLight.Command.RelayCommand<DeploymentNodeItemViewModel>(ProcessCheckboxChangedEvent);

            // The single-argument Timer constructor leaves the timer inactive until Change is
            // called. The callback runs on a pool thread, so the load is posted to the UI thread,
            // where the collections bound to the view are changed.
            refreshTimer = new Timer(callback =>
                {
                    DispatcherHelper.CheckBeginInvokeOnUIAsync(async () =>
                    {
                        // A refresh is skipped, not queued, while buttons are unusable or an
                        // operation is in progress; the next tick tries again.
                        if (CanUseButtons && !isOperationInProgress)
                        {
                            await BackgroundLoadComputersView();
                        }
                    });
                });

            // Leaving the page stops the timer; it starts again the next time a load path
            // finishes.
            NavigationService.LocationChanging += NavigationServiceOnLocationChanging;
        }

        #region Properties

        /// <summary>
        /// Gets the OnCheckboxChanged command
        /// </summary>
        public GalaSoft.MvvmLight.Command.RelayCommand<DeploymentNodeItemViewModel> OnCheckboxChanged { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether all computers in the tree list is checked.
        /// </summary>
        /// <value>
        /// The value is <c>true</c> if all computers in the tree grid is checked and this includes those found in groups.
        /// The value is <c>false</c> if all computer in the tree grid is unchecked and this includes those found in groups.
        /// The value is <c>null</c> if all computer in the tree grid is neither checked or unchecked but unexpectedly it's a mix.
        /// </value>
        public bool? IsCheckedAllComputers
        {
            get
            {
                return isCheckedAllComputers;
            }

            set
            {
                // Assigning the same value does nothing, so repeated summaries from
                // UpdateIsCheckedStatus cause no extra work.
                if (isCheckedAllComputers != value)
                {
                    SetProperty(ref isCheckedAllComputers, value);

                    // Null only shows the mixed state. Only true or false is pushed down to the
                    // nodes; for example, true checks every group and every computer, grouped or
                    // not.
                    if (value != null)
                    {
                        // GetAllNodes is a lazy iterator over RootNodes, so it is copied into a
                        // list before each node is changed.
                        GetAllNodes().ToList().ForEach(node => node.IsChecked = value);

                        // Recomputes NodesStatusOk after bulk checking, so the deploy command
                        // reflects the new set of checked computers.
                        UpdateNodesStatus();
                    }
                }
            }
        }

        /// <summary>
        ///     Gets or sets the root nodes.
        /// </summary>
        /// <value>The root nodes that contains groups and computers.</value>
        public ObservableCollection<DeploymentNodeItemViewModel> RootNodes
        {
            get
            {
                return rootNodes;
            }

            set
            {
                SetProperty(ref rootNodes, value);
            }
        }

        /// <summary>
        ///     Gets the deployable nodes.
        /// </summary>
        /// <value>The deployable nodes.</value>
        public IEnumerable<DeploymentNodeItemViewModel> DeployableNodes
        {
            get
            {
                // Lazy and evaluated again on each enumeration. Group nodes are never returned,
                // and a null IsChecked counts as unchecked.
                return GetComputerNodes().Where(node => node.IsChecked.HasValue && node.IsChecked.Value);
            }
        }

        /// <summary>
        ///     Gets or sets the package list.
        /// </summary>
        /// <value>The package list.</value>
        public ObservableCollection<DeployPackageViewModel> PackageList
        {
            get
            {
                return packages;
            }

            set
            {
                SetProperty(ref packages, value);
            }
        }

        /// <summary>
        ///     Gets or sets the profile list.
        /// </summary>
        /// <value>The profile list.</value>
        public ObservableCollection<ProfileViewModel> ProfileList
        {
            get
            {
                return profiles;
            }

            set
            {
                SetProperty(ref profiles, value);
            }
        }

        /// <summary>
        ///     Gets or sets the version list.
        /// </summary>
        /// <value>The version list.</value>
        public ObservableCollection<PackageFileViewModel> VersionList
        {
            get
            {
                return versions;
            }

            set
            {
                SetProperty(ref versions, value);
            }
        }

        /// <summary>
        /// Gets or sets the update method list.
        /// </summary>
        public ObservableCollection<DeploymentUpdateMethodViewModel> UpdateMethodList
        {
            get
            {
                return updateMethods;
            }

            set
            {
                SetProperty(ref updateMethods, value);
            }
        }

        /// <summary>
        ///     Gets or sets the group list.
        /// </summary>
        /// <value>The group list.</value>
        public ObservableCollection<DeploymentNodeItemViewModel> GroupList
        {
            get
            {
                return groups;
            }

            set
            {
                SetProperty(ref groups, value);
            }
        }

        /// <summary>
        ///     Gets the on initialize command.
        /// </summary>
        /// <value>The on initialize command.</value>
        public ICommand OnInitializeCommand
        {
            get
            {
                return onInitializeCommand;
            }
        }

        /// <summary>
        ///     Gets the on deploy command.
        /// </summary>
        /// <value>The on deploy command.</value>
        public RelayCommand OnDeployCommand
        {
            get
            {
                return onDeployCommand;
            }
        }

        /// <summary>
        /// Gets the on current cell changed
        /// </summary>
        public GalaSoft.MvvmLight.Command.RelayCommand<GridViewCurrentCellChangedEventArgs> OnCurrentCellChanged
        {
            get
            {
                return onCurrentCellChanged;
            }
        }

        /// <summary>
        /// Gets the on selection changed
        /// </summary>
        public GalaSoft.MvvmLight.Command.RelayCommand<SelectionChangeEventArgs> OnSelectionChanged
        {
            get
            {
                return onSelectionChangedEvent;
            }
        }

        /// <summary>
        ///     Gets the add group command.
        /// </summary>
        /// <value>The add group command.</value>
        public RelayCommand AddGroupCommand { get; private set; }

        /// <summary>
        ///     Gets the remove command.
        /// </summary>
        /// <value>The remove command.</value>
        public RelayCommand RemoveCommand { get; private set; }

        /// <summary>
        ///     Gets the refresh view command.
        /// </summary>
        /// <value>The refresh view command.</value>
        public RelayCommand RefreshViewCommand { get; private set; }

        /// <summary>
        ///     Gets or sets the selected node.
        /// </summary>
        /// <value>The selected node.</value>
        public DeploymentNodeItemViewModel SelectedNode
        {
            get
            {
                return selectedNode;
            }

            set
            {
                SetProperty(ref selectedNode, value);
            }
        }

        /// <summary>
        /// Gets or sets the selected items
        /// </summary>
        public ObservableCollection<DeploymentNodeItemViewModel> SelectedItems
        {
            get
            {
                // Created empty on first read, so callers never see null. The setter replaces the
                // collection without a change notification.
                return selectedItems ?? (selectedItems = new ObservableCollection<DeploymentNodeItemViewModel>());
            }

            set
            {
                selectedItems = value;
            }
        }

        /// <summary>
        ///     Whether the selected node status is ok for deployment.
        /// </summary>
        private bool isNodesStatusOk;
        /// <summary>
        /// Set by UpdateNodesStatus: true when at least one checked computer passes NodeCanDeploy.
        /// It is part of the deploy command's CanExecute.
        /// </summary>
        public bool NodesStatusOk
        {
            get
            {
                return isNodesStatusOk;
            }
            set
            {
                SetProperty(ref isNodesStatusOk, value);
            }
        }

        /// <summary>
        ///     Gets whether the selection can be removed from the computer and/or group(s).
        /// </summary>
        public bool CanRemoveSelection
        {
            get
            {
                // True when the selection can be removed either as one computer
                // (CanRemoveComputer) or as one group (CanRemoveGroup).
                return CanRemoveComputer || CanRemoveGroup;
            }
        }

        /// <summary>
        ///     Gets a value indicating whether the selection can be removed from a group.
        /// </summary>
        /// <value>
        ///     <c>true</c> if the selection can be removed from a group; otherwise, <c>false</c>.
        /// </value>
        private bool CanRemoveGroup
        {
            get
            {
                // Counts selected groups and records the group that all selected items must share.
                int nodeCount = 0;
                BaseRadTreeListViewNode parentNode = null;

                if (IsLoginRequired)
                {
                    return false;
                }

                // ProcessSelectionChangedEvent adds a selected group's children to the selection,
                // so a computer passes when its Parent is the selected group. For example, group G
                // plus two of its computers gives one group and one shared parent, G, so the
                // result is true.
                foreach (DeploymentNodeItemViewModel item in SelectedItems)
                {
                    BaseRadTreeListViewNode node;

                    if (item.CanHaveChild)
                    {
                        // selected item is a group
                        nodeCount++;

                        // A second selected group ends the check at once: removal handles a single
                        // group.
                        if (nodeCount > 1)
                        {
                            // only do removal for one group only
                            return false;
                        }

                        node = item;
                    }
                    else
                    {
                        // selected item is a computer(device)
                        node = item.Parent;
                    }

                    // only removal if the selected items have the same parent
                    if (node == null)
                    {
                        // A selected computer with no parent is a root computer; any selection
                        // containing one cannot be removed as a group.
                        return false;
                    }

                    if (parentNode == null)
                    {
                        parentNode = node;
                    }
                    else if (parentNode != node)
                    {
                        // Items under different parents fail. For example, a group G together with
                        // a computer from group H gives parents G and H.
                        return false;
                    }
                }

                // Needs exactly one group. A selection of computers only, even if they all share
                // one group, has nodeCount 0 and gives false.
                return nodeCount == 1;
            }
        }

        /// <summary>
        ///     Gets a value indicating whether any selected nodes can be removed from the Computer(s).
        /// </summary>
        /// <value>
        ///     <c>true</c> if the can be removed from a Computer; otherwise, <c>false</c>.
        /// </value>
        private bool CanRemoveComputer
        {
            get
            {
                if (IsLoginRequired)
                {
                    return false;
                }

                DeploymentNodeItemViewModel[] nodes = SelectedItems.ToArray();

                // Exactly one selected item, and it must be a computer. Two selected computers, or
                // any group, give false.
                return nodes.Length == 1 && nodes.All(x => !x.CanHaveChild);
            }
        }
        #endregion

        /// <summary>
        /// Updates the is checked status for the entire tree grid which includes items that are in the group list.
        /// </summary>
        public void UpdateIsCheckedStatus()
        {
            // Covers groups and their children as well as root computers, using each node's raw
            // nullable IsChecked value.
            var statuses = GetAllNodes().Select(node => node.IsChecked).ToArray();

            bool? checkedValue = null;
            // For example, [true, true, false] leaves null (mixed), all-false gives false, and an
            // empty tree also gives null.
            if (statuses.Any())
            {
                var firstStatus = statuses.First();
                if (statuses.All(x => x == firstStatus))
                {
                    checkedValue = firstStatus;
                }
            }

            // Goes through the property setter, so a true or false result is also written back to
            // every node, and a null result only shows the mixed state.
            IsCheckedAllComputers = checkedValue;

            // Saves the current checks after each recompute, so that a later rebuild through
            // DisplayComputersView can restore them by id.
            PersistIsCheckedStatus();
        }

        /// <summary>
        /// Static, so the ids of checked nodes are shared by all instances of this view model and
        /// outlive any single one. HashSet uses the default case-sensitive string comparison for
        /// ids.
        /// </summary>
        static readonly HashSet<string> checkedRows = new HashSet<string>();

        public void PersistIsCheckedStatus()
        {
            // Rebuilt from scratch each time. Only nodes that are checked true are stored;
            // unchecked and mixed nodes are left out.
            checkedRows.Clear();
            GetAllNodes().Where(n => n.IsChecked.HasValue && n.IsChecked.Value).ToList().ForEach(n => checkedRows.Add(n.Id));
        }

        public void RestoreIsCheckedStatus()
        {
            // Copies the set first. Changing a node may lead back to PersistIsCheckedStatus, which
            // clears and refills the static set, and the lookups must still use the saved ids.
            var checkedRowsCopy = new HashSet<string>(checkedRows);
            // Any node whose id was not saved, including a computer that has just appeared, ends
            // up unchecked.
            GetAllNodes().ToList().ForEach(n => n.IsChecked = checkedRowsCopy.Contains(n.Id));
        }

        public void Cleanup()
        {
            // Removes the ribbon commands added in OnRegisterCommands; Dispose calls this.
            CommandManager.ClearCommands();
        }

        /// <summary>
        ///    Finds an unused group name based on the group list.
        /// </summary>
        /// <returns>
        ///     The new group name if successful, otherwise an empty string.
        /// </returns>
        public string GetNewGroupName()
        {
            string newName;
            // Existing names in a HashSet make each candidate a constant-time test. The comparison
            // is case-sensitive, the same as ValidateGroupName.
            HashSet<string> currentNameHash = new HashSet<string>(GetGroupNames());
            int suffix = 1;

            while (true)
            {
                // Tries the Resources.Group prefix with 1, 2, 3 and so on. If suffixes 1 and 2 are
                // taken, the loop returns suffix 3. Gaps are filled: with only 2 taken, it returns
                // 1.
                newName = $"{Resources.Group}{suffix}";
                if (!currentNameHash.Contains(newName))
                {
                    break;
                }

                ++suffix;
            }

            return newName;
        }

        /// <summary>
        ///    Determines whether or not the specified group name is valid.
        /// </summary>
        /// <returns>
        ///     true if the group name is valid, otherwise false.
        /// </returns>
        public bool ValidateGroupName(string groupName)
        {
            // Null or empty names are rejected before the duplicate check.
            if (string.IsNullOrEmpty(groupName))
            {
                return false;
            }

            // Exact, case-sensitive match against the names in GroupList, so a name that differs
            // only by case is accepted here.
            return !GetGroupNames().Contains(groupName);
        }

        /// <summary>
        ///     Renames a group as confirmed by the user.
        /// </summary>
        /// <param name="groupId">The group Id.</param>
        /// <param name="oldGroupName">The old group name.</param>
        /// <param name="newGroupName">The new group name.</param>
        /// <returns>
        ///     The result of the operation.
        /// </returns>
        public RenameGroupResult ConfirmGroupRename(string groupId, string oldGroupName, string newGroupName)
        {
            // Pauses the timer-driven refresh while the modal dialog is open; it is cleared again
            // after the dialog returns.
            isOperationInProgress = true;
            // Captured by the dialog task so the caller can tell a rejected name from other
            // failures after the dialog closes.
            bool validationError = false;

            ConfirmationDialogCommand okButton = new ConfirmationDialogCommand(
                "OkButton",
                Services.Resources.OkButton_Label,
                true,
                Resources.GroupRenameConfirmBusy,
                dialogTask: async () =>
                {
                    HttpRequestHelper.HttpRequestResult<bool> result = await DeploymentServiceManager.RenameGroupAsync(groupId, oldGroupName, newGroupName);

                    // A successful request can still carry false. That means the server rejected
                    // the new name, which is different from a transport or service error.
                    if (result.Success)
                    {
                        if (!result.ReturnValue)
                        {
                            validationError = true;
                            return new DialogTaskResult(DialogTaskResultCode.Failure, Resources.GroupNameValidationFailureMessage);
                        }

                        return new DialogTaskResult(DialogTaskResultCode.Success);
                    }
                    else
                    {
                        string errorText = await DeploymentServiceManager.AnalyzeErrorAndAdjustConnection(result, Resources.Deployment_Rename_Group);
                        return new DialogTaskResult(DialogTaskResultCode.Failure, errorText);
                    }
                });

            ConfirmationDialogParameters parameters = new ConfirmationDialogParameters
            {
                Title = Resources.GroupRenameConfirmTitle,
                ConfirmText = string.Format(Resources.GroupRenameConfirmText, oldGroupName, newGroupName),
                Commands =
                {
                    okButton,
                    new ConfirmationDialogCancelCommand(false)
                }
            };

            // Blocks until the dialog closes and returns the result of the OK task. Null is
            // handled as a cancel.
            var dialogResult = DialogService.DisplayConfirmationDialog(parameters);

            isOperationInProgress = false;
            // The order of these checks matters. A name rejection also produces a Failure result
            // code, so validationError must be tested before ResultCode to report ValidationError
            // instead of Failure.
            if (dialogResult == null)
            {
                return RenameGroupResult.Cancelled;
            }
            else if (validationError)
            {
                return RenameGroupResult.ValidationError;
            }
            else if (dialogResult.ResultCode != DialogTaskResultCode.Success)
            {
                return RenameGroupResult.Failure;
            }
            else
            {
                return RenameGroupResult.Success;
            }
        }

        /// <summary>
        ///    Gets the group id for a group name.
        /// </summary>
        /// <returns>
        ///     The group id if found, otherwise null.
        /// </returns>
        public string GetGroupId(string groupName)
        {
            // Exact, case-sensitive name match. Returns the first matching group's Id, or null
            // when no group has that name.
            return GroupList.Where(grp => grp.ItemName == groupName).Select(grp => grp.Id).FirstOrDefault();
        }

        /// <summary>
        ///     Adds a new group, based on the specified group.
        /// </summary>
        /// <param name="groupName">Name of the group.</param>
        /// <returns>The operation's result.</returns>
        public async Task<IDialogTaskResult> AddGroupAsync(string groupName)
        {
            // Only makes the server call and reports the outcome; the caller reloads the view
            // afterwards.
            var result = await DeploymentServiceManager.AddGroupAsync(groupName);

            if (!result.Success)
            {
                string errorText = await DeploymentServiceManager.AnalyzeErrorAndAdjustConnection(result, Resources.Deployment_Add_Group);
                return new DialogTaskResult(DialogTaskResultCode.Failure, errorText);
            }

            return new DialogTaskResult(DialogTaskResultCode.Success);
        }

        /// <summary>
        ///     Updates the device description.
        /// </summary>
        /// <param name="deviceId">The device id.</param>
        /// <param name="description">The description.</param>
        /// <param name="revertChange">The action to take to revert a failed change.</param>
        public void UpdateDeviceDescription(string deviceId, string description, Action revertChange)
        {
            // Runs the update behind a busy indicator; the last argument is the completion
            // callback.
            StartTaskWithBusyIndicator(async () =>
            {
                var result = await DeploymentServiceManager.UpdateDeviceDescriptionAsync(deviceId, description);

                if (!result.Success)
                {
                    string errorText = await DeploymentServiceManager.AnalyzeErrorAndAdjustConnection(result, Resources.Deployment_Update_Device);
                    return new DialogTaskResult(DialogTaskResultCode.Failure, errorText);
                }

                return new DialogTaskResult(DialogTaskResultCode.Success);
            },
            Resources.Deployment_Updating_Device,
            Resources.Deployment_Update_Device,
            (result) =>
            {
                // A null result or any failure calls revertChange, so the caller can put the
                // edited description back to its old value.
                if (result == null || result.ResultCode != DialogTaskResultCode.Success)
                {
                    revertChange();
                }
            });
        }


        /// <summary>
        /// Sets the update method.
        /// </summary>
        /// <param name="deploymentNode">The node to set the profile.</param>
        /// <param name="updateMethod">The restart type to set.</param>
        public void SetSelectedUpdateMethod(DeploymentNodeItemViewModel deploymentNode, DeployRestartMode updateMethod, bool notify)
        {
            // Stops the refresh timer for the whole operation, including any confirmation dialog,
            // so a tick cannot replace the node's update method halfway through.
            refreshTimer.Change(Timeout.Infinite, Timeout.Infinite);

            try
            {
                isOperationInProgress = true;
                // Only a change to Force asks for confirmation, and only when notify is set; every
                // other mode is applied at once.
                if (notify && updateMethod == DeployRestartMode.Force)
                {
                    DeployRestartMode oldUpdateMethod = deploymentNode.SelectedUpdateMethod;
                    ConfirmationDialogParameters parameters = new ConfirmationDialogParameters
                    {
                        Title = Resources.Deploy_Label,
                        ConfirmText = string.Format(Resources.ForceDeployConfirmation, updateMethod.GetLocalString()),
                        IsCloseButtonVisible = false,
                        Commands =
                    {
                        new ConfirmationDialogSimpleCommand("YesButton", Services.Resources.YesButton_Label, true),
                        new ConfirmationDialogSimpleCommand("NoButton", Services.Resources.NoButton_Label, false)
                    }
                    };

                    // NOTE: # We need to use DisplayConfirmationSimpleDialog because it has a modal loop that is runforever. So that the timer will not trigger during this dialog
                    string result = DialogService.DisplayConfirmationSimpleDialog(parameters);
                    // Only an explicit No restores the previous method. Any other result keeps
                    // Force.
                    if (result == "NoButton")
                    {
                        updateMethod = oldUpdateMethod;
                    }
                }

                deploymentNode.SelectedUpdateMethod = updateMethod;
                // Marks that the user has chosen a method, so background refreshes stop
                // overwriting SelectedUpdateMethod from server data.
                isUpdateMethodSet = true;
                isOperationInProgress = false;
            }
            finally
            {
                // Restarts the timer with UpdateIntervalMs as both the first delay and the period,
                // even if the body threw.
                refreshTimer.Change(DeploymentViewConstants.UpdateIntervalMs, DeploymentViewConstants.UpdateIntervalMs);
            }
        }

        /// <summary>
        /// Prepares and sends the profile/package information to the server.
        /// </summary>
        /// <param name="deploymentNodes">The deployment nodes.</param>
        public void Persist(IEnumerable<DeploymentNodeItemViewModel> deploymentNodes)
        {
            isOperationInProgress = true;
            // Returns null when a node's selected version cannot be found, after showing a notice.
            // It returns an empty list when no node has a package selected. In both cases nothing
            // is sent.
            var requests = PreparePersistRequests(deploymentNodes);
            if (requests == null || !requests.Any())
            {
                isOperationInProgress = false;
                return;
            }

            // Sends all requests in one PersistAsync call behind a busy indicator.
            StartTaskWithBusyIndicator(async () =>
            {
                var result = await DeploymentServiceManager.PersistAsync(requests);

                if (result.Success)
                {
                    return new DialogTaskResult(DialogTaskResultCode.Success);
                }

                string errorText = await DeploymentServiceManager.AnalyzeErrorAndAdjustConnection(result, Resources.Deployment_Persist);
                return new DialogTaskResult(DialogTaskResultCode.Failure, errorText);
            },
            Resources.Deployment_Persisting_Changes,
            Resources.Deployment_Server,
            result =>
            {
                // Always reloads. When the persist failed, ignoreError is true, so a load failure
                // right after it is not reported as a second error.
                LoadComputersView(result.ResultCode != DialogTaskResultCode.Success);
            });

            isOperationInProgress = false;
        }

        /// <summary>
        /// Callback that will be invoked after login dialog is closed.
        /// </summary>
        /// <param name="dialogTaskResult">The login dialog task result.</param>
        public override void LoginFuncCallback(IDialogTaskResult dialogTaskResult)
        {
            // Reloads only after a successful login; a cancelled or failed login leaves the view
            // unchanged.
            if (dialogTaskResult.ResultCode == DialogTaskResultCode.Success)
            {
                LoadComputersView();
            }
        }

        /// <summary>
        ///     Internal virtual implementation to initialize the view model.
        /// </summary>
        /// <returns> True if could be initialized, otherwise false. </returns>
        protected override async Task<bool> OnInitializeAsync()
        {
            await base.OnInitializeAsync();

            // Without a login there is nothing to load; LoginFuncCallback loads the view once the
            // login succeeds.
            if (!IsLoginRequired)
            {
                // LoadComputersView is synchronous and hands its work to a busy-indicator task, so
                // the following call is made once that task has been started.
                LoadComputersView();
                await DeploymentServiceManager.UserAccessNoOpAsync();
            }

            return true;
        }

        /// <summary>
        ///     Releases unmanaged and - optionally - managed resources for the current object.
        /// </summary>
        /// <param name="disposing">If true, also dispose managed objects.</param>
        protected override async void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Awaited before the timer and handlers are released.
                await SaveNodesAsync();

                // Detaches the navigation handler and stops the timer before disposing it, then
                // clears the ribbon commands.
                NavigationService.LocationChanging -= NavigationServiceOnLocationChanging;
                refreshTimer.Change(Timeout.Infinite, Timeout.Infinite);
                refreshTimer.Dispose();
                Cleanup();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        ///     Performs a registration of commands.
        /// </summary>
        protected override void OnRegisterCommands()
        {
            // List order sets the ribbon layout: Deploy on its own, then a new group holding Add
            // Group and Remove.
            List<Tuple<string, ICommand>> simpleCommands = new List<Tuple<string, ICommand>>
                                                               {
                                                                   new Tuple<string, ICommand>(DeploymentViewConstants.DeployCommandId, onDeployCommand),
                                                                   null, /* NOTE: null denotes command grouping via BeginCommandGroup */
                                                                   new Tuple<string, ICommand>(DeploymentViewConstants.AddGroupCommandId, AddGroupCommand),
                                                                   new Tuple<string, ICommand>(DeploymentViewConstants.RemoveSelectionCommandId, RemoveCommand)
                                                               };

            foreach (Tuple<string, ICommand> command in simpleCommands)
            {
                if (command == null)
                {
                    // A null entry only starts a new command group; it has no command to register.
                    CommandManager.BeginCommandGroup();
                    continue;
                }

                // Item1 is the UI id that ControlsModule.UIProvider resolves; Item2 is the command
                // bound to that UI.
                CommandManager.AddSimpleCommand(command.Item2, ControlsModule.UIProvider.GetUI(command.Item1));
            }
        }

        private static async Task SaveNodesAsync()
        {
            await Task.Run(() =>
            {
            });
        }

        private static void ProcessSelectionChangedEvent(SelectionChangeEventArgs args)
        {
            // Only tree list views are handled; selection events from any other source are
            // ignored.
            RadTreeListView treeListView = args.Source as RadTreeListView;
            if (treeListView == null)
            {
                return;
            }

            // When a group selection is made, make sure the children nodes are part of selections.
            var selectedGroupNodes = from node in args.AddedItems.OfType<DeploymentNodeItemViewModel>() where node.CanHaveChild select node;
            foreach (var groupNode in selectedGroupNodes)
            {
                // Children already selected are skipped to avoid duplicates. ToArray evaluates the
                // filter fully before SelectedItems is changed by the loop below.
                BaseRadTreeListViewNode[] childNodes = groupNode.Children.Where(x => !treeListView.SelectedItems.Contains(x)).ToArray();
                foreach (BaseRadTreeListViewNode childNode in childNodes)
                {
                    treeListView.SelectedItems.Add(childNode);
                }
            }
        }

        #region Private methods

        /// <summary>
        /// Static: fills the four collections it is given from server entities and reads no
        /// instance state.
        /// </summary>
        private static void InitializePackages(
          IEnumerable<Asb.Deployment.Core.Model.PackageEntity> packageEntities,
          IEnumerable<Asb.Deployment.Core.Model.PackageFileEntity> packageFileEntities,
          IEnumerable<Asb.Deployment.Core.Model.PackageInstanceEntity> packageInstanceEntities,
          IEnumerable<Asb.Deployment.Core.Model.DeviceStatusEntity> deviceStatusEntities,
          Collection<DeployPackageViewModel> packageCollection,
          Collection<PackageFileViewModel> versionCollection,
          Collection<ProfileViewModel> profileCollection,
          Collection<DeploymentUpdateMethodViewModel> updateMethodCollection)
        {
            // Package ids are matched case-insensitively. ToDictionary throws if two packages
            // share an id that differs only by case.
            var pkgsById = packageEntities.ToDictionary(pkg => pkg.Id, StringComparer.OrdinalIgnoreCase);

            foreach (var item in packageFileEntities)
            {
                // Every package file must refer to a known package; the indexer throws
                // KeyNotFoundException otherwise.
                string packageName = pkgsById[item.PackageId].Name;

                // One package entry per name. The first file seen for a package supplies its type
                // and description.
                if (packageCollection.All(x => x.PackageName != packageName))
                {
                    packageCollection.Add(
                        new DeployPackageViewModel
                        {
                            PackageId = item.PackageId,
                            PackageName = packageName,
                            PackageType = item.PackageType,
                            Description = item.Description
                        });
                }

                // One version entry per package file id, so a file listed twice is added once.
                if (versionCollection.All(x => x.PackageFileId != item.Id))
                {
                    versionCollection.Add(
                        new PackageFileViewModel
                        {
                            PackageFileId = item.Id,
                            PackageId = item.PackageId,
                            PackageType = item.PackageType,
                            Created = item.Created,
                            Tags = item.Tags,
                            Version = item.Version.ParseVersion().ToSimpleString()
                        });
                }
            }

            // Profiles and update methods are added for every package instance, with no duplicate
            // check. Callers clear the collections first through CleanComputersView.
            foreach (var item in packageInstanceEntities)
            {
                profileCollection.Add(
                    new ProfileViewModel
                    {
                        PackageId = item.PackageId,
                        PackageInstanceId = item.Id,
                        ProfileName = item.GetProfileName()
                    });

                updateMethodCollection.Add(
                    new DeploymentUpdateMethodViewModel
                    {
                        PackageId = item.PackageId,
                        PackageInstanceId = item.Id,
                        UpdateMethodValue = item.GetDeployRestartMode()
                    });
            }
        }

        private static PackageFileViewModel GetSelectedPackageFileViewModel(DeploymentNodeItemViewModel node)
        {
            // With no package selected there is no file to find, so the result is null.
            if (node.SelectedPackage != null)
            {
                var packageId = node.SelectedPackage.PackageId;
                // Searches the node's own Versions and matches both package id and version text
                // case-insensitively. For example, package "P1" with SelectedVersionName "3" finds
                // the entry whose Version is "3".
                var pkgVer = node.Versions.FirstOrDefault(ver => ver.PackageId.Equals(packageId, StringComparison.OrdinalIgnoreCase) &&
                                                                 ver.Version.Equals(node.SelectedVersionName, StringComparison.OrdinalIgnoreCase));
                return pkgVer;
            }
            return null;
        }

        private static bool NodeCanDeploy(DeploymentNodeItemViewModel node)
        {
            // A computer is deployable when its status is none of Aborted, Updating, Pending or
            // Unknown and its selected version is marked Compatible.
            return node.DeviceStatus != DeploymentNodeStatus.Aborted && node.DeviceStatus != DeploymentNodeStatus.Updating
                   && node.DeviceStatus != DeploymentNodeStatus.Pending && node.DeviceStatus != DeploymentNodeStatus.Unknown && SelectedProjectIsCompatible(node);
        }

        private static bool SelectedProjectIsIncompatible(DeploymentNodeItemViewModel node)
        {
            return !SelectedProjectIsCompatible(node);
        }

        private static bool SelectedProjectIsCompatible(DeploymentNodeItemViewModel node)
        {
            var pkgVer = GetSelectedPackageFileViewModel(node);
            // A missing selection counts as incompatible, because a null file gives false.
            return pkgVer != null && pkgVer.Compatible;
        }

        /// <summary>
        /// Populates the computers view in the deployment page without showing a busy indicator.
        /// </summary>
        private async Task<DialogTaskResult> BackgroundLoadComputersView()
        {
            // Stops the timer so ticks cannot overlap a load in progress; the finally block
            // restarts it.
            refreshTimer.Change(Timeout.Infinite, Timeout.Infinite);

            try
            {
                var packageEntities = new List<Asb.Deployment.Core.Model.PackageEntity>();
                var allPackageFileEntities = new List<Asb.Deployment.Core.Model.PackageFileEntity>();
                var packageInstanceEntities = new List<Asb.Deployment.Core.Model.PackageInstanceEntity>();
                var assignmentEntities = new List<Asb.Deployment.Core.Model.AssignmentEntity>();
                var groupEntities = new List<GroupEntity>();
                var deviceEntities = new List<DeviceEntity>();
                var deviceStatusEntities = new List<Asb.Deployment.Core.Model.DeviceStatusEntity>();
                var operationStatuses = new List<OperationStatus>();
                // Fills the eight lists passed in; on failure they are not read.
                var result = await DeploymentServiceManager.LoadComputerEntitiesAsync(packageEntities, allPackageFileEntities, packageInstanceEntities, assignmentEntities, groupEntities, deviceEntities, deviceStatusEntities, operationStatuses);

                if (!result.Success)
                {
                    string errorText = await DeploymentServiceManager.AnalyzeErrorAndAdjustConnection(result, Resources.Deployment_Load_Computers);
                    // The early return still runs the finally block, so the timer restarts after a
                    // failed background load.
                    return new DialogTaskResult(DialogTaskResultCode.Failure, errorText);
                }

                // Only package files that still exist are used, both for matching here and for any
                // rebuild.
                var allPackageFileEntitiesExist = allPackageFileEntities.Where(pfe => pfe.Exists).ToList();
                var computerNodes = GetComputerNodes().ToList();

                bool update = false;
                // The tree is rebuilt when the number of computers or groups differs, or when any
                // shown group name is missing from the server (compared case-insensitively). For
                // example, three devices on the server with two computer nodes shown forces a
                // rebuild.
                if (computerNodes.Count != deviceEntities.Count
                    || GroupList.Count != groupEntities.Count
                    || GroupList.Any(gl => !groupEntities.Any(ge => ge.Name.Equals(gl.ItemName, StringComparison.OrdinalIgnoreCase))))
                {
                    update = true;
                }
                else
                {
                    bool updatedStatus = false;
                    // Operations found on the server are attached to the existing nodes before
                    // their fields are compared.
                    InitializePendingOperations(operationStatuses);
                    foreach (var computerNode in computerNodes)
                    {
                        // Nodes that are deploying are left as they are; their operation status is
                        // tracked separately.
                        if (!computerNode.IsDeploying())
                        {
                            // A node whose error popup is open is skipped, so the popup's content
                            // is not replaced while the user is reading it.
                            if (computerNode.OnlineStatusError != null && computerNode.OnlineStatusError.IsErrorPopupOpen)
                            {
                                continue;
                            }

                            var assignmentsMap = new Dictionary<string, Asb.Deployment.Core.Model.AssignmentEntity>(StringComparer.OrdinalIgnoreCase);
                            // Device ids are matched case-insensitively, and when a device has
                            // several assignments the last one listed wins.
                            assignmentEntities.ForEach(a => { assignmentsMap[a.DeviceId] = a; });

                            // SingleOrDefault throws if the server returns two devices with the
                            // same id.
                            var device = deviceEntities.SingleOrDefault(d => d.Id == computerNode.Id);
                            if (device != null)
                            {
                                Asb.Deployment.Core.Model.AssignmentEntity assignment;
                                if (assignmentsMap.TryGetValue(device.Id, out assignment))
                                {
                                    // Each field is assigned only when it differs, so property
                                    // setters are called only on real changes. Name and
                                    // description are compared case-sensitively, and profile,
                                    // package and version ignore case.
                                    if (String.Compare(computerNode.ItemName, device.Name, StringComparison.Ordinal) != 0)
                                    {
                                        computerNode.ItemName = device.Name;
                                    }

                                    if (String.Compare(computerNode.Description, device.Description, StringComparison.Ordinal) != 0)
                                    {
                                        computerNode.Description = device.Description;
                                    }

                                    var packageInstance = packageInstanceEntities.SingleOrDefault(p => String.Compare(p.Id, assignment.PackageInstanceId, StringComparison.OrdinalIgnoreCase) == 0);
                                    var profile = packageInstance.GetProfileName();

                                    var updateMethod = packageInstance.GetDeployRestartMode();
                                    if (String.Compare(computerNode.SelectedProfileName, profile, StringComparison.OrdinalIgnoreCase) != 0)
                                    {
                                        computerNode.SelectedProfileName = profile;
                                    }

                                    // Once the user has set a method, the server value no longer
                                    // replaces it; see isUpdateMethodSet.
                                    if (computerNode.SelectedUpdateMethod != updateMethod && !isUpdateMethodSet)
                                    {
                                        computerNode.SelectedUpdateMethod = updateMethod;
                                    }

                                    var package = packageEntities.SingleOrDefault(p => packageInstance != null && p.Id == packageInstance.PackageId);
                                    if (package != null)
                                    {
                                        if (String.Compare(computerNode.SelectedPackageName, package.Name, StringComparison.OrdinalIgnoreCase) != 0)
                                        {
                                            computerNode.SelectedPackageName = package.Name;
                                        }
                                    }

                                    Asb.Deployment.Core.Model.PackageFileEntity packageFile = allPackageFileEntitiesExist.SingleOrDefault(p => p.Id == assignment.PackageFileId);
                                    if (packageFile != null)
                                    {
                                        var version = new Version(packageFile.Version).Major.ToString(CultureInfo.InvariantCulture);
                                        if (String.Compare(computerNode.SelectedVersionName, version, StringComparison.OrdinalIgnoreCase) != 0)
                                        {
                                            computerNode.SelectedVersionName = version;
                                        }
                                    }
                                }

                                // A device with no group, or whose group id is unknown, gives null
                                // here.
                                var group = groupEntities.SingleOrDefault(g => g.Id == device.GroupId);
                                // Any change of group membership forces a full rebuild: a computer
                                // that moved into a group, one that left to the root, or one that
                                // moved between groups.
                                if ((group == null && computerNode.Parent != null)
                                    || (group != null && computerNode.Parent == null)
                                    || (group != null && computerNode.Parent != null && group.Id != computerNode.Parent.Id))
                                {
                                    update = true;
                                    break;
                                }
                                else
                                {
                                    var status = deviceStatusEntities.SingleOrDefault(d => d.DeviceId == computerNode.Id).GetTorlerenRuntimeStatus();
                                    // The node is refreshed when it has gone into error without
                                    // showing an error, when its status differs, or when its
                                    // active version text differs ignoring case.
                                    if ((computerNode.OnlineStatusError == null && status.Status.IsInError())
                                        || computerNode.DeviceStatus != status.Status
                                        || !computerNode.ActiveVersionName.Equals(status.ActiveProjectVersion, StringComparison.OrdinalIgnoreCase))
                                    {
                                        //Clear the device connection status if everything is normal.
                                        if (computerNode.OnlineStatusError != null && !status.Status.IsInError())
                                        {
                                            // An error display is removed only when the new status
                                            // is no longer an error.
                                            computerNode.OnlineStatusError = null;
                                        }
                                        computerNode.Update(status);

                                    }

                                    // Set for every matched device, changed or not, so any pass
                                    // that does not rebuild recomputes NodesStatusOk.
                                    updatedStatus = true;
                                }
                            }

                            else
                            {
                                // A shown computer the server no longer lists forces a rebuild.
                                update = true;
                                break;
                            }
                        }
                    }

                    if (!update & updatedStatus)
                    {
                        UpdateNodesStatus();
                    }
                }

                if (update)
                {
                    // A rebuild clears everything and repopulates it; DisplayComputersView
                    // restores check state from the saved ids.
                    CleanComputersView();
                    DisplayComputersView(packageEntities, allPackageFileEntitiesExist, packageInstanceEntities, assignmentEntities, groupEntities, deviceEntities, deviceStatusEntities, operationStatuses);
                }
            }
            finally
            {
                refreshTimer.Change(DeploymentViewConstants.UpdateIntervalMs, DeploymentViewConstants.UpdateIntervalMs);
            }

            return new DialogTaskResult(DialogTaskResultCode.Success);
        }

        /// <summary>
        /// Clean up the computers view in the deployment page.
        /// </summary>
        private void CleanComputersView()
        {
            // Each computer node is cleaned up before the collections that hold them are emptied.
            GetComputerNodes().ToList().ForEach(c => c.Cleanup());
            RootNodes.Clear();
            GroupList.Clear();
            PackageList.Clear();
            ProfileList.Clear();
            VersionList.Clear();
            UpdateMethodList.Clear();
        }

        /// <summary>
        /// Populates the computers view in the deployment page.
        /// </summary>
        /// <param name="ignoreError">Indicator as to whether we should ignore any error during load.</param>
        private void LoadComputersView(bool ignoreError = false)
        {
            // Stops the timer while a busy-indicator load is started; the finally block restarts
            // it.
            refreshTimer.Change(Timeout.Infinite, Timeout.Infinite);

            try
            {
                // Created outside the task so that the task fills them and the completion callback
                // can read them afterwards.
                var packageEntities = new List<Asb.Deployment.Core.Model.PackageEntity>();
                var allPackageFileEntities = new List<Asb.Deployment.Core.Model.PackageFileEntity>();
                var packageInstanceEntities = new List<Asb.Deployment.Core.Model.PackageInstanceEntity>();
                var assignmentEntities = new List<Asb.Deployment.Core.Model.AssignmentEntity>();
                var groupEntities = new List<GroupEntity>();
                var deviceEntities = new List<DeviceEntity>();
                var deviceStatusEntities = new List<Asb.Deployment.Core.Model.DeviceStatusEntity>();
                var operationStatuses = new List<OperationStatus>();

                StartTaskWithBusyIndicator(async () =>
                {
                    // We don't want to load if it is not authenticated
                    if (IsLoginRequired)
                    {
                        return new DialogTaskResult(DialogTaskResultCode.Success);
                    }
                    else
                    {
                        var result = await DeploymentServiceManager.LoadComputerEntitiesAsync(packageEntities, allPackageFileEntities, packageInstanceEntities, assignmentEntities, groupEntities, deviceEntities, deviceStatusEntities, operationStatuses);

                        // With ignoreError, a failed load is reported as success, and the view is
                        // rebuilt from whatever the lists contain.
                        if (result.Success || ignoreError)
                        {
                            return new DialogTaskResult(DialogTaskResultCode.Success);
                        }

                        string errorText = await DeploymentServiceManager.AnalyzeErrorAndAdjustConnection(result, Resources.Deployment_Load_Computers);
                        return new DialogTaskResult(DialogTaskResultCode.Failure, errorText);
                    }
                },
                Resources.Deployment_Refreshing,
                Resources.Deployment_Load_Computers,
                result =>
                {
                    // Runs whatever the outcome: the view is always cleared, and it is refilled
                    // only on success, so a reported failure leaves it empty.
                    var allPackageFileEntitiesExist = allPackageFileEntities.Where(pfe => pfe.Exists).ToList();
                    CleanComputersView();
                    if (result.ResultCode == DialogTaskResultCode.Success)
                    {
                        DisplayComputersView(packageEntities, allPackageFileEntitiesExist, packageInstanceEntities, assignmentEntities, groupEntities, deviceEntities, deviceStatusEntities, operationStatuses);
                    }

                    // When a login is needed, runs the security view's visibility command, if it
                    // can execute, to bring up the login path.
                    if (IsLoginRequired && SecurityViewDataContext.OnVisibilityChangedCommand.CanExecute(null))
                    {
                        SecurityViewDataContext.OnVisibilityChangedCommand.Execute(null);
                    }
                });
            }
            finally
            {
                refreshTimer.Change(DeploymentViewConstants.UpdateIntervalMs, DeploymentViewConstants.UpdateIntervalMs);
            }
        }

        private void DisplayComputersView(
            IEnumerable<Asb.Deployment.Core.Model.PackageEntity> packageEntities,
            IEnumerable<Asb.Deployment.Core.Model.PackageFileEntity> packageFileEntities,
            IEnumerable<Asb.Deployment.Core.Model.PackageInstanceEntity> packageInstanceEntities,
            IEnumerable<Asb.Deployment.Core.Model.AssignmentEntity> assignmentEntities,
            IEnumerable<GroupEntity> groupEntities,
            IEnumerable<DeviceEntity> deviceEntities,
            IEnumerable<Asb.Deployment.Core.Model.DeviceStatusEntity> deviceStatusEntities,
            IEnumerable<OperationStatus> operationStatuses)
        {
            // Materialized once because it is searched for every device.
            var deviceStatusEntityList = deviceStatusEntities as IList<Asb.Deployment.Core.Model.DeviceStatusEntity> ?? deviceStatusEntities.ToList();
            // Order matters. Packages, versions, profiles and update methods must exist before
            // device nodes look them up. Pending operations need the nodes to exist, and
            // NodesStatusOk is computed last from the restored checks.
            InitializePackages(packageEntities, packageFileEntities, packageInstanceEntities, deviceStatusEntityList, PackageList, VersionList, ProfileList, UpdateMethodList);
            InitializeGroupsAndDevices(assignmentEntities, groupEntities, deviceEntities, deviceStatusEntityList, GroupList, RootNodes, PackageList, VersionList, ProfileList, UpdateMethodList);
            InitializePendingOperations(operationStatuses);
            RestoreIsCheckedStatus();
            UpdateNodesStatus();
        }

        private void InitializeGroupsAndDevices(
          IEnumerable<Asb.Deployment.Core.Model.AssignmentEntity> assignmentEntities,
          IEnumerable<GroupEntity> groupEntities,
          IEnumerable<DeviceEntity> deviceEntities,
          IEnumerable<Asb.Deployment.Core.Model.DeviceStatusEntity> deviceStatusEntities,
          Collection<DeploymentNodeItemViewModel> groupCollection,
          Collection<DeploymentNodeItemViewModel> rootNodeCollection,
          Collection<DeployPackageViewModel> packageCollection,
          Collection<PackageFileViewModel> versionCollection,
          Collection<ProfileViewModel> profileCollection,
          Collection<DeploymentUpdateMethodViewModel> updateMethodCollection)
        {
            // Device ids are matched case-insensitively; when a device has several assignments,
            // the last one wins.
            var assignmentsMap = new Dictionary<string, Asb.Deployment.Core.Model.AssignmentEntity>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in assignmentEntities)
            {
                assignmentsMap[item.DeviceId] = item;
            }

            foreach (var item in groupEntities)
            {
                groupCollection.Add(new DeploymentNodeItemViewModel
                {
                    Id = item.Id,
                    ItemName = item.Name,
                });
            }

            // Groups go into RootNodes before any computer, so they are listed ahead of ungrouped
            // computers.
            foreach (var item in groupCollection)
            {
                rootNodeCollection.Add(item);
            }

            // Lazy Select: the nodes are built during the foreach below, which enumerates it once.
            var nodes = deviceEntities.Select(item =>
            {
                // Ids are compared exactly. A device whose group is not found gets a null Parent
                // and lands at the root.
                var group = groupCollection.FirstOrDefault(viewModel => viewModel.Id == item.GroupId);
                // Every device is expected to have at most one status entry; SingleOrDefault
                // throws on duplicates.
                var deviceStatusEntity = deviceStatusEntities.SingleOrDefault(ds => ds.DeviceId == item.Id);
                var status = deviceStatusEntity.GetTorlerenRuntimeStatus();

                // Default case 
                Asb.Deployment.Core.Model.AssignmentEntity assignment;
                // A device with no assignment gets empty selections and the default update method.
                if (!assignmentsMap.TryGetValue(item.Id, out assignment))
                {
                    return new DeploymentNodeItemViewModel(this, item.Id, item.Description, status.Status, status.SupportedPackageTypes)
                    {
                        Parent = group,
                        ItemName = item.Name,
                        SelectedPackageName = string.Empty,
                        SelectedVersionName = string.Empty,
                        SelectedProfileName = string.Empty,
                        ActiveVersionName = string.Empty,
                        ActiveProjectToolTipText = string.Empty
                    };
                }

                // Finds the assigned file by id, ignoring case; if several match, the newest by
                // Created wins.
                var selectedPackageFile = versionCollection.OrderByDescending(x => x.Created)
                    .FirstOrDefault(pkgFile => pkgFile.PackageFileId.Equals(assignment.PackageFileId, StringComparison.OrdinalIgnoreCase));
                // Without a matching file the package stays null, which also blanks the version
                // name below.
                var selectedPkg = selectedPackageFile != null ?
                    packageCollection.FirstOrDefault(pkg => pkg.PackageId.Equals(selectedPackageFile.PackageId)) : null;

                // Profile and update method need both the assignment's file package id and its
                // package instance id to match; a null PackageFile matches nothing.
                var profile = profileCollection.FirstOrDefault(
                    profileItem => assignment.PackageFile != null &&
                    profileItem.PackageId == assignment.PackageFile.PackageId &&
                    profileItem.PackageInstanceId == assignment.PackageInstanceId);

                var updateMethod = updateMethodCollection.FirstOrDefault(
                  method => assignment.PackageFile != null &&
                  method.PackageId == assignment.PackageFile.PackageId &&
                  method.PackageInstanceId == assignment.PackageInstanceId);

                var node = new DeploymentNodeItemViewModel(this, item.Id, item.Description, status.Status, status.SupportedPackageTypes)
                {
                    Parent = group,
                    ItemName = item.Name,
                    SelectedPackageName = selectedPkg != null ? selectedPkg.PackageName : string.Empty,
                    SelectedVersionName = selectedPkg != null ? selectedPackageFile.Version : string.Empty,
                    SelectedProfileName = profile != null ? profile.ProfileName : string.Empty,
                    SelectedUpdateMethod = updateMethod != null ? updateMethod.UpdateMethodValue : DeployRestartMode.Restart,
                    ActiveVersionName = status.ActiveProjectVersion,
                    ActiveProjectToolTipText = status.ActiveProjectToolTipText,
                };

                return node;
            });

            foreach (var node in nodes)
            {
                // Parent was set when the node was built; it decides whether the node goes into
                // its group's Children or straight into RootNodes.
                BaseRadTreeListViewNode parent = node.Parent;
                if (parent != null)
                {
                    parent.Children.Add(node);
                }
                else
                {
                    rootNodeCollection.Add(node);
                }
            }
        }


        /// <summary>
        /// Walks only two levels, as built by InitializeGroupsAndDevices: each root item, and for
        /// groups their direct children. A child that is not a DeploymentNodeItemViewModel is
        /// returned as null.
        /// </summary>
        private IEnumerable<DeploymentNodeItemViewModel> GetAllNodes()
        {
            foreach (DeploymentNodeItemViewModel item in RootNodes)
            {
                yield return item;

                if (!item.CanHaveChild)
                {
                    continue;
                }

                foreach (BaseRadTreeListViewNode baseNode in item.Children)
                {
                    yield return baseNode as DeploymentNodeItemViewModel;
                }
            }
        }

        /// <summary>
        /// Computers only: the children of groups and root items that cannot have children. A group
        /// with no children adds nothing.
        /// </summary>
        private IEnumerable<DeploymentNodeItemViewModel> GetComputerNodes()
        {
            foreach (DeploymentNodeItemViewModel item in RootNodes)
            {
                if (item.CanHaveChild)
                {
                    foreach (BaseRadTreeListViewNode baseNode in item.Children)
                    {
                        yield return baseNode as DeploymentNodeItemViewModel;
                    }
                }
                else
                {
                    yield return item;
                }
            }
        }

        private void RemoveComputerConfirmation()
        {
            // Prefers the selected node and falls back to the row of the current cell.
            DeploymentNodeItemViewModel node = SelectedNode ?? currentCellNode;
            if (node == null)
            {
                return;
            }

            // Only a computer gets a dialog; a group leaves this method without doing anything.
            if (!node.CanHaveChild)
            {
                // selected node is a computer
                ConfirmationDialogParameters parameters = new ConfirmationDialogParameters
                {
                    Title = Resources.RemoveComputerDialogTitle,
                    ConfirmText = string.Format(Resources.RemoveComputerDialogMessage, node.ItemName),
                    Commands =
                    {
                        new ConfirmationDialogCommand(
                            "OkButton",
                            Services.Resources.OkButton_Label,
                            true,
                            Resources.RemoveComputerConfirmBusy,
                            dialogTask: async () => await RemoveComputerAsync(node)),
                        new ConfirmationDialogCancelCommand(false)
                    }
                };

                var result = DialogService.DisplayConfirmationDialog(parameters);
                // Null means the user cancelled, so no reload. A failed removal reloads with
                // ignoreError set, so the load does not report a second error.
                if (result != null)
                {
                    LoadComputersView(result.ResultCode != DialogTaskResultCode.Success);
                }
            }
        }

        private async Task<IDialogTaskResult> RemoveComputerAsync(DeploymentNodeItemViewModel deviceNode)
        {
            HttpRequestHelper.HttpRequestResult<bool> result = await DeploymentServiceManager.RemoveComputerAsync(deviceNode.Id);

            if (!result.Success)
            {
                string errorText = await DeploymentServiceManager.AnalyzeErrorAndAdjustConnection(result, Resources.Deployment_Deploy_RemoveComputer_Label);
                return new DialogTaskResult(DialogTaskResultCode.Failure, errorText);
            }

            return new DialogTaskResult(DialogTaskResultCode.Success);
        }

        /// <summary>
        /// Marks the computers that have a server-side operation running and starts polling each
        /// operation's status.
        /// </summary>
        private void InitializePendingOperations(IEnumerable<OperationStatus> operationStatuses)
        {
            foreach (var status in operationStatuses)
            {
                string deviceId = status.GetDeviceId();

                // Operations not tied to a device are skipped.
                if (deviceId == null)
                {
                    continue;
                }

                // Every reported device id must match a computer node; First throws
                // InvalidOperationException otherwise.
                var item = GetComputerNodes().First(x => x.Id == deviceId);

                // An existing online status is reused and switched to updating. Otherwise a new
                // one is created that starts in Updating.
                if (item.OnlineStatus != null)
                {
                    item.DeviceStatus = DeploymentNodeStatus.Updating;
                    item.OnlineStatus.OperationStatus = status;
                    item.OnlineStatus.IsDeploying = true;
                }
                else
                {
                    item.OnlineStatus = new DeployOnlineStatusViewModel(this, item.Id, DeploymentNodeStatus.Updating) { OperationStatus = status };
                }

                item.OnlineStatus.StartOperationStatusTimer();
            }
        }

        private IReadOnlyCollection<DeploymentServiceManager.DeploymentRequest> PrepareDeploymentRequests()
        {
            var requests = new List<DeploymentServiceManager.DeploymentRequest>();

            // A checked computer with no matching version stops the whole deploy with a notice;
            // nothing is sent.
            if (DeployableNodes.Any(dn => GetSelectedPackageFileViewModel(dn) == null))
            {
                NotifyPleaseSelectProject(DeployableNodes);
                return null;
            }

            // Checked only after every node has a version, so at this point an incompatible result
            // means the version is not marked Compatible. One such node stops the deploy for all
            // nodes.
            if (DeployableNodes.Any(SelectedProjectIsIncompatible))
            {
                NotifyIncompatibleProject(DeployableNodes);
                return null;
            }

            // Nodes that are busy or in an unknown state are dropped without a message, so the
            // list can be empty even though computers are checked.
            List<DeploymentNodeItemViewModel> deployingNodes = DeployableNodes.Where(NodeCanDeploy).ToList();

            foreach (DeploymentNodeItemViewModel node in deployingNodes)
            {
                PackageFileViewModel selectedPkgFile = GetSelectedPackageFileViewModel(node);
                DeploymentServiceManager.DeploymentRequest request = new DeploymentServiceManager.DeploymentRequest
                {
                    DeviceId = node.Id,
                    PackageFileId = selectedPkgFile.PackageFileId,
                    PackageId = node.SelectedPackage.PackageId,
                    ProfileName = node.SelectedProfileName,
                    UpdateMethod = node.SelectedUpdateMethod,
                    DeviceName = node.ItemName,
                    PackageName = node.SelectedPackageName,
                    VersionName = node.SelectedVersionName
                };
                requests.Add(request);
            }

            return requests;
        }

        /// <summary>
        /// Builds one request for each node that has a package selected; nodes without a package
        /// are skipped.
        /// </summary>
        private IReadOnlyCollection<DeploymentServiceManager.DeploymentRequest> PreparePersistRequests(IEnumerable<DeploymentNodeItemViewModel> deploymentNodes)
        {
            var requests = new List<DeploymentServiceManager.DeploymentRequest>();
            foreach (var deploymentNode in deploymentNodes)
            {
                if (deploymentNode.SelectedPackage != null)
                {
                    var packageId = deploymentNode.SelectedPackage.PackageId;
                    // Looks the version up in the shared VersionList, not in the node's own
                    // Versions.
                    var pkgVersion = VersionList.FirstOrDefault(ver => ver.PackageId.Equals(packageId, StringComparison.OrdinalIgnoreCase) &&
                                                                       ver.Version.Equals(deploymentNode.SelectedVersionName, StringComparison.OrdinalIgnoreCase));
                    if (pkgVersion == null)
                    {
                        var parameters = new NotificationDialogParameters
                        {
                            Title = Resources.Deploy_Label,
                            Text = string.Format(Resources.DeployToDevice_Please_select_version, /*Device:*/deploymentNode.ItemName)
                        };

                        DialogService.DisplayNotificationDialog(parameters);

                        // The first node without a matching version aborts the whole persist after
                        // its notice; no partial list is returned.
                        return null;
                    }

                    var request = new DeploymentServiceManager.DeploymentRequest
                    {
                        DeviceId = deploymentNode.Id,
                        PackageFileId = pkgVersion.PackageFileId,
                        PackageId = packageId,
                        ProfileName = deploymentNode.SelectedProfileName,
                        UpdateMethod = deploymentNode.SelectedUpdateMethod,
                        DeviceName = deploymentNode.ItemName,
                        PackageName = deploymentNode.SelectedPackageName,
                        VersionName = deploymentNode.SelectedVersionName
                    };
                    requests.Add(request);
                }
            }

            return requests;
        }

        private void Deploy()
        {
            var requests = PrepareDeploymentRequests();
            // Null means a notice has already been shown; an empty list means no checked computer
            // could deploy.
            if (requests == null || !requests.Any())
            {
                return;
            }

            StartTaskWithBusyIndicator(async () =>
            {
                HttpRequestHelper.HttpRequestResult<Dictionary<string, OperationStatus>> result = await DeploymentServiceManager.DeployAsync(requests);
                if (result.Success)
                {
                    // The server's map of device id to operation status goes back as the context
                    // for the completion callback.
                    return new DialogTaskResult<Dictionary<string, OperationStatus>>(DialogTaskResultCode.Success, null, result.ReturnValue);
                }

                string errorText = await DeploymentServiceManager.AnalyzeErrorAndAdjustConnection(result, Resources.Deployment_Deploy);
                return new DialogTaskResult<Dictionary<string, OperationStatus>>(DialogTaskResultCode.Failure, errorText);
            },
            Resources.Deployment_Requesting_Deployment,
            Resources.Deployment_Server,
            result =>
            {
                DialogTaskResult<Dictionary<string, OperationStatus>> realResult = result as DialogTaskResult<Dictionary<string, OperationStatus>>;
                // A failed deploy has no context, so the callback does nothing.
                if (realResult == null || realResult.Context == null)
                {
                    return;
                }

                foreach (KeyValuePair<string, OperationStatus> operation in realResult.Context)
                {
                    OperationStatus operationStatus = operation.Value;
                    string deviceId = operation.Key;

                    // Every returned device id must still be a checked computer; First throws
                    // otherwise.
                    var item = DeployableNodes.First(dn => dn.Id == deviceId);
                    // Clears earlier failure and error state before the new operation starts
                    // tracking.
                    item.IsDeploymentFailed = false;
                    item.OnlineStatusError = null;
                    item.OnlineStatus.StartOperation(operationStatus);
                }
            });
        }

        private void HandleMovingNodesMessage(NotificationMessage<DropIndicationDetails> obj)
        {
            // Only drop messages for setting a group id are handled, and only when they carry drop
            // details.
            if ((obj == null) || (obj.Notification != SetGroupIdNotification) || (obj.Content == null))
            {
                return;
            }

            // NewParent is cast directly: a non-null parent must be a node view model, and null
            // means the root.
            var newGroup = (DeploymentNodeItemViewModel)obj.Content.NewParent;
            // Lazy cast, enumerated inside the busy task of MoveComputersIntoGroup.
            var computers = obj.Content.DraggedItems.Cast<DeploymentNodeItemViewModel>();

            MoveComputersIntoGroup(computers, newGroup);
        }

        private void MoveComputersIntoGroup(IEnumerable<DeploymentNodeItemViewModel> computers, DeploymentNodeItemViewModel group)
        {
            StartTaskWithBusyIndicator(async () =>
            {
                // One request per computer, in order. The first failure stops the loop, and
                // computers already moved stay moved.
                foreach (var computer in computers)
                {
                    // A null group sends a null group id, which moves the computer to the root.
                    HttpRequestHelper.HttpRequestResult result = await DeploymentServiceManager.SetGroupIdOnDeviceAsync(computer.Id, group != null ? group.Id : null);

                    if (!result.Success)
                    {
                        string errorText = await DeploymentServiceManager.AnalyzeErrorAndAdjustConnection(result, Resources.Deployment_Update_Group);
                        return new DialogTaskResult(DialogTaskResultCode.Failure, errorText);
                    }
                }

                return new DialogTaskResult(DialogTaskResultCode.Success);
            },
                Resources.Deployment_Updating_Group,
                Resources.Deployment_Update_Group,
                result =>
            {
                // Reloads after success or failure. After a failure, ignoreError keeps a second
                // error from being reported.
                LoadComputersView(result.ResultCode != DialogTaskResultCode.Success);
            });
        }

        private void AddGroupConfirmation()
        {
            AddGroupDialog dialog = new AddGroupDialog(this);

            // Blocks until the modal dialog closes; the dialog leaves its outcome in Result.
            DialogService.DisplayModalDialog(dialog);
            IDialogTaskResult result = dialog.Result;
            // Null means nothing was done, so no reload.
            if (result != null)
            {
                LoadComputersView(result.ResultCode != DialogTaskResultCode.Success);
            }
        }

        /// <summary>
        ///     Removes the computer and/or group(s) confirmation.
        /// </summary>
        private void RemoveConfirmation()
        {
            DeploymentNodeItemViewModel node = SelectedNode ?? currentCellNode;
            if (node == null)
            {
                return;
            }

            // The kind of node chosen picks the confirmation flow: computer or group.
            if (!node.CanHaveChild)
            {
                RemoveComputerConfirmation();
                return;
            }

            RemoveGroupConfirmation();
        }

        /// <summary>
        ///     Removes the group confirmation.
        /// </summary>
        private void RemoveGroupConfirmation()
        {
            DeploymentNodeItemViewModel node = SelectedNode ?? currentCellNode;
            if (node == null)
            {
                return;
            }

            // A computer is mapped to its parent group; a root computer has no parent and shows no
            // dialog.
            if (!node.CanHaveChild)
            {
                node = node.Parent as DeploymentNodeItemViewModel;
            }

            // selected node is a group
            if (node != null)
            {
                ConfirmationDialogParameters parameters = new ConfirmationDialogParameters
                {
                    Title = Resources.RemoveGroupDialogTitle,
                    ConfirmText = string.Format(Resources.RemoveGroupDialogMessage, node.ItemName),
                    Commands =
                {
                    new ConfirmationDialogCommand(
                                                    "OkButton",
                                                    Services.Resources.OkButton_Label,
                                                    true,
                                                    Resources.RemoveGroupConfirmBusy,
                                                    dialogTask: async () => await RemoveGroupAsync(node)),
                    new ConfirmationDialogCancelCommand(false)
                }
                };

                var result = DialogService.DisplayConfirmationDialog(parameters);
                if (result != null)
                {
                    // A cancel gives null and no reload; a failure reloads with ignoreError set.
                    LoadComputersView(result.ResultCode != DialogTaskResultCode.Success);
                }
            }
        }

        private async Task<IDialogTaskResult> RemoveGroupAsync(DeploymentNodeItemViewModel groupNode)
        {
            // Deletes the group through the generic entity delete, using the group's id.
            HttpRequestHelper.HttpRequestResult<bool> result = await DeploymentServiceManager.DeleteEntityAsync<GroupEntity>(groupNode.Id);

            if (!result.Success)
            {
                string errorText = await DeploymentServiceManager.AnalyzeErrorAndAdjustConnection(result, Resources.Deployment_Deploy_RemoveGroup_Label);
                return new DialogTaskResult(DialogTaskResultCode.Failure, errorText);
            }

            return new DialogTaskResult(DialogTaskResultCode.Success);
        }

        private IEnumerable<string> GetGroupNames()
        {
            // Lazy and read from GroupList each time it is enumerated.
            return GroupList.Select(grp => grp.ItemName);
        }

        private void ProcessCurrentCellChangedEvent(GridViewCurrentCellChangedEventArgs args)
        {
            // Cleared first, so a null cell or a row that is not a node leaves no stale node
            // behind.
            currentCellNode = null;
            if (args != null && args.NewCell != null && args.NewCell.ParentRow != null)
            {
                currentCellNode = args.NewCell.ParentRow.Item as DeploymentNodeItemViewModel;
            }
        }

        private void ProcessCheckboxChangedEvent(DeploymentNodeItemViewModel target)
        {
            // If the changed box is on a selected row, its new value is copied to every selected
            // row. For example, checking one of three selected rows checks all three.
            if (selectedItems.Contains(target))
            {
                var newValue = target.IsChecked;
                foreach (var selectedItem in selectedItems.Where(n => n.IsChecked != newValue))
                {
                    selectedItem.IsChecked = newValue;
                }
            }
            else
            {
                // Checking a row outside the selection makes that row the whole selection.
                selectedItems.Clear();
                selectedItems.Add(target);
            }
            UpdateNodesStatus();
        }

        private void HandleUpdateIsCheckedStatusMessage(NotificationMessage obj)
        {
            // Only the node view models' check-status notification triggers a recompute.
            if ((obj == null) || (obj.Notification != DeploymentNodeItemViewModel.UpdateIsCheckedStatusNotification))
            {
                return;
            }

            UpdateIsCheckedStatus();
        }

        private void UpdateNodesStatus()
        {
            // Any single checked computer that can deploy enables the command. For example, two
            // checked computers, one Updating and one ready and compatible, give true.
            NodesStatusOk = GetComputerNodes().Where(node => node.IsChecked.HasValue && node.IsChecked.Value).Any(NodeCanDeploy);
        }

        private void NavigationServiceOnLocationChanging(object sender, LocationChangingEventArgs locationChangingEventArgs)
        {
            // Stops refreshes as soon as navigation away starts.
            refreshTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        #endregion

        #region User interaction

        private void NotifyPleaseSelectProject(IEnumerable<DeploymentNodeItemViewModel> nodes)
        {
            if (nodes == null)
            {
                return;
            }

            // Lists the nodes with no version. SkipWhile drops empty names only at the start of
            // the sequence.
            var selectedNodes = nodes.Where(dn => GetSelectedPackageFileViewModel(dn) == null).Select(dn => dn.ItemName).SkipWhile(string.IsNullOrEmpty);
            string message = string.Format(Resources.DeployToDevice_Please_select_a_project, string.Join(", ", selectedNodes));

            NotificationDialogParameters parameters = new NotificationDialogParameters { Title = Resources.Deploy_Label, Text = message };
            DialogService.DisplayNotificationDialog(parameters);
        }

        private void NotifyIncompatibleProject(IEnumerable<DeploymentNodeItemViewModel> nodes)
        {
            if (nodes == null)
            {
                return;
            }

            var nodesList = nodes.ToList();
            string message = string.Empty;
            // With exactly one incompatible node, the message names its version and device;
            // otherwise it lists all the incompatible device names.
            if (nodesList.Count(SelectedProjectIsIncompatible) == 1)
            {
                var nodeToUpdate = nodesList.SingleOrDefault(SelectedProjectIsIncompatible);
                var selectedPkgVersion = GetSelectedPackageFileViewModel(nodeToUpdate);
                if (nodeToUpdate != null && selectedPkgVersion != null)
                {
                    message = string.Format(Resources.DeployToDevice_Please_select_compatible, /*Version:*/selectedPkgVersion.Version, /*Device:*/nodeToUpdate.ItemName);
                }
            }
            else
            {
                var selectedIncompatibleNodes = nodesList.Where(SelectedProjectIsIncompatible);
                message = string.Format(Resources.DeployToDevices_Please_select_compatible, string.Join(", ", selectedIncompatibleNodes.Select(dn => dn.ItemName)));
            }

            NotificationDialogParameters parameters = new NotificationDialogParameters { Title = Resources.Deploy_Label, Text = message };
            DialogService.DisplayNotificationDialog(parameters);
        }
        #endregion

        #region Type declarations

        /// <summary>
        /// Values that represent results of an assignment operation.
        /// </summary>
        public enum UpdateEntityResult
        {
            /// <summary>
            /// The entity has been updated.
            /// </summary>
            Updated,

            /// <summary>
            /// The entity is unchanged.
            /// </summary>
            Identical,

            /// <summary>
            /// The entity could not be updated.
            /// </summary>
            Failed
        }

        /// <summary>
        /// Result of a rename group operation
        /// </summary>
        public enum RenameGroupResult
        {
            /// <summary>
            /// Operation was cancelled
            /// </summary>
            Cancelled,

            /// <summary>
            /// Validation failure
            /// </summary>
            ValidationError,

            /// <summary>
            /// Failure during the operation
            /// </summary>
            Failure,

            /// <summary>
            /// Success
            /// </summary>
            Success
        }
        #endregion
    }
}
