/*
 * Keeps one process-wide connection to the active deployment server, handles login and logout
 * against it, and runs browse and operate REST calls through HttpRequestHelper so that failures
 * come back as result objects. Initialize resolves the active server URL and installs clients that
 * hold no token. Login then swaps in clients that hold a token, and LoginStatusChanged fires on
 * every swap. Each entity read or created here goes into entityCache. Replace and delete calls
 * take the entity and its RowVersion only from that cache, so an entity has to be read or created
 * before it can be changed. Deploy and persist requests find or create a package instance and an
 * assignment for each device, and deploy then runs the deploy action on that assignment.
 */
namespace JaldeMex.ValraRio.Controls.Deployment
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Security;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web.Http;
    using ArchestrA.Identity;
    using Torleren.Platform.Logging;
    using Newtonsoft.Json;
    using JaldeMex.Asb.Core;
    using JaldeMex.Asb.Deployment.Core.Model;
    using JaldeMex.Asb.Web.BrowseV1;
    using JaldeMex.Asb.Web.CommonV1.Model;
    using JaldeMex.Asb.Web.OperateV1;
    using JaldeMex.ValraRio.Services;
    using JaldeMex.Common.DialogService;
    using JaldeMex.Common.ThrowHelper;
    using JaldeMex.Web.Http;
    using Resources = JaldeMex.ValraRio.Controls.Resources;

    /// <summary>
    /// All members are static, so restClients, entityCache and LoggedUserName are shared by every
    /// caller in the process.
    /// </summary>
    internal static class DeploymentServiceManager
    {
        /// <summary>
        /// Passed as the server name to every browse, operate and entity call made in this class.
        /// </summary>
        private const string DeploymentServerName = "DeploymentServer";

        /// <summary>
        /// Category used by every Logger.Write in this class.
        /// </summary>
        private const string LogCategory = "Deployment";

        /// <summary>
        /// Keyed by entity Id across all entity types. Reads and creates fill it, except for
        /// DeviceStatusEntity, and Logout empties it. It is the only source of the entity and
        /// RowVersion used by ReplaceEntityAsync and DeleteEntityAsync.
        /// </summary>
        private static readonly Dictionary<string, IEntity> entityCache = new Dictionary<string, IEntity>();

        /// <summary>
        /// Set at the end of Initialize. The credential path of Content.Create reads it to reach
        /// the token and secure web clients, so Initialize must run before Login.
        /// </summary>
        private static IAsbClientManager asbClientManager;

        /// <summary>
        /// The current token and clients. UpdateToken and GetToken replace it and dispose the old
        /// one. It is null until the first of them runs.
        /// </summary>
        private static RestClients restClients;

        /// <summary>
        /// Raised by OnLoginChanged after each token swap, on the thread that made the swap.
        /// </summary>
        public static event LoginStatusChangedEventHandler LoginStatusChanged;

        /// <summary>
        /// The categories that HttpRequestResultExtensions.GetConnectionState maps a request result
        /// to. AnalyzeErrorAndAdjustConnection uses them to pick its message and to decide whether
        /// to log out.
        /// </summary>
        public enum ConnectionState
        {
            /// <summary>
            /// Unknown.
            /// </summary>
            Unknown,

            /// <summary>
            /// Exception ocurred.
            /// </summary>
            Exception,

            /// <summary>
            /// Bad request.
            /// </summary>
            InternalError,

            /// <summary>
            /// Server is offline.
            /// </summary>
            Unreachable,

            /// <summary>
            /// Connection has succeeded but user has no permission. It can be Forbidden or NotFound.
            /// </summary>
            ConnectedButNoPermission,

            /// <summary>
            /// Connection has succeeded but user token is expired or user name is invalid.
            /// </summary>
            ConnectedButTokenExpired,

            /// <summary>
            /// Conditional request failed because database configuration is changed.
            /// </summary>
            ConditionError,

            /// <summary>
            /// Everything OK.
            /// </summary>
            Connected
        }

        /// <summary>
        /// Signature of LoginStatusChanged. The arguments carry the login state read right after
        /// the swap.
        /// </summary>
        public delegate void LoginStatusChangedEventHandler(LoginStatusChangedEventArgs e);

        /// <summary>
        /// Snapshot of IsLoginRequired and LoggedUserName taken when the event is raised.
        /// </summary>
        public class LoginStatusChangedEventArgs : EventArgs
        {
            /// <summary>
            /// True if login is required.
            /// </summary>
            public bool IsLoginRequired { get; set; }

            /// <summary>
            /// Logged in user name.
            /// </summary>
            public string LoggedUserName { get; set; }
        }

        /// <summary>
        /// Represents a package deployment request from Shell.
        /// </summary>
        public struct DeploymentRequest
        {
            /// <summary>
            /// Device ID.
            /// </summary>
            public string DeviceId;

            /// <summary>
            /// Package ID.
            /// </summary>
            public string PackageId;

            /// <summary>
            /// Package File ID.
            /// </summary>
            public string PackageFileId;

            /// <summary>
            /// Selected profile.
            /// </summary>
            public string ProfileName;

            /// <summary>
            /// Selected update method.
            /// </summary>
            public Torleren.PelnoVik.RuntimeManager.DeployRestartMode UpdateMethod;

            /// <summary>
            /// Device name.
            /// </summary>
            public string DeviceName;

            /// <summary>
            /// Package name.
            /// </summary>
            public string PackageName;

            /// <summary>
            /// Package version name.
            /// </summary>
            public string VersionName;
        }

        /// <summary>
        /// True whenever no token is held or its access token is empty, including before Initialize
        /// has run.
        /// </summary>
        public static bool IsLoginRequired
        {
            get { return !IsTokenAvailable; }
        }

        /// <summary>
        /// Set to the user name when GetToken gets a token, to empty when the token request yields
        /// none, and to null by UpdateToken.
        /// </summary>
        public static string LoggedUserName { get; private set; }

        /// <summary>
        /// Pairs the server URL the clients were built for with its token. Before any clients exist
        /// it yields an empty URL and a null token, so callers never get a null pair.
        /// </summary>
        private static KeyValuePair<string, ITokenResponse> TokenResponse
        {
            get
            {
                // Guards the first call, when neither Initialize nor Login has created clients
                // yet.
                if (restClients == null)
                {
                    return new KeyValuePair<string, ITokenResponse>(string.Empty, null);
                }

                return restClients.TokenResponse;
            }
        }

        /// <summary>
        /// Null before any clients exist, and also null inside clients built without credentials,
        /// because only the credential path of Content.Create sets the secure clients.
        /// </summary>
        private static IAsbSecureWebClient SecureBrowseClient
        {
            get { return restClients == null ? null : restClients.SecureBrowseClient; }
        }

        /// <summary>
        /// Follows the same null rules as SecureBrowseClient.
        /// </summary>
        private static IAsbSecureOperateWebClient SecureOperateClient
        {
            get { return restClients == null ? null : restClients.SecureOperateClient; }
        }

        /// <summary>
        /// Reads through TokenResponse, so a null restClients counts as no token.
        /// </summary>
        private static bool IsTokenAvailable
        {
            get { return !IsNullOrEmpty(TokenResponse.Value); }
        }

        /// <summary>
        /// Resolves the client manager and the active server URL, then rebuilds the clients only
        /// when needed. A held token for the same URL is kept as it is. A different URL or a
        /// missing token leads to Logout followed by UpdateToken for the new URL. With no active
        /// server, UpdateToken runs with the empty URL. The URL is returned, and it is empty when
        /// no server is active.
        /// </summary>
        public static async Task<string> Initialize(IServiceProvider serviceProvider)
        {
            ThrowHelper.ThrowIfArgumentNull(serviceProvider, "serviceProvider");

            IAsbClientManager clientManager = serviceProvider.GetService(typeof(IAsbClientManager)) as IAsbClientManager;
            // The manager is checked before any server lookup, so a provider without one fails
            // without touching the clients.
            if (clientManager == null)
            {
                throw new ArgumentException("ServiceProvider has no IAsbClientManager", "serviceProvider");
            }

            string activeServerUrl = await GetActiveDeploymentServerUrlAsync(serviceProvider);
            if (!string.IsNullOrWhiteSpace(activeServerUrl))
            {
                if (activeServerUrl != TokenResponse.Key || IsNullOrEmpty(TokenResponse.Value))
                {
                    // Logout clears entityCache, because cached entities and row versions belong
                    // to the previous server or session. Its reset for the old key is then
                    // replaced by UpdateToken for the new URL.
                    Logout();
                    UpdateToken(activeServerUrl);
                }
            }
            else
            {
                UpdateToken(activeServerUrl);
            }

            // Stored last. The path without credentials in UpdateToken does not need it, but a
            // later Login does.
            asbClientManager = clientManager;
            return activeServerUrl;
        }

        /// <summary>
        /// Turns a LoginGetToken result into a dialog result. A failed request gets its message
        /// from AnalyzeErrorAndAdjustConnection, which may also log the user out. A completed
        /// request that returned false, including a Forbidden response turned into false, reports
        /// an invalid user name or password.
        /// </summary>
        public static async Task<IDialogTaskResult> Login(string userName, SecureString securePwd)
        {
            HttpRequestHelper.HttpRequestResult<bool> result = await LoginGetToken(userName, securePwd);
            if (!result.Success)
            {
                string message = await AnalyzeErrorAndAdjustConnection(result, Resources.Login);
                return new DialogTaskResult(DialogTaskResultCode.Failed, message);
            }

            return result.ReturnValue
                ? new DialogTaskResult(DialogTaskResultCode.Success, null)
                : new DialogTaskResult(DialogTaskResultCode.Failed, Resources.InvalidUsernamePassword);
        }

        /// <summary>
        /// Runs GetToken inside TryHttpRequestAsync. A Forbidden response is treated as a rejected
        /// login: its exception is cleared and the return value forced to false, so callers see
        /// false rather than a connection fault.
        /// </summary>
        public static async Task<HttpRequestHelper.HttpRequestResult<bool>> LoginGetToken(string userName, SecureString securePwd)
        {
            HttpRequestHelper.HttpRequestResult<bool> result = await HttpRequestHelper.TryHttpRequestAsync<bool>(async () =>
            {
                // The password is disposed once GetToken finishes, whether it succeeded or threw,
                // so the caller's SecureString cannot be used after this call.
                using (securePwd)
                {
                    return await GetToken(userName, securePwd);
                }
            });

            if (result.ResponseCode == HttpStatusCode.Forbidden)
            {
                result.Exception = null;
                result.ReturnValue = false;
            }

            return result;
        }

        /// <summary>
        /// Swaps in clients without a token for the same server URL, which raises
        /// LoginStatusChanged. It then clears entityCache, so no entity or row version from the
        /// ended session feeds later replace or delete calls.
        /// </summary>
        public static void Logout()
        {
            UpdateToken(TokenResponse.Key);
            entityCache.Clear();
        }

        /// <summary>
        /// Probes the server by reading every GroupEntity through the system-access browse client.
        /// Without a token it fails at once with Unauthorized and makes no network call. A
        /// successful probe also refreshes the cached groups.
        /// </summary>
        public static async Task<HttpRequestHelper.HttpRequestResult> TestServerConnection()
        {
            return await HttpRequestHelper.TryHttpRequestAsync<bool>(async () =>
            {
                if (IsLoginRequired)
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                await ReadEntitiesAsync<GroupEntity>(SecureBrowseClient.SystemAccess);
                return true;
            });
        }

        /// <summary>
        /// Turns a request result into a user message, and logs the user out for permission or
        /// expiry states. A bool result that is false and has no exception gets only the generic
        /// problem message. Any other result needs an exception, and its connection state picks the
        /// message. A ConnectedButNoPermission state is checked again with TestServerConnection to
        /// tell a refused action apart from a session that is no longer valid.
        /// </summary>
        public static async Task<string> AnalyzeErrorAndAdjustConnection(this HttpRequestHelper.HttpRequestResult httpResult, string actionName)
        {
            ThrowHelper.ThrowIfArgumentNull(httpResult, "httpResult");
            ThrowHelper.ThrowIfArgumentNull(actionName, "actionName");

            Exception exception = httpResult.Exception;
            string notificationMessage;
            HttpRequestHelper.HttpRequestResult<bool> boolResult = httpResult as HttpRequestHelper.HttpRequestResult<bool>;
            // False with no exception means the call ran but did not report success, so there is
            // nothing to classify beyond the action name.
            if (boolResult != null && !boolResult.ReturnValue && exception == null)
            {
                notificationMessage = string.Format(Resources.DeploymentServiceManager_ProblemOccurred, actionName);
            }
            else
            {
                // Every remaining path reads the exception to classify or display it, so a missing
                // one is rejected here.
                ThrowHelper.ThrowIfArgumentNull(httpResult.Exception, "httpResult.Exception");

                ConnectionState state = HttpRequestResultExtensions.GetConnectionState(httpResult);
                if (state == ConnectionState.ConnectedButNoPermission)
                {
                    // The probe uses system access with the current token, and its state replaces
                    // the original one. If the probe connects, the token is still accepted and
                    // only the requested action was denied.
                    HttpRequestHelper.HttpRequestResult testResult = await TestServerConnection();
                    state = HttpRequestResultExtensions.GetConnectionState(testResult);
                    if (state == ConnectionState.Exception)
                    {
                        // When the probe fails with a plain exception, that exception is reported.
                        // The original one is used if the probe carried none.
                        exception = testResult.Exception ?? httpResult.Exception;
                    }
                }

                switch (state)
                {
                    // Reached when the probe succeeds. The session is kept and the user is told to
                    // ask an administrator for permission.
                    case ConnectionState.Connected:
                        notificationMessage = Resources.DeploymentServiceManager_NoPermission + Environment.NewLine + Environment.NewLine + Resources.DeploymentServiceManager_ContactAdministrator;
                        break;
                    // The system-access probe was refused as well, so the session is dropped.
                    case ConnectionState.ConnectedButNoPermission:
                        notificationMessage = Resources.DeploymentServiceManager_NoPermissionAndLoggedOut + Environment.NewLine + Environment.NewLine + Resources.DeploymentServiceManager_ContactAdministrator;
                        Logout();
                        break;
                    // Logging out discards the stale token, so IsLoginRequired becomes true.
                    case ConnectionState.ConnectedButTokenExpired:
                        notificationMessage = Resources.DeploymentServiceManager_TokenExpired;
                        Logout();
                        break;
                    case ConnectionState.Unreachable:
                        notificationMessage = string.Format(Resources.DeploymentServiceManager_ProblemOccurred, actionName) + Environment.NewLine + Environment.NewLine + Resources.DeploymentServiceManager_ServerUnreachable;
                        break;
                    case ConnectionState.InternalError:
                        notificationMessage = string.Format(Resources.DeploymentServiceManager_ProblemOccurred, actionName) + Environment.NewLine + Environment.NewLine + Resources.Deployment_The_requested_action_is_not_appropriate_to_this_occasion_or_database_is_corrupted;
                        break;
                    case ConnectionState.ConditionError:
                        notificationMessage = string.Format(Resources.DeploymentServiceManager_ProblemOccurred, actionName) + Environment.NewLine + Environment.NewLine + Resources.Deployment_item_updated_in_database;
                        break;
                    // Covers Unknown and Exception. A TaskCanceledException is shown as a timeout.
                    // Any other exception shows its display message under the generic problem
                    // line.
                    default:
                        if (exception is TaskCanceledException)
                        {
                            notificationMessage = Resources.DeploymentServiceManager_TimedOut;
                        }
                        else
                        {
                            notificationMessage = string.Format(Resources.DeploymentServiceManager_ProblemOccurred, actionName) + Environment.NewLine + Environment.NewLine + exception.GetDisplayMessage();
                        }

                        break;
                }
            }

            // Written at Information level for every outcome, including the ones that logged the
            // user out.
            Logger.Write(string.Format("AnalyzeErrorAndAdjustConnection(), actionName={0}, notificationMessage={1}", actionName, notificationMessage), 0, TraceEventType.Information, LogCategory);
            return notificationMessage;
        }

        /// <summary>
        /// Appends to the caller's lists every entity type the computers view needs, in a fixed
        /// order of system-access reads, and each read also refreshes entityCache. The lists are
        /// not cleared first. A failure partway through leaves the lists that were already read
        /// filled.
        /// </summary>
        public static async Task<HttpRequestHelper.HttpRequestResult> LoadComputerEntitiesAsync(
            List<PackageEntity> packageEntities,
            List<PackageFileEntity> packageFileEntities,
            List<PackageInstanceEntity> packageInstanceEntities,
            List<AssignmentEntity> assignmentEntities,
            List<GroupEntity> groupEntities,
            List<DeviceEntity> deviceEntities,
            List<DeviceStatusEntity> deviceStatusEntities,
            List<OperationStatus> operationStatuses)
        {
            return await HttpRequestHelper.TryHttpRequestAsync<bool>(async () =>
            {
                packageEntities.AddRange((await ReadEntitiesAsync<PackageEntity>(SecureBrowseClient.SystemAccess)).Results);
                packageFileEntities.AddRange((await ReadEntitiesAsync<PackageFileEntity>(SecureBrowseClient.SystemAccess)).Results);
                packageInstanceEntities.AddRange((await ReadEntitiesAsync<PackageInstanceEntity>(SecureBrowseClient.SystemAccess)).Results);
                assignmentEntities.AddRange((await ReadEntitiesAsync<AssignmentEntity>(SecureBrowseClient.SystemAccess)).Results);
                groupEntities.AddRange((await ReadEntitiesAsync<GroupEntity>(SecureBrowseClient.SystemAccess)).Results);
                deviceEntities.AddRange((await ReadEntitiesAsync<DeviceEntity>(SecureBrowseClient.SystemAccess)).Results);
                deviceStatusEntities.AddRange((await ReadEntitiesAsync<DeviceStatusEntity>(SecureBrowseClient.SystemAccess)).Results);

                // Operations are read straight from the operate client and do not pass through
                // entityCache.
                PagedCollection<OperationStatus> operations = await ((IOperateClient)SecureOperateClient.SystemAccess).GetOperationsAsync(DeploymentServerName);
                // Only operations whose deployment is not completed are kept, newest submission
                // first. Example: operations submitted at times 5 (completed), 9 and 7 give the
                // order 9, 7.
                operationStatuses.AddRange(operations.Results
                    .Where(x => !OperationStatusExtensions.IsDeploymentCompleted(x))
                    .OrderByDescending(x => x.SubmittedTime));
                return true;
            });
        }

        /// <summary>
        /// Wraps DeployAndGetStatusAsync, so an exception thrown there, such as a missing package
        /// instance or assignment, is captured in the returned result. The value maps each device
        /// Id to the status of its deploy operation.
        /// </summary>
        public static async Task<HttpRequestHelper.HttpRequestResult<Dictionary<string, OperationStatus>>> DeployAsync(IEnumerable<DeploymentRequest> requests)
        {
            return await HttpRequestHelper.TryHttpRequestAsync<Dictionary<string, OperationStatus>>(() => DeployAndGetStatusAsync(requests));
        }

        /// <summary>
        /// Creates assignments without deploying them. The value maps each device Id to whether its
        /// new assignment was created.
        /// </summary>
        public static async Task<HttpRequestHelper.HttpRequestResult<Dictionary<string, bool>>> PersistAsync(IEnumerable<DeploymentRequest> requests)
        {
            return await HttpRequestHelper.TryHttpRequestAsync<Dictionary<string, bool>>(() => PersistAndGetStatusAsync(requests));
        }

        /// <summary>
        /// Appends all device statuses to the list. They are not put into entityCache, because
        /// AddToEntityCache skips this type.
        /// </summary>
        public static async Task<HttpRequestHelper.HttpRequestResult> LoadLatestDeviceStatusesAsnyc(List<DeviceStatusEntity> deviceStatusEntities)
        {
            return await HttpRequestHelper.TryHttpRequestAsync<bool>(async () =>
            {
                deviceStatusEntities.AddRange((await ReadEntitiesAsync<DeviceStatusEntity>(SecureBrowseClient.SystemAccess)).Results);
                return true;
            });
        }

        /// <summary>
        /// The device Id is passed as the entity Id of the status record.
        /// </summary>
        public static async Task<HttpRequestHelper.HttpRequestResult<DeviceStatusEntity>> GetDeviceStatusEntityAsync(string deviceId)
        {
            return await HttpRequestHelper.TryHttpRequestAsync<DeviceStatusEntity>(() => ReadEntityAsync<DeviceStatusEntity>(SecureBrowseClient.SystemAccess, deviceId));
        }

        /// <summary>
        /// Renames a cached group through the user-access client. The group must already be in
        /// entityCache from an earlier read, otherwise ReplaceEntityAsync returns false without
        /// sending a request. The call expects the value true, and Forbidden is passed to the
        /// wrapper as well.
        /// </summary>
        public static async Task<HttpRequestHelper.HttpRequestResult<bool>> RenameGroupAsync(string groupId, string oldItemName, string newItemName)
        {
            return await HttpRequestHelper.TryHttpRequestAsyncAndExpectValue<bool>(
                () => ReplaceEntityAsync<GroupEntity>(SecureBrowseClient.UserAccess, groupId, g =>
                {
                    // Compared ignoring case, so renaming "Line A" to "line a" counts as unchanged
                    // and throws NotModified before any request is sent.
                    if (string.Compare(g.Name, newItemName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        throw new HttpResponseException(HttpStatusCode.NotModified);
                    }

                    g.Name = newItemName;
                }),
                true,
                HttpStatusCode.Forbidden);
        }

        /// <summary>
        /// Works like RenameGroupAsync, for a cached device's description. Example: changing "Pump"
        /// to "PUMP" throws NotModified and sends nothing.
        /// </summary>
        public static async Task<HttpRequestHelper.HttpRequestResult<bool>> UpdateDeviceDescriptionAsync(string deviceId, string description)
        {
            return await HttpRequestHelper.TryHttpRequestAsyncAndExpectValue<bool>(
                () => ReplaceEntityAsync<DeviceEntity>(SecureBrowseClient.UserAccess, deviceId, d =>
                {
                    if (string.Compare(d.Description, description, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        throw new HttpResponseException(HttpStatusCode.NotModified);
                    }

                    d.Description = description;
                }),
                true,
                HttpStatusCode.Forbidden);
        }

        /// <summary>
        /// Deletes a cached device and copies the outcome into a new bool result. On failure, the
        /// exception and response code carry over with false. On success the value is true.
        /// </summary>
        public static async Task<HttpRequestHelper.HttpRequestResult<bool>> RemoveComputerAsync(string deviceId)
        {
            HttpRequestHelper.HttpRequestResult<bool> deleteResult = await DeleteEntityAsync<DeviceEntity>(deviceId);

            HttpRequestHelper.HttpRequestResult<bool> result;
            if (!deleteResult.Success)
            {
                result = new HttpRequestHelper.HttpRequestResult<bool>(false);
                result.Exception = deleteResult.Exception;
                result.ResponseCode = deleteResult.ResponseCode;
            }
            else
            {
                result = new HttpRequestHelper.HttpRequestResult<bool>(true);
            }

            return result;
        }

        /// <summary>
        /// Creates a group with only its name set. The entity the server returns is cached when it
        /// has an Id, and it is returned in the result.
        /// </summary>
        public static async Task<HttpRequestHelper.HttpRequestResult<GroupEntity>> AddGroupAsync(string groupName)
        {
            return await HttpRequestHelper.TryHttpRequestAsync<GroupEntity>(
                () => CreateEntityAsync(SecureBrowseClient.UserAccess, new GroupEntity { Name = groupName }));
        }

        /// <summary>
        /// Sends an empty request through the user-access client. The result shows only whether
        /// that call succeeded.
        /// </summary>
        public static async Task<HttpRequestHelper.HttpRequestResult<bool>> UserAccessNoOpAsync()
        {
            return await HttpRequestHelper.TryHttpRequestAsync<bool>(() => SecureBrowseClient.UserAccess.EmptyRequest());
        }

        /// <summary>
        /// Moves a cached device to a group by replacing its GroupId. Unlike the rename, an
        /// unchanged value is still sent.
        /// </summary>
        public static async Task<HttpRequestHelper.HttpRequestResult> SetGroupIdOnDeviceAsync(string deviceEntityId, string groupId)
        {
            return await HttpRequestHelper.TryHttpRequestAsyncAndExpectValue<bool>(
                () => ReplaceEntityAsync<DeviceEntity>(SecureBrowseClient.UserAccess, deviceEntityId, d =>
                {
                    d.GroupId = groupId;
                }),
                true,
                HttpStatusCode.Forbidden);
        }

        /// <summary>
        /// Polls one operation with system access. The status argument only supplies the operation
        /// Id.
        /// </summary>
        public static async Task<HttpRequestHelper.HttpRequestResult<OperationStatus>> GetOperationStatusAsync(OperationStatus status)
        {
            return await HttpRequestHelper.TryHttpRequestAsync<OperationStatus>(
                () => ((IOperateClient)SecureOperateClient.SystemAccess).GetOperationStatusAsync(DeploymentServerName, status.Id));
        }

        /// <summary>
        /// Cancels through the user-access client, while the status poll uses system access.
        /// </summary>
        public static async Task<HttpRequestHelper.HttpRequestResult<bool>> CancelOperationAsync(OperationStatus status)
        {
            return await HttpRequestHelper.TryHttpRequestAsyncAndExpectValue<bool>(
                () => ((IOperateClient)SecureOperateClient.UserAccess).CancelOperationAsync(DeploymentServerName, status.Id),
                true,
                HttpStatusCode.Forbidden);
        }

        /// <summary>
        /// Appends all packages and package files to the lists and caches both.
        /// </summary>
        public static async Task<HttpRequestHelper.HttpRequestResult> LoadVersionEntitiesAsync(List<PackageEntity> packageEntities, List<PackageFileEntity> packageFileEntities)
        {
            return await HttpRequestHelper.TryHttpRequestAsync<bool>(async () =>
            {
                packageEntities.AddRange((await ReadEntitiesAsync<PackageEntity>(SecureBrowseClient.SystemAccess)).Results);
                packageFileEntities.AddRange((await ReadEntitiesAsync<PackageFileEntity>(SecureBrowseClient.SystemAccess)).Results);
                return true;
            });
        }

        /// <summary>
        /// Uploads the file at packagePath through the given client as a package file entity. It
        /// then creates a package instance with default settings for the package the server
        /// returned. The file stream stays open until both calls finish. A null instance throws,
        /// and the wrapper reports that as a failure. The uploaded file entity is not removed when
        /// this happens.
        /// </summary>
        public static async Task<HttpRequestHelper.HttpRequestResult> UploadPackageAsync(string packagePath, IAsbWebClient browseClient)
        {
            return await HttpRequestHelper.TryHttpRequestAsync<PackageFileEntity>(async () =>
            {
                using (FileStream fileStream = File.OpenRead(packagePath))
                {
                    // Called directly on the library rather than through the local
                    // CreateEntityAsync, so the new file entity is not put into entityCache.
                    PackageFileEntity packageFileEntity = await AsbWebClientExtensions.CreateFileEntityAsync<PackageFileEntity>(
                        browseClient,
                        DeploymentServerName,
                        "Asb.Deployment.PackageFileEntity",
                        fileStream,
                        Path.GetFileName(packagePath),
                        (IProgress<int>)null,
                        CancellationToken.None);

                    // Blob holds the instance's settings as JSON: an empty profile name and a
                    // fixed update method value.
                    PackageInstanceEntity packageInstance = new PackageInstanceEntity
                    {
                        Package = packageFileEntity.Package,
                        PackageId = packageFileEntity.PackageId,
                        Blob = JsonConvert.SerializeObject(new { UpdateMethod = 1, ProfileName = string.Empty })
                    };

                    // Goes through the local CreateEntityAsync, so the created instance is cached
                    // when it has an Id.
                    packageInstance = await CreateEntityAsync(browseClient, packageInstance);
                    if (packageInstance == null)
                    {
                        throw new InvalidOperationException(string.Format("UploadPackageAsync() packageInstance creation failed: packageId {0}", packageFileEntity.PackageId));
                    }

                    return packageFileEntity;
                }
            });
        }

        /// <summary>
        /// Public wrapper that deletes through the user-access client. It returns false without a
        /// request when the Id is not cached as TEntity.
        /// </summary>
        public static async Task<HttpRequestHelper.HttpRequestResult<bool>> DeleteEntityAsync<TEntity>(string entityId)
            where TEntity : class, IEntity
        {
            return await HttpRequestHelper.TryHttpRequestAsyncAndExpectValue<bool>(
                () => DeleteEntityAsync<TEntity>(SecureBrowseClient.UserAccess, entityId),
                true,
                HttpStatusCode.Forbidden);
        }

        /// <summary>
        /// Returns a new handle on the current shared content, which the caller owns and disposes.
        /// restClients must already be set, by Initialize or Login.
        /// </summary>
        public static RestClients ClonedRestClients()
        {
            return restClients.Clone();
        }

        /// <summary>
        /// Reads the public EntityTypeName field of the type by reflection and returns its constant
        /// value. The field must be a const string, and a type without the field yields null.
        /// </summary>
        private static string GetEntityTypeName(this Type entityType)
        {
            FieldInfo field = entityType.GetField("EntityTypeName");
            if (field == null)
            {
                return null;
            }

            return field.GetRawConstantValue() as string;
        }

        /// <summary>
        /// Same lookup, using the runtime type of the entity.
        /// </summary>
        private static string GetEntityTypeName(this IEntity entity)
        {
            return GetEntityTypeName(entity.GetType());
        }

        /// <summary>
        /// Creates the entity through the library. The returned entity is cached only when it has a
        /// non-empty Id, so a result without an Id comes back uncached.
        /// </summary>
        private static async Task<TEntity> CreateEntityAsync<TEntity>(this IAsbWebClient client, TEntity entity)
            where TEntity : class, IEntity
        {
            TEntity createdEntity = await AsbWebClientExtensions.CreateEntityAsync<TEntity>(client, DeploymentServerName, GetEntityTypeName(typeof(TEntity)), entity);
            if (createdEntity != null && !string.IsNullOrEmpty(createdEntity.Id))
            {
                AddToEntityCache(createdEntity);
            }

            return createdEntity;
        }

        /// <summary>
        /// Deletes only entities that are cached as TEntity, sending the cached RowVersion with the
        /// request. An Id that is missing from the cache, or cached as another type, returns false
        /// without a request. Example: an Id cached as a GroupEntity but deleted as a DeviceEntity
        /// returns false. A successful delete also removes the entry from the cache.
        /// </summary>
        private static async Task<bool> DeleteEntityAsync<TEntity>(this IAsbWebClient client, string entityId)
            where TEntity : class, IEntity
        {
            IEntity cachedEntity;
            bool deleted = entityCache.TryGetValue(entityId, out cachedEntity) && cachedEntity is TEntity;
            if (deleted)
            {
                deleted = await AsbWebClientExtensions.DeleteEntityAsync(client, DeploymentServerName, GetEntityTypeName(typeof(TEntity)), entityId, cachedEntity.RowVersion);
            }

            if (deleted)
            {
                entityCache.Remove(entityId);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads every entity of the type and caches each result. A later entry with the same Id
        /// overwrites an earlier one.
        /// </summary>
        private static async Task<PagedCollection<TEntity>> ReadEntitiesAsync<TEntity>(this IAsbWebClient client)
            where TEntity : class, IEntity
        {
            PagedCollection<TEntity> entities = await AsbWebClientExtensions.ReadEntitiesAsync<TEntity>(client, DeploymentServerName, GetEntityTypeName(typeof(TEntity)));
            if (entities != null && entities.Results != null)
            {
                foreach (TEntity entity in entities.Results)
                {
                    AddToEntityCache(entity);
                }
            }

            return entities;
        }

        /// <summary>
        /// Same as the read above with filter options, so only the filtered results are cached.
        /// </summary>
        private static async Task<PagedCollection<TEntity>> ReadEntitiesAsync<TEntity>(this IAsbWebClient client, IFilterOptions filterOptions)
            where TEntity : class, IEntity
        {
            PagedCollection<TEntity> entities = await AsbWebClientExtensions.ReadEntitiesAsync<TEntity>(client, DeploymentServerName, GetEntityTypeName(typeof(TEntity)), filterOptions);
            if (entities != null && entities.Results != null)
            {
                foreach (TEntity entity in entities.Results)
                {
                    AddToEntityCache(entity);
                }
            }

            return entities;
        }

        /// <summary>
        /// Reads one entity by Id and caches it when the server returns one.
        /// </summary>
        private static async Task<TEntity> ReadEntityAsync<TEntity>(this IAsbWebClient client, string entityId)
            where TEntity : class, IEntity
        {
            TEntity entity = await AsbWebClientExtensions.ReadEntityAsync<TEntity>(client, DeploymentServerName, GetEntityTypeName(typeof(TEntity)), entityId);
            if (entity != null)
            {
                AddToEntityCache(entity);
            }

            return entity;
        }

        /// <summary>
        /// Returns false without a request when the Id is not cached or is cached as another type.
        /// Otherwise it applies the action to the cached instance and sends the whole entity. An
        /// exception thrown by the action, such as NotModified, ends the call before any request is
        /// made.
        /// </summary>
        private static async Task<bool> ReplaceEntityAsync<TEntity>(this IAsbWebClient client, string entityId, Action<TEntity> modificationAction)
            where TEntity : class, IEntity
        {
            IEntity cachedEntity;
            if (!entityCache.TryGetValue(entityId, out cachedEntity))
            {
                return false;
            }

            TEntity entity = cachedEntity as TEntity;
            if (entity == null)
            {
                return false;
            }

            // The action edits the cached instance itself, so the change is in entityCache before
            // the server answers, and it stays there whatever the answer is.
            modificationAction(entity);
            return await AsbWebClientExtensions.ReplaceEntityAsync<TEntity>(client, DeploymentServerName, GetEntityTypeName(typeof(TEntity)), entityId, entity);
        }

        /// <summary>
        /// A null token, or a token whose access token converts to an empty string, both count as
        /// no token.
        /// </summary>
        private static bool IsNullOrEmpty(this ITokenResponse token)
        {
            return token == null || string.IsNullOrEmpty(token.AccessToken.ToUnsecureString());
        }

        private static async Task<string> GetActiveDeploymentServerUrlAsync(IServiceProvider serviceProvider)
        {
            string url = string.Empty;
            await Task.Run(() =>
            {
                var servers = ActiveServerHelper.GetDeploymentServerViewModel((IAsbClientManager)serviceProvider.GetService(typeof(IAsbClientManager)));
                DeploymentServerViewModel activeServer = ActiveServerHelper.TryApplyActiveServer(servers).FirstOrDefault(srv => srv.IsActive);
                url = activeServer != null ? string.Format("https://{0}:{1}", activeServer.Address, activeServer.Port) : string.Empty;
            });

            return url;
        }

        /// <summary>
        /// Returns true at once when a token is already held, without using the credentials, and
        /// false for an empty user name. Otherwise it builds new clients with the client credential
        /// and the user's credential. It records the user name when a token came back, raises
        /// LoginStatusChanged, and returns whether a token is now held.
        /// </summary>
        private static async Task<bool> GetToken(string userName, SecureString securePwd)
        {
            if (IsTokenAvailable)
            {
                return true;
            }

            if (string.IsNullOrEmpty(userName))
            {
                return false;
            }

            // The server URL comes from the current clients' key, so Initialize must have set it.
            // Before that the key is empty.
            string activeServerUrl = TokenResponse.Key;
            RestClients oldRestClients = restClients;
            restClients = await RestClients.Create(
                activeServerUrl,
                new NetworkCredential("YOUR_CLIENT_ID", "YOUR_CLIENT_SECRET"),
                new NetworkCredential(userName, securePwd));
            // The old clients stay in place until the new ones are assigned, and are disposed only
            // then. If creation throws, restClients is left unchanged and still usable.
            if (oldRestClients != null)
            {
                oldRestClients.Dispose();
            }

            LoggedUserName = !IsNullOrEmpty(TokenResponse.Value) ? userName : string.Empty;
            OnLoginChanged();
            return !IsNullOrEmpty(TokenResponse.Value);
        }

        /// <summary>
        /// Copies the event to a local, so a handler removed on another thread between the check
        /// and the call does not lead to a call on null.
        /// </summary>
        private static void OnLoginChanged()
        {
            LoginStatusChangedEventHandler handler = LoginStatusChanged;
            if (handler != null)
            {
                handler(new LoginStatusChangedEventArgs { IsLoginRequired = IsLoginRequired, LoggedUserName = LoggedUserName });
            }
        }

        /// <summary>
        /// Clears the user name, disposes the current clients and installs clients that carry only
        /// the server URL and no token. It then raises LoginStatusChanged with IsLoginRequired
        /// true.
        /// </summary>
        private static void UpdateToken(string activeServerUrl)
        {
            LoggedUserName = null;
            if (restClients != null)
            {
                restClients.Dispose();
            }

            restClients = RestClients.Create(activeServerUrl);
            OnLoginChanged();
        }

        /// <summary>
        /// Handles each request in order. It finds a package instance that matches the package Id,
        /// profile name and update method, persisting the request and searching again when there is
        /// none. It then does the same for the assignment that ties the device, package file and
        /// instance together. If either is still missing, it throws and stops the loop. Otherwise
        /// it runs the deploy action on the assignment with user access and records the status by
        /// device Id, so a later request for the same device overwrites the earlier entry.
        /// </summary>
        private static async Task<Dictionary<string, OperationStatus>> DeployAndGetStatusAsync(IEnumerable<DeploymentRequest> requests)
        {
            // The operate client is read once before the loop. The browse reads below go through
            // SecureBrowseClient on each use.
            IAsbSecureOperateWebClient secureOperateClient = SecureOperateClient;
            Dictionary<string, OperationStatus> deploymentResults = new Dictionary<string, OperationStatus>();

            foreach (DeploymentRequest request in requests)
            {
                string packageId = request.PackageId;
                string selectedProfileName = request.ProfileName;
                Torleren.PelnoVik.RuntimeManager.DeployRestartMode selectedUpdateMethod = request.UpdateMethod;
                string packageFileId = request.PackageFileId;
                string deviceId = request.DeviceId;

                // Every instance is read again for each request, which also refreshes the cached
                // row versions.
                PagedCollection<PackageInstanceEntity> packageInstances = await ReadEntitiesAsync<PackageInstanceEntity>(SecureBrowseClient.SystemAccess);
                PackageInstanceEntity packageInstanceEntity = packageInstances.Results.FirstOrDefault(
                    pie => PackageInstanceEntityExtensions.IsMatching(pie, packageId, selectedProfileName, selectedUpdateMethod));
                if (packageInstanceEntity == null)
                {
                    // Persisting also deletes the device's other assignments, as described for
                    // PersistAndGetStatusAsync.
                    await PersistAndGetStatusAsync(new[] { request });
                    packageInstances = await ReadEntitiesAsync<PackageInstanceEntity>(SecureBrowseClient.SystemAccess);
                    packageInstanceEntity = packageInstances.Results.FirstOrDefault(
                        pie => PackageInstanceEntityExtensions.IsMatching(pie, packageId, selectedProfileName, selectedUpdateMethod));
                }

                if (packageInstanceEntity == null)
                {
                    throw new InvalidOperationException(string.Format(
                        "DeployAndGetStatusAsync() packageInstance find failed: deviceId {0} packageFileId {1} selectedProfileName {2} selectedUpdateMethod {3}",
                        deviceId,
                        packageFileId,
                        selectedProfileName,
                        selectedUpdateMethod));
                }

                // An assignment counts only when device, package file and the instance found above
                // all match.
                PagedCollection<AssignmentEntity> assignments = await ReadEntitiesAsync<AssignmentEntity>(SecureBrowseClient.SystemAccess);
                AssignmentEntity assignmentEntity = assignments.Results.FirstOrDefault(
                    ae => ae.DeviceId == deviceId && ae.PackageFileId == packageFileId && ae.PackageInstanceId == packageInstanceEntity.Id);
                if (assignmentEntity == null)
                {
                    await PersistAndGetStatusAsync(new[] { request });
                    assignments = await ReadEntitiesAsync<AssignmentEntity>(SecureBrowseClient.SystemAccess);
                    assignmentEntity = assignments.Results.FirstOrDefault(
                        ae => ae.DeviceId == deviceId && ae.PackageFileId == packageFileId && ae.PackageInstanceId == packageInstanceEntity.Id);
                }

                if (assignmentEntity == null)
                {
                    throw new InvalidOperationException(string.Format(
                        "DeployAndGetStatusAsync() assignment find failed: deviceId {0} packageFileId {1} packageInstanceId {2}",
                        deviceId,
                        packageFileId,
                        packageInstanceEntity.Id));
                }

                Logger.Write(
                    string.Format(
                        "DeployAndGetStatusAsync(), DeviceName={0}, PackageName={1}, Version={2}, Profile={3}, Mode={4}",
                        request.DeviceName,
                        request.PackageName,
                        request.VersionName,
                        request.ProfileName,
                        request.UpdateMethod),
                    0,
                    TraceEventType.Information,
                    LogCategory);

                // The deploy action runs on the assignment, named by entity type and Id, with no
                // arguments.
                OperationStatus status = await ((IBrowseOperateClient)secureOperateClient.UserAccess).ExecuteActionAsync(
                    DeploymentServerName,
                    "Asb.Deployment.AssignmentEntity",
                    assignmentEntity.Id,
                    "Asb.Deployment.DeployAssignment",
                    (IReadOnlyCollection<object>)null);
                deploymentResults[deviceId] = status;
            }

            return deploymentResults;
        }

        /// <summary>
        /// Handles each request in order. It reuses a matching package instance or creates one that
        /// stores the profile and method in its blob. It then creates a new assignment for the
        /// device, package file and instance. When that succeeds, every assignment the device had
        /// before the creation is deleted. A failed creation is logged, nothing is deleted, and the
        /// device maps to false. Example: device D has assignments A1 and A2, and a new A3 is
        /// created, so A1 and A2 are deleted and D keeps only A3.
        /// </summary>
        private static async Task<Dictionary<string, bool>> PersistAndGetStatusAsync(IEnumerable<DeploymentRequest> requests)
        {
            Dictionary<string, bool> deploymentResults = new Dictionary<string, bool>();

            foreach (DeploymentRequest request in requests)
            {
                string packageId = request.PackageId;
                string selectedProfileName = request.ProfileName;
                Torleren.PelnoVik.RuntimeManager.DeployRestartMode selectedUpdateMethod = request.UpdateMethod;
                string packageFileId = request.PackageFileId;
                string deviceId = request.DeviceId;

                PagedCollection<PackageInstanceEntity> packageInstances = await ReadEntitiesAsync<PackageInstanceEntity>(SecureBrowseClient.SystemAccess);
                PackageInstanceEntity packageInstanceEntity = packageInstances.Results.FirstOrDefault(
                    pie => PackageInstanceEntityExtensions.IsMatching(pie, packageId, selectedProfileName, selectedUpdateMethod));
                if (packageInstanceEntity == null)
                {
                    // The method is kept under the key that IsMatching and GetDeployRestartMode read.
                    packageInstanceEntity = new PackageInstanceEntity
                    {
                        PackageId = packageId,
                        Blob = JsonConvert.SerializeObject(new { DeployRestartMode = selectedUpdateMethod, ProfileName = selectedProfileName })
                    };
                    packageInstanceEntity = await CreateEntityAsync(SecureBrowseClient.UserAccess, packageInstanceEntity);
                    // A failed instance creation throws, which ends the loop after earlier devices
                    // have already been persisted.
                    if (packageInstanceEntity == null)
                    {
                        throw new InvalidOperationException(string.Format(
                            "PersistAndGetStatusAsync() packageInstance creation failed: deviceId {0} packageFileId {1} selectedProfileName {2} selectedUpdateMethod {3}",
                            deviceId,
                            packageFileId,
                            selectedProfileName,
                            selectedUpdateMethod));
                    }
                }

                PagedCollection<AssignmentEntity> assignments = await ReadEntitiesAsync<AssignmentEntity>(SecureBrowseClient.SystemAccess);
                // Taken before the new assignment is created, so the new one is never among those
                // deleted.
                AssignmentEntity[] existingAssignmentEntities = assignments.Results.Where(ae => ae.DeviceId == deviceId).ToArray();

                AssignmentEntity assignmentEntity = new AssignmentEntity
                {
                    DeviceId = deviceId,
                    PackageFileId = packageFileId,
                    PackageInstanceId = packageInstanceEntity.Id
                };
                assignmentEntity = await CreateEntityAsync(SecureBrowseClient.UserAccess, assignmentEntity);
                if (assignmentEntity == null)
                {
                    Logger.Write(
                        string.Format(
                            "PersistAndGetStatusAsync() assignment creation failed: deviceId {0} packageFileId {1} packageInstanceId {2}",
                            deviceId,
                            packageFileId,
                            packageInstanceEntity.Id),
                        0,
                        TraceEventType.Information,
                        LogCategory);
                }
                else
                {
                    foreach (AssignmentEntity existingAssignmentEntity in existingAssignmentEntities)
                    {
                        // The read above cached these assignments, so the delete sends the row
                        // versions from that read. A failed deletion is logged and the loop goes
                        // on.
                        bool deleted = await DeleteEntityAsync<AssignmentEntity>(SecureBrowseClient.UserAccess, existingAssignmentEntity.Id);
                        if (!deleted)
                        {
                            Logger.Write(
                                string.Format(
                                    "PersistAndGetStatusAsync() assignment deletion failed: deviceId {0} packageFileId {1} packageInstanceId {2} assignmentId = {3}",
                                    deviceId,
                                    packageFileId,
                                    packageInstanceEntity.Id,
                                    existingAssignmentEntity.Id),
                                0,
                                TraceEventType.Information,
                                LogCategory);
                        }
                    }
                }

                deploymentResults[deviceId] = assignmentEntity != null;
            }

            return deploymentResults;
        }

        /// <summary>
        /// Stores or overwrites the entity by Id. DeviceStatusEntity is skipped by exact runtime
        /// type, so status records can't be replaced or deleted through this class.
        /// </summary>
        private static void AddToEntityCache(IEntity entity)
        {
            Type[] uncachedTypes = new[] { typeof(DeviceStatusEntity) };
            if (!uncachedTypes.Contains(entity.GetType()))
            {
                entityCache[entity.Id] = entity;
            }
        }

        /// <summary>
        /// A handle on a Content shared through SharedDisposable. Clone gives another handle on the
        /// same content, and each handle disposes its own share once.
        /// </summary>
        public sealed class RestClients : IDisposable
        {
            private readonly SharedDisposable<Content> shared;

            /// <summary>
            /// 0 until Dispose first runs, then 1. CompareExchange ensures that repeated or
            /// concurrent Dispose calls release this handle's share only once.
            /// </summary>
            private int disposeCount;

            private RestClients(Content content)
            {
                ThrowHelper.ThrowIfArgumentNull(content, "implementation");
                shared = new SharedDisposable<Content>(content);
            }

            /// <summary>
            /// Stores sharedContent.Clone() rather than sharedContent itself, so this handle has
            /// its own share to dispose.
            /// </summary>
            private RestClients(SharedDisposable<Content> sharedContent)
            {
                ThrowHelper.ThrowIfArgumentNull(sharedContent, "shared");
                shared = sharedContent.Clone();
            }

            public KeyValuePair<string, ITokenResponse> TokenResponse
            {
                get { return shared.Content.TokenResponse; }
            }

            public IAsbSecureWebClient SecureBrowseClient
            {
                get { return shared.Content.SecureBrowseClient; }
            }

            public IAsbSecureOperateWebClient SecureOperateClient
            {
                get { return shared.Content.SecureOperateClient; }
            }

            /// <summary>
            /// Waits for the token request before wrapping the new content.
            /// </summary>
            public static async Task<RestClients> Create(string activeServerUrl, NetworkCredential clientCredential, NetworkCredential userCredential)
            {
                Content content = await Content.Create(activeServerUrl, clientCredential, userCredential);
                return new RestClients(content);
            }

            /// <summary>
            /// Builds a handle with no token and no clients for the URL.
            /// </summary>
            public static RestClients Create(string activeServerUrl)
            {
                return new RestClients(Content.Create(activeServerUrl));
            }

            public void Dispose()
            {
                if (Interlocked.CompareExchange(ref disposeCount, 1, 0) == 0)
                {
                    shared.Dispose();
                }
            }

            public RestClients Clone()
            {
                return new RestClients(shared);
            }

            /// <summary>
            /// Holds the server URL with its token and both secure clients. The properties are set
            /// only at creation and are cleared by Dispose.
            /// </summary>
            private sealed class Content : IDisposable
            {
                public KeyValuePair<string, ITokenResponse> TokenResponse { get; private set; }

                public IAsbSecureWebClient SecureBrowseClient { get; private set; }

                public IAsbSecureOperateWebClient SecureOperateClient { get; private set; }

                /// <summary>
                /// Finds the token server for the URL through the stored client manager and
                /// requests a token with the user's credential. It then builds the secure browse
                /// and operate clients from one secure web client. When no token comes back, that
                /// web client is null and both clients are requested from null.
                /// </summary>
                public static async Task<Content> Create(string activeServerUrl, NetworkCredential clientCredential, NetworkCredential userCredential)
                {
                    // Space-separated scope list, giving "system offline_access".
                    string scope = string.Format(CultureInfo.InvariantCulture, "{0} {1}", "system", "offline_access");
                    IAsbClientManager clientManager = asbClientManager;
                    string aimServerAddress = clientManager.GetAimServerAddress(activeServerUrl).Result;
                    IAsbTokenWebClient tokenWebClient = clientManager.GetAsbTokenWebClient(aimServerAddress, clientCredential.UserName, clientCredential.Password);

                    ITokenResponse token = await tokenWebClient.GetTokenAsync(userCredential.UserName, userCredential.SecurePassword, scope);
                    // Pairs the token with the URL, so TokenResponse.Key always names the server
                    // the token belongs to, even when the token is null.
                    KeyValuePair<string, ITokenResponse> tokenResponse = new KeyValuePair<string, ITokenResponse>(activeServerUrl, token);
                    IAsbSecureWebClient secureWebClient = !IsNullOrEmpty(token) ? clientManager.GetSecureWebClient(activeServerUrl, token, tokenWebClient) : null;
                    IAsbSecureWebClient secureBrowseClient = clientManager.GetSecureDeploymentBrowseClient(secureWebClient);
                    IAsbSecureOperateWebClient secureOperateClient = clientManager.GetSecureDeploymentOperateClient(secureWebClient);

                    return new Content
                    {
                        TokenResponse = tokenResponse,
                        SecureBrowseClient = secureBrowseClient,
                        SecureOperateClient = secureOperateClient
                    };
                }

                /// <summary>
                /// No token and no clients. TokenResponse keeps the URL so that Logout and GetToken
                /// can reuse it.
                /// </summary>
                public static Content Create(string activeServerUrl)
                {
                    return new Content
                    {
                        TokenResponse = new KeyValuePair<string, ITokenResponse>(activeServerUrl, null)
                    };
                }

                /// <summary>
                /// Disposes each client that is not null and then sets it to null, so a second
                /// Dispose does nothing. The token pair is left as it is.
                /// </summary>
                public void Dispose()
                {
                    if (SecureBrowseClient != null)
                    {
                        ((IDisposable)SecureBrowseClient).Dispose();
                        SecureBrowseClient = null;
                    }

                    if (SecureOperateClient != null)
                    {
                        ((IDisposable)SecureOperateClient).Dispose();
                        SecureOperateClient = null;
                    }
                }
            }
        }
    }
}
