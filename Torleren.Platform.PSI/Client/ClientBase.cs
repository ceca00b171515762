/*
 * Keeps the clusters a PSI client knows and maps each tag to a connected IO server session.
 * Cluster names are registered with AddCluster and their proxies with AddClusterProxy. Sessions
 * are added to a proxy with AddSession, and ClusterEnable then starts the sessions present at that
 * time. Replies go back to the task that sent the request, value updates reach subscriptions by
 * id, and when a session connects the client subscribes again every subscription that resolves to
 * it. Shutdown cleans up the sessions and forgets clusters and subscriptions but keeps the
 * registered names.
 */
namespace Torleren.Platform.PSI.Client
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using Torleren.Platform.PSI.Interfaces;
    using Torleren.Platform.Tasks;
    using Torleren.Platform.Transport;

    public enum ClientShutdownMode
    {
        Immediate,
        Graceful
    }

    /// <summary>
    /// A PSI client: the clusters of IO servers it talks to and the subscriptions it holds.
    /// </summary>
    public interface IClient
    {
        void AddCluster(string name);

        void AddClusterProxy(ClusterProxy clusterProxy);

        /// <summary>Starts the sessions of the cluster.</summary>
        void ClusterEnable(string name);

        void Shutdown(ClientShutdownMode mode);

        /// <summary>
        /// The connected session that serves the tag's cluster, or null with the reason: the tag names no
        /// known cluster (InvalidClusterError) or no server of the cluster is connected (DisconnectedError).
        /// </summary>
        (SessionProxy Session, OperationStatus Status) ResolveSession(TagReference tagReference);
    }

    public class ClientBase : IClient
    {
        /// <summary>
        /// Names in the order added, with duplicates ignoring case dropped. This list, not the
        /// dictionary, decides which clusters a tag without a cluster name may use, and in what
        /// order.
        /// </summary>
        private readonly List<string> clusterNames = new List<string>();
        /// <summary>
        /// Keyed by proxy name ignoring case; a second proxy with the same name replaces the first.
        /// </summary>
        private readonly ConcurrentDictionary<string, ClusterProxy> clusters = new ConcurrentDictionary<string, ClusterProxy>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Subscriptions by id, read by OnValueUpdate and OnSessionConnected.
        /// </summary>
        private readonly ConcurrentDictionary<int, RemoteSubscriptionProxy> subscriptions = new ConcurrentDictionary<int, RemoteSubscriptionProxy>();

        public ClientBase(ITaskQueue taskQueue, DelayedEnqueueManager delayedEnqueueManager, bool tagsUniqueAcrossClusters)
        {
            TaskQueue = taskQueue ?? throw new ArgumentNullException(nameof(taskQueue));
            DelayedEnqueueManager = delayedEnqueueManager;
            TagsUniqueAcrossClusters = tagsUniqueAcrossClusters;
        }

        public ITaskQueue TaskQueue { get; }

        public DelayedEnqueueManager DelayedEnqueueManager { get; }

        /// <summary>When true a tag without a cluster name may be served by any cluster.</summary>
        public bool TagsUniqueAcrossClusters { get; }

        /// <summary>Milliseconds an unused tag is kept before the client lets it go.</summary>
        public int EvictTimeout { get; set; } = 120000;

        public void AddCluster(string name)
        {
            lock (clusterNames)
            {
                if (!clusterNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    clusterNames.Add(name);
                }
            }
        }

        public void AddClusterProxy(ClusterProxy clusterProxy)
        {
            clusters[clusterProxy.Name] = clusterProxy;
        }

        public void ClusterEnable(string name)
        {
            if (clusters.TryGetValue(name, out var cluster))
            {
                cluster.Enable();
            }
        }

        public void Shutdown(ClientShutdownMode mode)
        {
            foreach (var cluster in clusters.Values)
            {
                cluster.Shutdown();
            }

            // clusterNames is not cleared, so names added earlier stay registered.
            clusters.Clear();
            subscriptions.Clear();
        }

        public (SessionProxy Session, OperationStatus Status) ResolveSession(TagReference tagReference)
        {
            IEnumerable<ClusterProxy> candidates;
            // A named cluster is looked up directly among the proxies, whether or not it was
            // registered with AddCluster.
            if (!string.IsNullOrEmpty(tagReference.Cluster))
            {
                candidates = clusters.TryGetValue(tagReference.Cluster, out var named) ? new[] { named } : Array.Empty<ClusterProxy>();
            }
            else
            {
                List<string> names;
                lock (clusterNames)
                {
                    // Copied under the lock so that the proxy lookups below run without holding
                    // it.
                    names = clusterNames.ToList();
                }

                // Example: with names "North" and "South" and TagsUniqueAcrossClusters false, a
                // tag with no cluster gets no candidates and InvalidClusterError; with "North"
                // alone it uses North. Names without a proxy are skipped.
                candidates = names.Count == 1 || TagsUniqueAcrossClusters
                    ? names.Select(n => clusters.TryGetValue(n, out var c) ? c : null).Where(c => c != null)
                    : Array.Empty<ClusterProxy>();
            }

            if (!candidates.Any())
            {
                return (null, OperationStatus.InvalidClusterError);
            }

            // Takes the first connected session, trying clusters in name order. When candidates
            // exist but none is connected, the result is DisconnectedError.
            var session = candidates.Select(c => c.ConnectedSession()).FirstOrDefault(s => s != null);
            return (session, session == null ? OperationStatus.DisconnectedError : OperationStatus.Success);
        }

        internal void AddSubscription(RemoteSubscriptionProxy subscription) => subscriptions[subscription.Id] = subscription;

        internal void RemoveSubscription(RemoteSubscriptionProxy subscription) => subscriptions.TryRemove(subscription.Id, out _);

        internal void OnValueUpdate(PsiValueUpdate update)
        {
            // Updates for an unknown id or with no values are dropped; only the first value is
            // passed on.
            if (subscriptions.TryGetValue(update.SubscriptionId, out var subscription) && update.Values.Count > 0)
            {
                subscription.OnValueChanged(update.Values[0].ToTagValue());
            }
        }

        /// <summary>Subscribes again, on a session that has just connected, to what its cluster serves.</summary>
        internal void OnSessionConnected(ClusterProxy cluster, SessionProxy session)
        {
            foreach (var subscription in subscriptions.Values)
            {
                // Each tag is resolved again, so a subscription is sent only to the session that
                // would now serve it.
                if (ResolveSession(subscription.TagReference).Session == session)
                {
                    subscription.Tag.SendSubscribe(subscription);
                }
            }
        }
    }

    /// <summary>
    /// The sessions to the IO servers of one cluster.
    /// </summary>
    public class ClusterProxy
    {
        private readonly IClient client;
        /// <summary>
        /// Guarded by locking the list itself; Sessions hands out copies, so callers can iterate
        /// while other threads add sessions.
        /// </summary>
        private readonly List<SessionProxy> sessions = new List<SessionProxy>();

        public ClusterProxy(IClient client, ITaskQueue taskQueue, string name)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            TaskQueue = taskQueue;
            Name = name;
        }

        public string Name { get; }

        public ITaskQueue TaskQueue { get; }

        public IReadOnlyList<SessionProxy> Sessions
        {
            get
            {
                lock (sessions)
                {
                    return sessions.ToList();
                }
            }
        }

        public void AddSession(ISession session, SessionServiceType serviceType)
        {
            var proxy = new SessionProxy(session, TaskQueue);
            // The handlers and the Connected hook are set up before Attach is called. Value
            // updates and Connected reach the client only when it is a ClientBase.
            proxy.RegisterReceivedMessageHandler(typeof(PsiReply), (s, m, t) => Reply(t, (PsiReply)m));
            proxy.RegisterReceivedMessageHandler(typeof(PsiValueUpdate), (s, m, t) => (client as ClientBase)?.OnValueUpdate((PsiValueUpdate)m));
            proxy.Connected += s => (client as ClientBase)?.OnSessionConnected(this, s);
            lock (sessions)
            {
                sessions.Add(proxy);
            }

            proxy.Attach();
        }

        public SessionProxy GetSession(string name)
        {
            // Ordinal match, so session names are case-sensitive here, unlike cluster names.
            return Sessions.FirstOrDefault(s => string.Equals(s.Session.Name, name, StringComparison.Ordinal));
        }

        internal SessionProxy ConnectedSession()
        {
            // The first session, in the order added, whose state is Connected or Established; null
            // if there is none.
            return Sessions.FirstOrDefault(s => s.State == ConnectionState.Connected || s.State == ConnectionState.Established);
        }

        internal void Enable()
        {
            foreach (var proxy in Sessions)
            {
                // Only sessions present when Enable runs are started here; sessions added later
                // are not.
                proxy.Session.Start().Enqueue();
                SessionConnection.WatchFirstConnect(proxy);
            }
        }

        public void Shutdown()
        {
            foreach (var proxy in Sessions)
            {
                proxy.Cleanup();
            }

            lock (sessions)
            {
                // Cleanup has already run on each session before the list is cleared.
                sessions.Clear();
            }
        }

        /// <summary>
        /// A reply whose originating task is not an IPsiReplyTarget is dropped.
        /// </summary>
        private static void Reply(ITask originatingTask, PsiReply reply)
        {
            (originatingTask as IPsiReplyTarget)?.OnReply(reply, reply.Status);
        }
    }
}
