/*
 * Turns reads, writes and subscription changes on one tag into PSI requests, each wrapped in a
 * request task whose resolver asks the client for the tag's session only when the task runs.
 * TagRead, TagWrite and Release hand back tasks without enqueuing them, while subscribe and
 * unsubscribe requests are enqueued at once. Subscriptions live in a locked list on the tag and
 * are also registered with the client when it is a ClientBase. Each subscription carries a
 * process-wide id that the requests send, and its values arrive through OnValueChanged.
 */
namespace Torleren.Platform.PSI.Client
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Torleren.Platform.PSI.Interfaces;
    using Torleren.Platform.Tasks;
    using Torleren.Platform.Transport;

    public delegate void ValueChangedEventHandler(ISubscription subscription);

    /// <summary>
    /// A subscription's latest value and its change event.
    /// </summary>
    public interface ISubscription
    {
        TagValue Value { get; }

        event ValueChangedEventHandler ValueChanged;
    }

    /// <summary>
    /// A tag on the IO server that serves its cluster: read, write and the subscriptions to it.
    /// </summary>
    public class RemoteTagProxy
    {
        private readonly ITaskQueue taskQueue;
        private readonly IClient client;
        private readonly List<RemoteSubscriptionProxy> subscriptions = new List<RemoteSubscriptionProxy>();

        public RemoteTagProxy(ITaskQueue taskQueue, TagReference tagReference, IClient client)
        {
            this.taskQueue = taskQueue ?? throw new ArgumentNullException(nameof(taskQueue));
            TagReference = tagReference ?? throw new ArgumentNullException(nameof(tagReference));
            this.client = client ?? throw new ArgumentNullException(nameof(client));
        }

        public TagReference TagReference { get; }

        /// <summary>Reads the tag; a failed read gives a value of null with a bad quality.</summary>
        public ITask<TagValue> TagRead(string userData, List<PSIAttribute> attributes)
        {
            // Inside the mapping, the status is the reply's own when a reply came. A success reply
            // with values gives its first value. A lost reply or a lost session
            // (DisconnectedError) gives null with BadNotConnected. Any other case, such as a
            // success reply with no values or an error status, gives null with
            // BadConfigurationError, stamped with the time of mapping.
            return new PsiRequestTask<TagValue>(taskQueue, () => client.ResolveSession(TagReference), Request(PsiOperation.Read), (reply, status) =>
                status == OperationStatus.Success && reply != null && reply.Values.Count > 0
                    ? reply.Values[0].ToTagValue()
                    : new TagValue(null, status == OperationStatus.DisconnectedError ? Quality.BadNotConnected : Quality.BadConfigurationError, new Timestamp(DateTime.UtcNow)));
        }

        /// <summary>
        /// Writes the value (at indices[0] of an array tag); writeStatus is filled in when the server answers.
        /// </summary>
        public ITask<Tuple<TagWriteStatus, IList<PSIAttribute>>> TagWrite(string userData, IPSIValue value, int[] indices, List<PSIAttribute> attributes, out TagWriteStatus writeStatus, IUser user)
        {
            // The status object exists before the task runs, so the out parameter hands it to the
            // caller at once. Only its GeneralStatus is set, when the mapping runs, from the
            // reply's status, the resolver's status or DisconnectedError.
            var status = new TagWriteStatus();
            writeStatus = status;
            var request = Request(PsiOperation.Write);
            // Only the first index is sent; null or empty indices send 0.
            request.Index = indices?.FirstOrDefault() ?? 0;
            // The value is sent with GoodGeneral quality and the time of this call, not the time
            // of the send.
            request.Values.Add(PsiWireValue.From(new TagValue(value, Quality.GoodGeneral, new Timestamp(DateTime.UtcNow))));
            return new PsiRequestTask<Tuple<TagWriteStatus, IList<PSIAttribute>>>(taskQueue, () => client.ResolveSession(TagReference), request, (reply, result) =>
            {
                status.GeneralStatus = result;
                // A null attribute list comes back as an empty one; nothing from the reply beyond
                // its status is returned.
                return Tuple.Create(status, (IList<PSIAttribute>)attributes ?? new List<PSIAttribute>());
            });
        }

        /// <summary>Lets the tag go: its subscriptions end.</summary>
        public ITask Release()
        {
            return new PsiActionTask(taskQueue, () =>
            {
                RemoteSubscriptionProxy[] current;
                lock (subscriptions)
                {
                    // A snapshot is taken because RemoveSubscription takes the same lock and
                    // removes from the list, which would break a loop over the list itself.
                    current = subscriptions.ToArray();
                }

                foreach (var subscription in current)
                {
                    RemoveSubscription(subscription);
                }
            });
        }

        /// <summary>
        /// The subscription is listed on the tag and with the client before the Subscribe request
        /// goes out.
        /// </summary>
        public void AddSubscription(RemoteSubscriptionProxy subscription)
        {
            lock (subscriptions)
            {
                subscriptions.Add(subscription);
            }

            (client as ClientBase)?.AddSubscription(subscription);
            SendSubscribe(subscription);
        }

        public void RemoveSubscription(RemoteSubscriptionProxy subscription)
        {
            lock (subscriptions)
            {
                subscriptions.Remove(subscription);
            }

            (client as ClientBase)?.RemoveSubscription(subscription);
            var request = Request(PsiOperation.Unsubscribe);
            request.SubscriptionId = subscription.Id;
            // The reply is mapped to itself and the task is not kept, so the outcome of the
            // Unsubscribe is not looked at.
            new PsiRequestTask<PsiReply>(taskQueue, () => client.ResolveSession(TagReference), request, (reply, status) => reply).Enqueue();
        }

        internal void SendSubscribe(RemoteSubscriptionProxy subscription)
        {
            var request = Request(PsiOperation.Subscribe);
            request.SubscriptionId = subscription.Id;
            new PsiRequestTask<PsiReply>(taskQueue, () => client.ResolveSession(TagReference), request, (reply, status) => reply).Enqueue();
        }

        private PsiRequest Request(PsiOperation operation)
        {
            return new PsiRequest { Operation = operation, Cluster = TagReference.Cluster ?? string.Empty, Tag = TagReference.Tag };
        }
    }

    /// <summary>
    /// A subscription to a tag: the IO server sends the tag's value when it subscribes and on each change.
    /// </summary>
    public class RemoteSubscriptionProxy : ISubscription
    {
        /// <summary>
        /// Shared by all subscriptions. Interlocked.Increment makes each id unique across threads,
        /// starting at 1, until the counter wraps past int.MaxValue.
        /// </summary>
        private static int lastId;

        public RemoteSubscriptionProxy(ITaskQueue taskQueue, RemoteTagProxy tag, TagReference tagReference, string name, List<PSIAttribute> options)
        {
            TaskQueue = taskQueue;
            Tag = tag ?? throw new ArgumentNullException(nameof(tag));
            TagReference = tagReference;
            Name = name;
            Options = options ?? new List<PSIAttribute>();
            Id = Interlocked.Increment(ref lastId);
        }

        public event ValueChangedEventHandler ValueChanged;

        public int Id { get; }

        public ITaskQueue TaskQueue { get; }

        public RemoteTagProxy Tag { get; }

        public TagReference TagReference { get; }

        public string Name { get; }

        public IList<PSIAttribute> Options { get; }

        public TagValue Value { get; private set; }

        /// <summary>
        /// Value is set before the event, so handlers that read Value see the new one; the handlers
        /// run on the caller's thread.
        /// </summary>
        internal void OnValueChanged(TagValue value)
        {
            Value = value;
            ValueChanged?.Invoke(this);
        }
    }
}
