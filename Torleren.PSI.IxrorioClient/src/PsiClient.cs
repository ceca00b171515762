/*
 * Connects to the IO servers listed in the project configuration, grouped by cluster, and
 * authenticates their sessions with the current credential. ConnectAsync builds one SessionHost
 * per configured server, with a TCP/IP transport for each resolved address, and registers it under
 * a ClusterProxy. It then waits for a per-session readiness source that the Connected,
 * ConnectFailed and Disconnected handlers complete. A session's Connected handler starts its
 * authentication with whatever credential is stored at that moment. AuthenticateAsync replaces
 * that shared credential and re-authenticates attached sessions within a timeout, and Dispose
 * shuts down the proxies, pending timers and base client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Torleren.Platform.PSI;
using Torleren.Platform.PSI.Client;
using Torleren.Platform.PSI.Interfaces;
using Torleren.Platform.Tasks;
using Torleren.Platform.Tasks.Diagnostics;
using Torleren.Platform.Transport;
using Torleren.Platform.Transport.Authentication;
using Torleren.PSI.IxrorioClient.Helper;
using Torleren.PSI.PsiConfig;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Torleren.PSI.IxrorioClient
{
    public sealed class PsiClient : IPsiClient, IDisposable
    {
        /// <summary>
        /// Milliseconds, because it is passed to Task.Delay. It is read once from CurrentValue in
        /// the constructor, so later option changes do not reach this client.
        /// </summary>
        private readonly int sessionAuthenticationTimeout;
        private readonly ISecureStreamConfigurationProvider secureStreamConfigurationProvider;
        private readonly ILogger<PsiClient> logger;
        private readonly IOptionsMonitor<PlatformSessionOptions> options;
        private readonly TokenRemover tokenRemover;
        private readonly string className;
        /// <summary>
        /// Makes Dispose idempotent; a second call returns at once.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Shared by ConnectAsync, AuthenticateAsync and every session's Connected handler, so the
        /// value present when a session connects decides how it authenticates.
        /// </summary>
        private ICredential credential;
        /// <summary>
        /// Keyed by cluster name. Dictionary.Add throws on an existing key, so cluster names must
        /// be unique and each cluster can be connected only once per instance.
        /// </summary>
        private readonly Dictionary<string, ClusterProxy> clusterProxyDictionary = new Dictionary<string, ClusterProxy>();
        /// <summary>
        /// Its token is cancelled in Dispose so that pending per-session authentication timers
        /// complete as cancelled and do not reset sessions afterwards.
        /// </summary>
        private CancellationTokenSource cancelTokenSource;
        /// <summary>
        /// Created on the first connect and shared by every transport; Dispose disposes it and
        /// clears the field.
        /// </summary>
        private SimpleSecureStreamConfigurationFactory simpleSecureStreamConfigurationFactory;

        public int RetryTime { get; } = TcpipTransportSettings.Default.ClientRetryTime;


        public PsiClient(
            ISecureStreamConfigurationProvider secureStreamConfigurationProvider,
            IProjectConfiguration projectConfiguration,
            ITaskQueue taskQueue,
            ILogger<PsiClient> logger,
            IOptionsMonitor<PlatformSessionOptions> options,
            TokenRemover tokenRemover)
        {
            // taskQueue is validated before the other arguments, so a null queue is reported
            // first.
            if (taskQueue is null)
            {
                throw new ArgumentNullException(nameof(taskQueue));
            }

            className = this.GetType().Name;
            this.secureStreamConfigurationProvider = secureStreamConfigurationProvider ??
                                                     throw new ArgumentNullException(
                                                         nameof(secureStreamConfigurationProvider));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.Configuration = projectConfiguration ?? throw new ArgumentNullException(nameof(projectConfiguration));
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            this.tokenRemover = tokenRemover ?? throw new ArgumentNullException(nameof(tokenRemover));
            this.sessionAuthenticationTimeout = options.CurrentValue.AuthenticationTimeout;
            // Starts anonymous, so IsViewOnly is true until a real credential is supplied.
            this.credential = new AnonymousCredential("Anonymous", "...");

            this.logger.LogTrace(
                "Enter - {0}()\nParameters:\nIProjectConfiguration \nITaskQueue taskQueue - \n{1}",
                this.className, TaskQueueAsString(taskQueue));

            // A fresh identifier for each instance, logged on exit so traces can be matched to a
            // client.
            ConnectionId = Guid.NewGuid().ToString();

            this.BaseClient = new ClientBase(taskQueue, DelayedEnqueueManager.Default, Configuration.TagsUniqueAcrossClusters );
            cancelTokenSource = new CancellationTokenSource();

            this.logger.LogTrace(
                "Exit - {0}()-Success. ConnectionId for client: {1}",
                this.className, ConnectionId);
        }

        public IClient BaseClient { get; }

        public string ConnectionId { get; }

        public IProjectConfiguration Configuration { get; }

        /// <summary>
        /// True for both a missing credential and the anonymous default.
        /// </summary>
        public bool IsViewOnly => credential == null || credential is AnonymousCredential;

        /// <summary>
        /// Rebuilds a new list across all clusters on every access, so callers iterate a snapshot
        /// rather than the live proxies.
        /// </summary>
        private List<SessionProxy> Sessions => clusterProxyDictionary.Values.SelectMany(x => x.Sessions).ToList();

        public async Task<bool> ConnectAsync(bool any = false, ICredential? credential = null)
        {
            logger.LogTrace(
                "Enter - {0}.{1}()\nParameters:\nbool any - {2}, ICredential credential - {3}",
                this.className, nameof(ConnectAsync), any, credential?.ToString() ?? "null");

            // The credential must be stored before connecting, because each session's Connected
            // handler reads this field to choose how to authenticate.
            this.credential = credential ?? new AnonymousCredential("Anonymous", "...");
            var result = false;

            try
            {
                // With no clusters nothing is created and the call returns false without throwing.
                if (Configuration == null || !Configuration.Clusters.Any())
                {
                    logger.LogTrace("Cluster not found. Make sure configuration is created.");
                    return false;
                }
                // Each readiness task resolves true only after its session connects and
                // authenticates. With any set, the first success sets every other task to false so
                // WhenAll need not wait for the rest.
                bool[] connectResults = await Task.WhenAll(this.ConnectAsyncTasks(any)).ConfigureAwait(false);
                // The array is empty when no session was added, for example when every server's
                // address lookup failed or no cluster lists servers.
                if (connectResults.Length == 0)
                {
                    throw new Exception("Unable to find connectable IO server.");
                }

                // True if at least one server became ready; for example, results [false, true,
                // false] give true.
                result = connectResults.Any(cr => cr);
            }
            catch (Exception e)
            {
                // Logs and rethrows so the caller still sees the original exception, while finally
                // records the exit outcome.
                logger.LogError($"Error while Connecting to IO Server in PsiClient. Exception :"+e.Message);
                throw;
            }
            finally
            {
                logger.LogTrace(
                    "Exit - {0}.{1}()-{2}.",
                    this.className, nameof(ConnectAsync), result ? "Success" : "Failed");
            }

            return result;
        }

        public async Task<bool> AuthenticateAsync(ICredential credential)
        {
            logger.LogTrace(
                "Enter - {0}.{1}()\nParameters:\nICredential credential - {2}",
                this.className, nameof(AuthenticateAsync), credential?.ToString() ?? "null");

            // Shortcut: both the new and the stored credential are AimCredential values with the
            // same user name (case-insensitive) and token (ordinal).
            if (credential is AimCredential newAimCredential &&
                this.credential is AimCredential oldAimCredential &&
                string.Equals(newAimCredential.UserName, oldAimCredential.UserName,
                    StringComparison.OrdinalIgnoreCase) &&
                string.Equals(newAimCredential.Token, oldAimCredential.Token, StringComparison.Ordinal))
            {
                // When both are anonymous, any view-only session counts as already done. Otherwise
                // any authenticated session does. If no session matches, execution falls through
                // to a full re-authentication.
                if (this.credential is AnonymousCredential
                    && credential is AnonymousCredential)
                {
                    if (Sessions.Any(sessionProxy =>
                            sessionProxy.AuthenticationLevel == SessionAuthenticationLevel.ViewOnly))
                    {
                        logger.LogTrace(
                            "Exit - {0}.{1}()-Bypass",
                            this.className, nameof(AuthenticateAsync));
                        return true;
                    }
                }
                else if (Sessions.Any(sessionProxy =>
                             sessionProxy.AuthenticationLevel == SessionAuthenticationLevel.Authenticated))
                {
                    logger.LogTrace(
                        "Exit - {0}.{1}()-Bypass",
                        this.className, nameof(AuthenticateAsync));
                    return true;
                }
            }

            // Stored before the tasks are built, because AuthenticateAsyncTask reads this field to
            // pick the authenticator call.
            this.credential = credential;
            try
            {
                // One task per attached session. Inactive or connecting sessions are only started
                // and contribute no task; their authentication comes later through the Connected
                // handler.
                var authTask = Task.WhenAll(this.AuthenticateAsyncTasks());
                // The overall deadline is the per-session timeout plus 1000 ms, for example 5000
                // becomes 6000. Per-session timers, which resolve false, therefore normally fire
                // before this one.
                if (await Task.WhenAny(authTask, Task.Delay(this.sessionAuthenticationTimeout + 1000))
                        .ConfigureAwait(false) != authTask)
                {
                    throw new TimeoutException();
                }

                bool[] authResults = await authTask.ConfigureAwait(false);

                logger.LogTrace(
                    "Exit - {0}.{1}()-Success", this.className, nameof(AuthenticateAsync));
                // No attached sessions counts as success. Otherwise one success is enough: [false,
                // true] gives true and [false, false] gives false.
                return authResults.Length == 0 || authResults.Any(ar => ar);
            }
            catch (TimeoutException ex)
            {
                // Only the overall timeout is caught here; it is logged and rethrown to the
                // caller.
                logger.LogError("Authentication timeout.");
                logger.LogTrace(
                    "Exit - {0}.{1}()-Failed.\nException:\n{2}", this.className, nameof(AuthenticateAsync), ex);
                throw;
            }
        }

        /// <summary>
        ///     Disposes BaseClient etc.
        /// </summary>
        public void Dispose()
        {
            logger.LogTrace(
                "Enter - {0}.{1}()\nParameters:\nThis method has no parameters", this.className, nameof(Dispose));
            Dispose(true);
            logger.LogTrace("Exit - {0}.{1}()-Success", this.className, nameof(Dispose));
        }

        private static string TaskQueueAsString(ITaskQueue queue)
        {
            return "{Name = " + queue.Name + ", Id = " + queue.ID + ", Type = " + queue.Type + "}";
        }

        private IEnumerable<Task<bool>> AuthenticateAsyncTasks()
        {
            logger.LogTrace(
                "Enter - {0}.{1}()\nParameters:\nThis method has no parameters", this.className,
                nameof(AuthenticateAsyncTasks));

            // Filled by AuthenticateAsyncTask through the list argument rather than through its
            // return value.
            List<TaskCompletionSource<bool>> sessionAuthTasks = new List<TaskCompletionSource<bool>>();
            this.Sessions.ForEach(
                s =>
                {
                    // Only attached sessions can authenticate right away. A SessionHost that is
                    // inactive or still connecting is started, and authenticates when its
                    // Connected event fires.
                    if (s.State == ConnectionState.Attached)
                    {
                        this.AuthenticateAsyncTask(s, sessionAuthTasks);
                    }
                    else if (s.Session is SessionHost sessionHost
                             && (sessionHost.State == ConnectionState.Inactive
                                 || sessionHost.State == ConnectionState.Connecting))
                    {
                        sessionHost.Start().Enqueue();
                    }
                });

            logger.LogTrace(
                "Exit - {0}.{1}()", this.className, nameof(AuthenticateAsyncTask));

            // The projection is lazy, but the list is already complete because ForEach has run.
            return sessionAuthTasks.Select(tcs => tcs.Task);
        }

        private Task<bool> AuthenticateAsyncTask(
            SessionProxy sessionProxy,
            List<TaskCompletionSource<bool>>? sessionAuthTasks)
        {
            logger.LogTrace(
                "Enter - {0}.{1}()\nParameters:\n...",
                this.className, nameof(AuthenticateAsyncTask));

            // Captured at the start of the attempt, so a failed token is removed for this
            // attempt's user even if the stored credential changes later. Empty when the
            // credential is not an AimCredential.
            var userNameForTokenRemover = (credential as AimCredential)?.UserName ?? string.Empty;
            // Continuations run asynchronously so that awaiting code does not execute inline
            // inside the session's event callback.
            var sessionAuthTask = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Declared as null first so that the lambda can refer to itself and unregister after
            // its first call.
            Action<SessionProxy, AuthenticationCompletedEventArgs<AimCredential>> aimAuthenticationCallback = null;
            aimAuthenticationCallback = (_, e) =>
            {
                // Recorded on the proxy, where AuthenticateAsync's shortcut and
                // OnSessionAccessLevelChanged read it.
                sessionProxy.AuthenticationLevel = e.AuthenticationLevel;
                if (e.AuthenticationLevel == SessionAuthenticationLevel.Authenticated)
                {
                    logger.LogInformation(
                        $"Authentication succeeded for session: {sessionProxy.Session.Name}[{sessionProxy.Session.GetHashCode()}], User name: {e.UserInfo?.UserName ?? string.Empty}");
                    sessionAuthTask.TrySetResult(true);
                }
                else if (e.AuthenticationLevel == SessionAuthenticationLevel.ViewOnly)
                {
                    logger.LogInformation(
                        $"ViewOnly succeeded for session: {sessionProxy.Session.Name}[{sessionProxy.Session.GetHashCode()}]");
                    // View-only access also counts as a successful attempt, not only full
                    // authentication.
                    sessionAuthTask.TrySetResult(true);
                }
                else
                {
                    logger.LogError(
                        $"Authentication failed for session: {sessionProxy.Session.Name}[{sessionProxy.Session.GetHashCode()}]");
                    sessionAuthTask.TrySetResult(false);

                    // Under the Current IXRORIO Session logon, the failed token is returned from AIM
                    if (e.UserInfo is AimUserInfo userInfo && userInfo.Token == "Failed")
                    {
                        // The session is stopped and the user's token removed, so later attempts
                        // do not reuse that token.
                        sessionProxy.Session.Stop().Enqueue();
                        tokenRemover.RemoveToken(userNameForTokenRemover);
                    }
                }

                // One-shot handler: each attempt listens for a single completion only.
                sessionProxy.UnRegisterAuthenticationCompletedEventHandler(aimAuthenticationCallback);
            };
            sessionProxy.RegisterAuthenticationCompletedEventHandler(aimAuthenticationCallback);


            // Reset session after a timeout
            Task authWait = Task.Delay(this.sessionAuthenticationTimeout, this.cancelTokenSource.Token);
            // When the timer elapses uncancelled and the attempt is still open, the callback is
            // removed, the attempt resolves false and the session is reset. A cancelled timer from
            // Dispose does nothing.
            authWait.GetAwaiter().OnCompleted(() =>
            {
                if (!authWait.IsCanceled && !sessionAuthTask.Task.IsCompleted)
                {
                    sessionProxy.UnRegisterAuthenticationCompletedEventHandler(aimAuthenticationCallback);
                    logger.LogError(
                        $"Authentication timeout for session {sessionProxy.Session.Name}[{sessionProxy.Session.GetHashCode()}]");
                    sessionAuthTask.TrySetResult(false);
                    sessionProxy.Session.Reset().Enqueue();
                }
            });

            // Anonymous is tested first, and both kinds go through the AimCredential
            // authenticator. For any other credential type nothing is sent, so the attempt
            // resolves false only when its timer fires.
            if (credential is AnonymousCredential anonymousCredential)
            {
                sessionProxy.GetAuthenticator<AimCredential>().Authenticate(anonymousCredential).Enqueue();
            }
            else if (credential is AimCredential aimCredential)
            {
                sessionProxy.GetAuthenticator<AimCredential>().Authenticate(aimCredential).Enqueue();
            }
            else
            {
                logger.LogError("Not a valid AIM Credential or Anonymous Credential.");
            }

            // The list is null when called from a Connected handler, which awaits the returned
            // task directly instead.
            sessionAuthTasks?.Add(sessionAuthTask);

            logger.LogTrace(
                "Exit - {0}.{1}()-Success", this.className, nameof(AuthenticateAsyncTask));
            return sessionAuthTask.Task;
        }

        private IEnumerable<Task<bool>> ConnectAsyncTasks(bool any = false)
        {
            logger.LogTrace(
                "Enter - {0}.{1}()\nParameters:\n...",
                this.className, nameof(ConnectAsyncTasks));

            List<TaskCompletionSource<bool>> sessionReadyTasks = new List<TaskCompletionSource<bool>>();

            // With no clusters, no readiness tasks are produced.
            if (Configuration.Clusters != null)
            {
                ((ClientBase)this.BaseClient).EvictTimeout = Configuration.ClientConfig?.EvictTimeout ?? 120000;
                // Reused across connects so that every transport shares one factory instance.
                this.simpleSecureStreamConfigurationFactory ??= new SimpleSecureStreamConfigurationFactory(this.secureStreamConfigurationProvider);

                // Every cluster and its sessions are registered first; clusters are enabled only
                // in the second loop.
                foreach (Cluster cluster in Configuration.Clusters)
                {
                    this.ConnectCluster(any, cluster, sessionReadyTasks);
                }

                foreach (Cluster? cluster in Configuration.Clusters)
                {
                    BaseClient.ClusterEnable(cluster.Name);
                }
            }

            this.logger.LogTrace(
                "Exit - {0}.{1}()-Success",
                this.className, nameof(ConnectAsyncTasks));

            // Lazy projection over a list that ConnectCluster has already filled.
            return sessionReadyTasks.Select(tcs => tcs.Task);
        }

        private void ConnectCluster(
            bool any,
            Cluster cluster,
            List<TaskCompletionSource<bool>> sessionReadyTasks)
        {
            // The cluster is registered with the base client before its proxy. Each proxy gets its
            // own task queue named after the cluster.
            this.BaseClient.AddCluster(cluster.Name);
            ClusterProxy clusterProxy = new ClusterProxy(this.BaseClient,
                TaskManager.Default.CreateQueue(cluster.Name + "ProxyQueue"), cluster.Name);
            this.clusterProxyDictionary.Add(cluster.Name, clusterProxy);
            this.BaseClient.AddClusterProxy(clusterProxy);

            if (cluster.Servers != null)
            {
                foreach (var server in cluster.Servers)
                {
                    // For example, cluster "A", host "srv" and port 5000 give "A.srv:5000". This
                    // name also keys the proxy's session and names its task queues.
                    var sessionName = cluster.Name + "." + server.HostName + ":" + server.Port;
                    var taskQueue = TaskManager.Default.CreateQueue("PsiClientSession" + sessionName);
                    var diagHub = new DiagnosticsHub(
                        TaskManager.Default.CreateQueue("PsiClientDiagnostics" + sessionName));
                    var session = new SessionHost(sessionName, taskQueue, ProductVersion.VERSION_CURRENT_VERSION,
                        diagHub);
                    IPAddress[] addresses = Array.Empty<IPAddress>();

                    try
                    {
                        // If resolution fails, the server is skipped entirely, so it gets no
                        // session and no readiness task.
                        addresses = TcpipHelper.GetAddresses(server.IpAddress);
                    }
                    catch (System.Net.Sockets.SocketException e)
                    {
                        logger.LogError(
                            $"Unable to get IP address from host [{server.IpAddress}], connection to {cluster.Name}.{server.HostName} has been excluded.\nException:\n{e}");
                        continue;
                    }

                    foreach (IPAddress address in addresses)
                    {
                        // Removes an IPv6 scope suffix, for example "fe80::1%3" becomes "fe80::1".
                        string ipString = address.ToString().Split('%')[0];
                        // One transport per resolved address. The address string stands in as host
                        // name when the server has none.
                        session.AddTransport(
                            new TcpipTransport(session.TaskQueue, server.HostName ?? ipString, ipString, server.Port,
                                diagHub, this.simpleSecureStreamConfigurationFactory), true);
                    }

                    clusterProxy.AddSession(session, SessionServiceType.Client);
                    logger.LogTrace($"Added Session {session.Name} for IO Server: {server.Name}, ClusterProxy: {cluster.Name}");
                    // Completed by whichever of the Connected, ConnectFailed or Disconnected paths
                    // runs first; later TrySetResult calls are ignored.
                    var sessionReady = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    var sessionProxy = clusterProxy.GetSession(session.Name);

                    // Declared first so that the handler can unsubscribe itself.
                    SessionClientEventHandler? disconnected = null;
                    disconnected = id =>
                    {
                        sessionProxy.Disconnected -= disconnected;
                        // The session's level drops to None. The readiness result stays true if
                        // authentication had already completed, since this call is then ignored.
                        session.AuthenticationLevel = SessionAuthenticationLevel.None;
                        sessionReady.TrySetResult(false);
                        logger.LogError(
                            $"IO Server: {server.Name}, Session: {session.Name}[{session.GetHashCode()}] is Disconnected. Please ensure the encryption is enabled on that computer.");
                    };

                    // Register Connected and ConnectionFailed Callbacks before calling Authenticate below, or it will not work even for failed credentials. 
                    // Trigger Authentication on Connect
                    sessionProxy.Connected += s =>
                    {
                        // Disconnect tracking starts only once the session has connected.
                        sessionProxy.Disconnected += disconnected;
                        // Only AimCredential values authenticate on connect; any other type marks
                        // the session not ready.
                        if (this.credential is AimCredential)
                        {
                            logger.LogInformation(
                                $"IO Server: {server.Name}, Session: {session.Name}[{session.GetHashCode()}] is Connected");
                            var authTask = this.AuthenticateAsyncTask(s, null);
                            authTask.GetAwaiter().OnCompleted(() =>
                            {
                                // The task has completed when this continuation runs, so reading
                                // Result does not block.
                                sessionReady.TrySetResult(authTask.Result);
                                // In any mode, one successful server releases every other pending
                                // readiness task as false.
                                if (any && authTask.Result)
                                {
                                    sessionReadyTasks.ForEach(tcs => { tcs.TrySetResult(false); });
                                }
                            });
                        }
                        else
                        {
                            logger.LogError(
                                $"Unsupported Credential Type for IO Server: {server.Name} on session: {session.Name}[{session.GetHashCode()}]");
                            sessionReady.TrySetResult(false);
                        }
                    };

                    sessionProxy.ConnectFailed += _ =>
                    {
                        logger.LogError(
                            $"Connect failed for IO Server: {server.Name}, session: {session.Name}[{session.GetHashCode()}]. Please ensure the IO Server is running, and the encryption is enabled on that computer.");
                        sessionReady.TrySetResult(false);
                    };

                    // A persistent handler, separate from the one-shot per-attempt callback, that
                    // watches for later access-level changes.
                    this.RegisterSessionAccessLevelChangedHandler(sessionProxy);
                    sessionReadyTasks.Add(sessionReady);
                }
            }
        }

        private void RegisterSessionAccessLevelChangedHandler(SessionProxy sessionProxy) 
        {
            sessionProxy.RegisterAuthenticationCompletedEventHandler<AimCredential>(OnSessionAccessLevelChanged);
        }

        private void OnSessionAccessLevelChanged(SessionProxy s, AuthenticationCompletedEventArgs<AimCredential> e) 
        {
            // Handles only a downgrade from Authenticated to ViewOnly; other transitions are left
            // to the per-attempt callback.
            if (s.AuthenticationLevel == SessionAuthenticationLevel.Authenticated 
                && e.AuthenticationLevel == SessionAuthenticationLevel.ViewOnly)
            {
                s.AuthenticationLevel = SessionAuthenticationLevel.ViewOnly;
                this.logger.LogInformation(
                    $"Session changed to ViewOnly. Session: {s.Session.Name}[{s.Session.GetHashCode()}], User: {e.UserInfo?.UserName ?? string.Empty}");
            }
        }
        
        /// <summary>
        /// Shuts down in order: cluster proxies, pending authentication timers, the proxy map, the
        /// base client, then the stream factory.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                foreach (var item in clusterProxyDictionary)
                {
                    logger.LogInformation(@"Disconnecting cluster: {0} and associated servers", item.Key);
                    item.Value?.Shutdown();
                }

                // Cancelled before disposal, so the delays' completion callbacks see IsCanceled
                // and skip resetting sessions.
                cancelTokenSource.Cancel();
                cancelTokenSource.Dispose();
                clusterProxyDictionary.Clear();
                logger.LogTrace("Shutting down PSI client");

                this.BaseClient?.Shutdown(ClientShutdownMode.Immediate); // Making sure all client stop client time out.
                this.simpleSecureStreamConfigurationFactory?.Dispose();
                this.simpleSecureStreamConfigurationFactory = null;
            }

            disposed = true;
        }
    }
}
