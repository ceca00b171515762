/*
 * Represents one node in the deployment tree list, either a group or a single device, and holds
 * the choices a user makes before deploying to it. A package name selection cascades in order into
 * a version, a profile and an update method, all built from the package and version lists of the
 * owning DeploymentDeployViewModel. Tri-state check marks flow down from group nodes to their
 * children and back up from each child to its parent. Device state arrives through Update and
 * through Messenger notifications, and decides whether Status shows the online status view model
 * or the error view model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using GalaSoft.MvvmLight.Messaging;

using JaldeMex.Asb.Deployment.Core.Model;
using JaldeMex.Asb.Operate.ProviderV1;
using JaldeMex.Asb.Web.OperateV1;
using JaldeMex.ValraRio.Controls.Deployment;
using JaldeMex.Common.Language;
using JaldeMex.ConfigBrowseProvider.Actions;
using JaldeMex.Scada.Deployment.Model;

using Torleren.PelnoVik.RuntimeManager;

namespace JaldeMex.ValraRio.Controls
{
    public class DeploymentNodeItemViewModel : BaseRadTreeListViewNode
    {
        #region Constants

        /// <summary>
        /// The handler compares this text with == against the message's Notification, so a sender
        /// of a NotificationMessage&lt;Guid&gt; must use this exact constant for the operation
        /// status to be cleared.
        /// </summary>
        public const string RemoveOperationStatusNotification = "RemoveOperationStatusNotification";
        /// <summary>
        /// Checked by HandleRemoveErrorMessage together with the device id carried as the message
        /// content.
        /// </summary>
        public const string RemoveErrorNotification = "RemoveErrorNotification";
        /// <summary>
        /// Broadcast by the IsChecked setter after every actual change, including changes pushed
        /// between parent and child nodes.
        /// </summary>
        public const string UpdateIsCheckedStatusNotification = "UpdateIsCheckedStatusNotification";

        #endregion

        #region Fields

        /// <summary>
        /// Source of the shared package list and version list; null when the parameterless
        /// constructor is used, which makes Packages null.
        /// </summary>
        private readonly DeploymentDeployViewModel deploymentDeployViewModel;
        /// <summary>
        /// Snapshot of the parent's versions, sorted newest Created first at construction; Versions
        /// filters it and keeps this order.
        /// </summary>
        private readonly IReadOnlyCollection<PackageFileViewModel> versions;
        /// <summary>
        /// Package types the device accepts, compared ordinally (case-sensitive). Update replaces
        /// it, and the new set applies the next time Versions is read.
        /// </summary>
        private HashSet<string> supportedPackageTypes;

        private bool? isChecked;
        private string description;
        private string profile;
        /// <summary>
        /// An empty string means no package is selected; the read-only bindings and the validity
        /// checks test for that.
        /// </summary>
        private string selectedPackageName = string.Empty;
        private string selectedVersionName = string.Empty;
        private string activeVersionName = string.Empty;
        private string activeProjectTooltipText = string.Empty;
        private string selectedProfileName = string.Empty;
        /// <summary>
        /// Matches the fallback used in SelectedPackageName when no update methods are available.
        /// </summary>
        private DeployRestartMode selectedUpdateMethod = DeployRestartMode.OnNextStop;
        private DeployOnlineStatusViewModel onlineStatus;
        private DeployOnlineStatusErrorViewModel onlineStatusError;
        private DeploymentNodeStatus deviceStatus;

#endregion

        #region Constructors

        public DeploymentNodeItemViewModel(DeploymentDeployViewModel deploymentDeployViewModel, string id, string description, DeploymentNodeStatus deviceStatus, IEnumerable<string> nodeSupportedPackageTypes)
            : base(false)
        {
            this.deploymentDeployViewModel = deploymentDeployViewModel;
            // ToList makes the order fixed at construction, so versions added to the parent list
            // later are not seen by this node.
            this.versions = this.deploymentDeployViewModel.VersionList.OrderByDescending(x => x.Created).ToList();
            this.DeviceStatus = deviceStatus;
            this.IsDeploymentFailed = false;
            this.Id = id;
            // A null collection of supported types gives an empty set, which marks every version
            // of the device as incompatible.
            this.supportedPackageTypes = new HashSet<string>(nodeSupportedPackageTypes ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            this.onlineStatus = new DeployOnlineStatusViewModel(this.deploymentDeployViewModel, id, deviceStatus);

            // IsDeploymentFailed was set to false just above, so at construction the error view
            // model depends on the device status being in error.
            if (deviceStatus.IsInError() || IsDeploymentFailed)
            {
                this.onlineStatusError = new DeployOnlineStatusErrorViewModel(id, deviceStatus);
            }

            this.description = description;
            // Both registrations receive every message of their generic type; the handlers filter
            // by Notification text and by id.
            Messenger.Default.Register<NotificationMessage<Guid>>(this, HandleRemoveOperationStatusMessage);
            Messenger.Default.Register<NotificationMessage<string>>(this, HandleRemoveErrorMessage);
        }

        public DeploymentNodeItemViewModel()
            : base(true)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Get the list of package records to be displayed
        /// </summary>
        public ObservableCollection<DeployPackageViewModel> Packages =>
            this.deploymentDeployViewModel?.PackageList;
        
        /// <summary>
        /// Returns True when the selected package name is valid
        /// </summary>
        public bool IsSelectedPackageValid => CanHaveChild || !string.IsNullOrEmpty(SelectedPackageName);

        /// <summary>
        /// Returns True when the update method list should be visible, False when the methods should be hidden.
        /// </summary>
        public bool IsUpdateMethodVisible => IsSelectedPackageValid && !CanHaveChild;

        /// <summary>
        /// Returns true when the selected profile is valid
        /// </summary>
        public bool IsSelectedProfileValid => ProfileIsReadOnlyBinding || !string.IsNullOrEmpty(SelectedProfileName);

        /// <summary>
        /// Get/Set the name of the package
        /// </summary>
        public string SelectedPackageName
        {
            get
            {
                return this.selectedPackageName;
            }

            set
            {
                // Set returns false when the value is unchanged, so re-selecting the same package
                // does not reset version, profile or method.
                if (!this.Set(() => SelectedPackageName, ref this.selectedPackageName, value))
                {
                    return;
                }

                this.RaisePropertyChanged(() => this.IsSelectedPackageValid);
                this.RaisePropertyChanged(() => this.Profiles);

                // At this point SelectedVersionName still holds the previous package's version, so
                // Profiles is evaluated against it; the version setter below evaluates the profile
                // again.
                var selectedFirstProfileVersion = this.Profiles.FirstOrDefault();
                this.SelectedProfileName = selectedFirstProfileVersion?.ProfileName ?? string.Empty;

                this.RaisePropertyChanged(() => this.Versions);
                // Versions are newest first, so the newest compatible version is chosen; when none
                // is compatible the name becomes empty and profile and method stay read-only.
                var selectedFirstCompatibleVersion =
                    this.Versions.FirstOrDefault(x => x.Compatible);
                // This assignment runs the SelectedVersionName setter, which keeps the current
                // profile only if the new version still offers it.
                this.SelectedVersionName = selectedFirstCompatibleVersion?.Version ?? string.Empty;
                
                this.RaisePropertyChanged(() => this.UpdateMethods);
                // Example: when a package is found the list starts with Now, so Now is selected;
                // when no package matches, the list is empty and OnNextStop is used.
                var selectedFirstSelectedUpdateMethod = this.UpdateMethods.FirstOrDefault();
                this.SelectedUpdateMethod = selectedFirstSelectedUpdateMethod?.UpdateMethodValue ?? DeployRestartMode.OnNextStop;

                // These bindings depend on the package and version names, which change above
                // without raising their notifications.
                this.RaisePropertyChanged(() => this.TargetIsReadOnlyBinding);
                this.RaisePropertyChanged(() => this.ProfileIsReadOnlyBinding);
                this.RaisePropertyChanged(() => this.MethodIsReadOnlyBinding);
            }
        }

        /// <summary>
        /// Returns the selected package
        /// </summary>
        public DeployPackageViewModel SelectedPackage
        {
            get
            {
                // Case-insensitive match, so "Pump" and "pump" select the same package; returns
                // null when Packages is null or nothing matches.
                return this.Packages?
                    .FirstOrDefault(p => string.Compare(this.selectedPackageName, p.PackageName, StringComparison.OrdinalIgnoreCase) == 0);
            }
        }

        /// <summary>
        /// Gets the list of Profiles available for the selected package
        /// </summary>
        public ObservableCollection<ProfileViewModel> Profiles
        {
            get
            {
                // A new collection is built on every read. It always starts with an entry whose
                // name is empty, which stands for "no profile" and is the only entry in each
                // early-return case.
                var defaultProfile = new ObservableCollection<ProfileViewModel>
                                     {
                                         new ProfileViewModel
                                         {
                                             PackageId = string.Empty,
                                             ProfileName = string.Empty
                                         }
                                     };

                var package = this.SelectedPackage;
                if (package == null)
                {
                    return defaultProfile;
                }

                // The profile list depends on both the package and the chosen version; an empty or
                // unknown version name gives only the default entry.
                var selectedVersionEntity = this.Versions
                    .FirstOrDefault(v => v.Version.Equals(this.SelectedVersionName, StringComparison.OrdinalIgnoreCase));
                if (selectedVersionEntity == null)
                {
                    return defaultProfile;
                }

                // A PackageFileEntity is built only to read the profile names from the version's
                // tags; a null result is treated as no profiles.
                var entity = new PackageFileEntity { Tags = selectedVersionEntity.Tags };
                // Names are deduplicated without regard to case, e.g. "Main" and "main" yield one
                // entry.
                var uniqueNames = new HashSet<string>(entity.GetProfileNames() ?? new string[0], StringComparer.OrdinalIgnoreCase);
                if (!uniqueNames.Any())
                {
                    return defaultProfile;
                }

                foreach (var name in uniqueNames)
                {
                    // Added entries take the package id of the selected version, while the default
                    // entry keeps an empty one.
                    defaultProfile.Add(new ProfileViewModel
                                       {
                                           PackageId = selectedVersionEntity.PackageId,
                                           ProfileName = name
                                       });
                }

                return defaultProfile;
            }
        }

        /// <summary>
        /// Gets or sets the Selected profile name
        /// </summary>
        public string SelectedProfileName
        {
            get
            {
                return this.selectedProfileName;
            }

            set
            {
                this.Set(() => this.SelectedProfileName, ref this.selectedProfileName, value);
            }
        }

        /// <summary>
        /// Gets or sets the selected update method
        /// </summary>
        public DeployRestartMode SelectedUpdateMethod
        {
            get
            {
                return this.selectedUpdateMethod;
            }

            set
            {
                this.Set(() => this.SelectedUpdateMethod, ref this.selectedUpdateMethod, value);
            }
        }

        /// <summary>
        /// Gets the list of update methods available for the selected package
        /// </summary>
        public ObservableCollection<DeploymentUpdateMethodViewModel> UpdateMethods
        {
            get
            {
                // An empty list is returned when no package is selected, which makes
                // SelectedPackageName fall back to OnNextStop.
                var updateMethods = new ObservableCollection<DeploymentUpdateMethodViewModel>();

                var package = this.SelectedPackage;
                if (package == null)
                {
                    return updateMethods;
                }

                // The three modes are always offered in this order, and the first becomes the
                // default selection in SelectedPackageName.
                updateMethods.Add(new DeploymentUpdateMethodViewModel()
                {
                    PackageId = package.PackageId,
                    UpdateMethodValue = DeployRestartMode.Now
                });
                
                updateMethods.Add(new DeploymentUpdateMethodViewModel()
                {
                    PackageId = package.PackageId,
                    UpdateMethodValue = DeployRestartMode.OnNextStop
                });
                
                updateMethods.Add(new DeploymentUpdateMethodViewModel()
                {
                    PackageId = package.PackageId,
                    UpdateMethodValue = DeployRestartMode.NoRestart
                });


                return updateMethods;
            }
        }

        /// <summary>
        /// Gets the list of versions to be displayed
        /// </summary>
        public ObservableCollection<PackageFileViewModel> Versions
        {
            get
            {
                var package = SelectedPackage;
                if (package == null)
                {
                    return new ObservableCollection<PackageFileViewModel>();
                }

                // Only versions whose PackageId matches the selected package, compared without
                // regard to case, are listed, in newest-first order.
                return new ObservableCollection<PackageFileViewModel>(
                    this.versions.Where(v => string.Compare(v.PackageId, package.PackageId, StringComparison.OrdinalIgnoreCase) == 0)
                                 .Select(v =>
                                         {
                                             // Types are compared ordinally, so a version typed
                                             // "scada" does not match a supported type "Scada".
                                             if (!this.supportedPackageTypes.Contains(v.PackageType))
                                             {
                                                 // A new view model built from the entry carries
                                                 // Compatible = false, rather than changing the entry
                                                 // held in the shared list.
                                                 return new PackageFileViewModel(v)
                                                        {
                                                            Compatible = false
                                                        };
                                             }

                                             // Supported versions are returned as they are,
                                             // keeping whatever Compatible value they already
                                             // have.
                                             return v;
                                         }));
            }
        }

        /// <summary>
        /// Gets or sets the name of the selected version
        /// </summary>
        public string SelectedVersionName
        {
            get
            {
                return this.selectedVersionName;
            }

            set
            {
                // Only a real change refreshes the profile list; assigning the same version leaves
                // the profile alone.
                if (!this.Set(() => SelectedVersionName, ref this.selectedVersionName, value))
                {
                    return;
                }

                this.RaisePropertyChanged(() => this.Profiles);
                // Names are compared without regard to case, so a profile named "Main" survives a
                // switch to a version that offers "MAIN".
                var selectedProfile = this.Profiles.FirstOrDefault(p => p.ProfileName.Equals(this.SelectedProfileName, StringComparison.OrdinalIgnoreCase));
               
                // if the new profiles contain the current profile name, choose that profile. Otherwise, select the first one from the new set of profiles.
                this.SelectedProfileName = selectedProfile?.ProfileName ?? string.Empty;
               
                // The profile binding depends on the version name being non-empty; the method
                // binding is not raised here.
                this.RaisePropertyChanged(() => this.ProfileIsReadOnlyBinding);
            }
        }

        /// <summary>
        /// Gets or sets the Version string from the runtime's active project details
        /// </summary>
        public string ActiveVersionName
        {
            get
            {
                return this.activeVersionName;
            }

            set
            {
                this.Set(() => this.ActiveVersionName, ref this.activeVersionName, value);
            }
        }

        /// <summary>
        /// Gets or sets the tooltip text of the active project column
        /// </summary>
        public string ActiveProjectToolTipText
        {
            get
            {
                return this.activeProjectTooltipText;
            }

            set
            {
                this.Set(() => this.ActiveProjectToolTipText, ref this.activeProjectTooltipText, value);
            }
        }

        /// <summary>
        /// Gets or sets the checked state of the node
        /// </summary>
        /// <remarks>
        /// True = All checked
        /// False = None checked
        /// null = Indeterminate
        /// </remarks>
        public bool? IsChecked
        {
            get
            {
                return this.isChecked;
            }

            set
            {
                // Stops the re-entry between parent and children: when a parent is set again to
                // the value its children already hold, nothing is pushed or sent.
                if (value == this.IsChecked)
                {
                    return;
                }

                // The parent's own value is stored before the children are changed, so each child
                // sees it while recomputing the parent state.
                this.Set(() => this.IsChecked, ref this.isChecked, value);

                if (this.CanHaveChild)
                {
                    // A null value on a group is only a summary of mixed children, so it is not
                    // pushed down. While a group pushes a value, its state can pass through null
                    // and back as each child recomputes it.
                    if (value.HasValue)
                    {
                        foreach (var child in this.Children)
                        {
                            if (!(child is DeploymentNodeItemViewModel node))
                            {
                                continue;
                            }

                            // Each child runs its own setter, which recomputes this parent's state
                            // from all siblings.
                            node.IsChecked = value;
                        }
                    }
                }
                else
                {
                    if (this.Parent is DeploymentNodeItemViewModel parentNode &&
                        parentNode.CanHaveChild &&
                        parentNode.Children != null)
                    {
                        // Reads every sibling's state, this node included, since this node's new
                        // value was already stored.
                        var childrenVisited = parentNode.Children
                            .Cast<DeploymentNodeItemViewModel>()
                            .Select(node => node.IsChecked)
                            .ToArray();

                        // Example: siblings [true, true] make the parent true, [false, false] make
                        // it false, and [true, false] or any null make it null.
                        bool? parentState = null;
                        if (childrenVisited.Any())
                        {
                            var firstValue = childrenVisited.First();
                            if (childrenVisited.All(x => x == firstValue))
                            {
                                parentState = firstValue;
                            }
                        }

                        // Assigning through the property lets a parent that is itself a child pass
                        // the change further up the tree.
                        parentNode.IsChecked = parentState;
                    }
                }

                Messenger.Default.Send(new NotificationMessage(this, UpdateIsCheckedStatusNotification));
            }
        }

        /// <summary>
        /// Gets or sets the description of the node
        /// </summary>
        public string Description
        {
            get
            {
                return this.description;
            }

            set
            {
                this.Set(() => this.Description, ref this.description, value);
            }
        }

        /// <summary>
        /// Gets or sets the profile of the node
        /// </summary>
        public string Profile
        {
            get
            {
                return this.profile;
            }

            set
            {
                this.Set(() => this.Profile, ref this.profile, value);
            }
        }

        /// <summary>
        /// Gets or sets the online status view model of the node
        /// </summary>
        public DeployOnlineStatusViewModel OnlineStatus
        {
            get
            {
                return this.onlineStatus;
            }

            set
            {
                this.Set(() => this.OnlineStatus, ref this.onlineStatus, value);

                // Status and StatusString are derived from this value, so the view must be told
                // they changed too.
                this.RaisePropertyChanged(() => this.Status);
                this.RaisePropertyChanged(() => this.StatusString);
            }
        }

        /// <summary>
        /// Gets or sets the online status error view model of the node
        /// </summary>
        public DeployOnlineStatusErrorViewModel OnlineStatusError
        {
            get
            {
                return this.onlineStatusError;
            }

            set
            {
                this.Set(() => this.OnlineStatusError, ref this.onlineStatusError, value);

                // A non-null error view model takes priority in Status, so setting or clearing it
                // switches what the status column shows.
                this.RaisePropertyChanged(() => this.Status);
                this.RaisePropertyChanged(() => this.StatusString);
            }
        }

        public DeploymentNodeStatus DeviceStatus
        {
            get
            {
                return this.deviceStatus;
            }

            set
            {
                this.Set(() => this.DeviceStatus, ref this.deviceStatus, value);
                // The offline flag is derived from DeviceStatus and has no setter of its own.
                this.RaisePropertyChanged(() => this.IsDeviceStatusOffline);
            }
        }

        public bool IsDeviceStatusOffline => this.DeviceStatus == DeploymentNodeStatus.Offline;

        /// <summary>
        /// Gets the status of the packages
        /// </summary>
        public object Status
        {
            get
            {
                // The error view model wins whenever it exists; otherwise the online view model,
                // which may also be null after Cleanup.
                if (OnlineStatusError == null)
                {
                    return OnlineStatus;
                }
                else
                {
                    return OnlineStatusError;
                }
            }
        }

        public string StatusString
        {
            get
            {
                // Only the online status view model supplies a label; with an error shown, or with
                // no status, the text is empty.
                if (Status is DeployOnlineStatusViewModel status)
                {
                    return status.Label;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        #endregion
        
        #region Binding variables

        /// <summary>
        /// Read only variable used to determine if a project should be selectable
        /// </summary>
        public bool ProjectIsReadOnlyBinding => this.CanHaveChild || this.IsDeploying() || this.DeviceStatus == DeploymentNodeStatus.Offline;
        
        /// <summary>
        /// Read only variable used to determine if a project should have a selectable target
        /// </summary>
        public bool TargetIsReadOnlyBinding => ProjectIsReadOnlyBinding || string.IsNullOrEmpty(this.SelectedPackageName);

        /// <summary>
        /// Read only variable used to determine if a project should have a selectable profile
        /// </summary>
        public bool ProfileIsReadOnlyBinding => TargetIsReadOnlyBinding || string.IsNullOrEmpty(this.SelectedVersionName);

        /// <summary>
        /// Read only variable used to determine if a project should have a selectable update method
        /// </summary>
        public bool MethodIsReadOnlyBinding => TargetIsReadOnlyBinding || string.IsNullOrEmpty(this.SelectedVersionName);

        public string CheckBoxTooltip
        {
            get
            {
                if (!this.CanHaveChild)
                {
                    // Leaf nodes and group nodes show different checkbox tooltips from the
                    // resources.
                    return Resources.DeploymentNodeCheckBoxTooltip;
                }
                else
                {
                    return Resources.DeploymentGroupCheckBoxTooltip; 
                }
            }
        }

        /// <summary>
        /// Set when an operation ends with an error message and cleared when the device reports
        /// Ready, after a successful operation or when the error is removed; Update uses it to keep
        /// the error view shown.
        /// </summary>
        public bool IsDeploymentFailed { get; set; }

        #endregion

        /// <summary>
        /// Indicates the deployment still in progress or not
        /// </summary>
        /// <returns>True/False</returns>
        public bool IsDeploying()
        {
            // With no operation status attached the node counts as idle, which happens after
            // HandleRemoveOperationStatusMessage clears it.
            return this.OnlineStatus != null &&
                   this.OnlineStatus.OperationStatus != null &&
                   !this.OnlineStatus.OperationStatus.IsDeploymentCompleted();
        }

        /// <summary>
        /// Returns the name of the item
        /// </summary>
        /// <returns>The item name</returns>
        public override string ToString()
        {
            return this.ItemName;
        }

        public override void Cleanup()
        {
            // Goes through the property so Status and StatusString are raised; the online status
            // field below is cleared directly after its own cleanup.
            this.OnlineStatusError = null;

            if (this.OnlineStatus != null)
            {
                this.OnlineStatus.Cleanup();
                this.onlineStatus = null;
            }

            base.Cleanup();
        }

        /// <summary>
        /// This method will update online status and error view model with the given device status.
        /// </summary>
        /// <param name="runtimeStatus">Contains the runtime status of the node</param>
        internal void Update(DeploymentTorlerenRuntimeStatus runtimeStatus)
        {
            // DeviceStatus is assigned first because the view model updates below read it.
            this.DeviceStatus = runtimeStatus.Status;
            this.ActiveVersionName = runtimeStatus.ActiveProjectVersion;
            this.ActiveProjectToolTipText = runtimeStatus.ActiveProjectToolTipText;
            // Replaces the set of supported types reported by the runtime.
            this.supportedPackageTypes = new HashSet<string>(runtimeStatus.SupportedPackageTypes ?? Enumerable.Empty<string>(), StringComparer.Ordinal);

            // A Ready report clears an earlier failure, so the branch below shows the online view
            // unless the status itself is an error.
            if (this.DeviceStatus == DeploymentNodeStatus.Ready)
            {
                this.IsDeploymentFailed = false;
            }

            // A failed deployment keeps the error view even when the device status alone is not an
            // error.
            if (this.IsDeploymentFailed || this.DeviceStatus.IsInError())
            {
                UpdateOnlineStatusErrorViewModel();
            }
            else
            {
                UpdateOnlineStatusViewModel();
            }
        }

        /// <summary>
        /// Handle message to remove operation status view model for active item
        /// </summary>
        /// <param name="obj">Message containing with the operation id</param>
        private void HandleRemoveOperationStatusMessage(NotificationMessage<Guid> obj)
        {
            // Acts only on the removal message for this node's current operation, matched by its
            // Guid id.
            if (obj != null && 
                obj.Notification == RemoveOperationStatusNotification && 
                this.OnlineStatus != null &&
                this.OnlineStatus.OperationStatus != null && 
                obj.Content == this.OnlineStatus.OperationStatus.Id)
            {
                // A successful operation unchecks the node, which also updates the parent's check
                // state.
                if (this.OnlineStatus.OperationStatus.IsDeploymentSuccessful())
                {
                    this.IsDeploymentFailed = false;
                    this.IsChecked = false;
                }

                RemoteDeploymentStatus deploymentStatus = this.OnlineStatus.OperationStatus.GetRemoteDeploymentStatus();
                // A Terminated remote status does not count as a failure, so a terminated
                // operation goes to the else branch and clears the error view.
                if (!string.IsNullOrEmpty(this.OnlineStatus.DeployErrorMessage) && deploymentStatus != null && deploymentStatus.Status != DeploymentStatus.Terminated)
                {
                    this.IsDeploymentFailed = true;

                    if (this.OnlineStatusError == null)
                    {
                        // Get Torleren's actual Error Status
                        var deviceStatusEntity = DeploymentServiceManager.GetDeviceStatusEntityAsync(Id).Result.ReturnValue;
                        if (deviceStatusEntity != null)
                        {
                            var torlerenStatus = deviceStatusEntity.GetTorlerenRuntimeStatus();
                            this.OnlineStatusError = new DeployOnlineStatusErrorViewModel(Id, torlerenStatus.Status) { ErrorMessage = this.OnlineStatus.DeployErrorMessage };
                        }
                    }
                    else
                    {
                        // An existing error view model only has its message replaced, keeping its
                        // device status.
                        this.OnlineStatusError.ErrorMessage = this.OnlineStatus.DeployErrorMessage;
                    }
                }
                else
                {
                    this.OnlineStatusError = null;
                    UpdateOnlineStatusViewModel();
                }

                // Cleared last because every check above reads the operation status; afterwards
                // IsDeploying returns false.
                this.OnlineStatus.OperationStatus = null;
            }
        }

        /// <summary>
        /// Handle message to remove error view model for active item
        /// </summary>
        /// <param name="obj">Message containing with the nodeid</param>
        private void HandleRemoveErrorMessage(NotificationMessage<string> obj)
        {
            // Matched on the device id stored in the error view model, so the message has no
            // effect on a node without an error.
            if (this.OnlineStatusError != null &&
                obj != null && 
                obj.Notification == RemoveErrorNotification &&
                obj.Content == this.OnlineStatusError.DeviceId)
            {
                this.IsDeploymentFailed = false;
                this.OnlineStatusError = null;

                // Refreshes the online view with the current DeviceStatus once the error is gone,
                // since Status now falls back to it.
                UpdateOnlineStatusViewModel();
            }
        }

        /// <summary>
        /// This method will update or create online status error view model
        /// </summary>
        private void UpdateOnlineStatusErrorViewModel()
        {
            if (this.OnlineStatusError == null)
            {
                // Built from the current DeviceStatus; when the node's deployment failed, the
                // deploy error message from the online view is copied over.
                this.OnlineStatusError = new DeployOnlineStatusErrorViewModel(Id, DeviceStatus);
                if (IsDeploymentFailed)
                {
                    this.OnlineStatusError.ErrorMessage = this.OnlineStatus.DeployErrorMessage;
                }
            }
            else
            {
                // An error view model that already carries a message is left as it is; only one
                // without a message is refreshed with the new device status.
                if (string.IsNullOrEmpty(this.OnlineStatusError.ErrorMessage))
                {
                    this.OnlineStatusError.Update(DeviceStatus);
                }
            }
        }

        /// <summary>
        /// This method will update online status view model
        /// </summary>
        private void UpdateOnlineStatusViewModel()
        {
            // Called after the error view is cleared and from Update when the device is not in
            // error, so the online view always gets the latest DeviceStatus.
            this.OnlineStatus.Update(DeviceStatus);
        }
    }
}
