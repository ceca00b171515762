/*
 * Carries native variable-notify messages to the inputs that subscribed to them.
 * AlarmVarNotification owns one native message and frees it at most once on either dispose path.
 * Each AlarmVarNotifyQueue keeps a FIFO and a map from a cluster and tag key to its input. A
 * static map, shared by all queues, lists every queue registered for each key. Enqueue queues a
 * message whose key has an input and notifies that input; other messages are only logged. ReadData
 * hands out the head of the queue only to the input it belongs to.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using PlatformMessages;

namespace Torleren.PelnoVik.Alarm.Server
{
    public partial class AlarmVarNotification : IDisposable
    {
        /// <summary>
        /// Native message owned by this wrapper; released by ReleaseMessage.
        /// </summary>
        private unsafe ALM_NOTIFY_VAR_MSG_EX* m_pNotifyMsg;
        private unsafe sbyte* m_cluster;
        private unsafe sbyte* m_tag;

        public unsafe ALM_NOTIFY_VAR_MSG_EX* pNotifyMsg
        {
            get { return m_pNotifyMsg; }
        }

        public unsafe sbyte* Cluster
        {
            get { return m_cluster; }
        }

        public unsafe sbyte* Tag
        {
            get { return m_tag; }
        }

        private void DisposeManaged()
        {
            ReleaseMessage();
        }

        /// <summary>
        /// The null check and the reset mean repeated calls free the message at most once.
        /// </summary>
        private unsafe void ReleaseMessage()
        {
            //delete the notify msg if we haven't already done this
            if (m_pNotifyMsg != null)
            {
                Module1.delete(m_pNotifyMsg, 273);
                m_pNotifyMsg = null;
            }
        }
     
        #region IDisposable Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        /// <param name="disposing">Set to true when disposing, false when finalizing. Used to indicate
        /// is object should release managed objects during dispose.</param>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(Boolean disposing)
        {
            // Both paths release the native message, because the finalizer must also free it.
            if (disposing)
            {
                DisposeManaged();
            }
            else
            {
                ReleaseMessage();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        #endregion
    }

    /// <summary>
    /// This queue ensures that inputs subscribed to NotifyVar data are 
    /// given the data they expect.
    /// </summary>
    public partial class AlarmVarNotifyQueue
    {
        #region Private data

        /// <summary>
        /// Static and null until the first queue is constructed; Notify checks it to drop messages
        /// when no queue exists.
        /// </summary>
        static Dictionary<String, List<AlarmVarNotifyQueue>> m_clusterAndTagToQueue;

        /// <summary>
        /// One input per key in each queue; registering the same key again replaces the earlier
        /// input.
        /// </summary>
        Dictionary<String, AlarmInputNotified> m_clusterAndTagToInput;

        /// <summary>
        /// FIFO of notifications for registered inputs, consumed by ReadData.
        /// </summary>
        Queue<AlarmVarNotification> m_queue;

        #endregion Private data

        #region Construction/destruction

        public AlarmVarNotifyQueue()
        {
            m_queue = new Queue<AlarmVarNotification>();
            m_clusterAndTagToInput = new Dictionary<string, AlarmInputNotified>();
            if (m_clusterAndTagToQueue == null)
                m_clusterAndTagToQueue = new Dictionary<String, List<AlarmVarNotifyQueue>>();
        }

        #endregion Construction/destruction

        #region Public functions (inc MMTs)
    
        public virtual unsafe void RegisterInput(AlarmInputNotified input)
        {
            List<AlarmVarNotifyQueue> queueList = null;
            String key = GenerateKey(input.Cluster, input.Tag);

            m_clusterAndTagToInput[key] = input;

            queueList = null;

            //need to insert this instance into list of queues that need to 
            //be notified for this cluster and tag
            if (!m_clusterAndTagToQueue.TryGetValue(key, out queueList))
            {
                queueList = new List<AlarmVarNotifyQueue>();
                m_clusterAndTagToQueue.Add(key, queueList);
            }
            // Each RegisterInput call appends this queue once more; UnregisterInput removes a
            // single occurrence.
            queueList.Add(this);
        }


        public virtual unsafe void UnregisterInput(AlarmInputNotified input)
        {
            String key;
            List<AlarmVarNotifyQueue> queueList = null;

            key = GenerateKey(input.Cluster, input.Tag);

            //ignore attempts to unregister anything that isn't here
            if (m_clusterAndTagToInput.Remove(key))
            {
                queueList = null;
                // A list left empty stays in the static map under its key.
                if (m_clusterAndTagToQueue.TryGetValue(key, out queueList))
                {
                    queueList.Remove(this);
                }
            }
        }

        public virtual unsafe AlarmVarNotification ReadData(AlarmInputNotified input)
        {
            // An empty queue returns null.
            if (m_queue.Count == 0)
            {
                GC.KeepAlive(this);
                return null;
            }

            AlarmVarNotification notification = m_queue.Peek();

            // Case-insensitive comparison of at most 255 characters, on both tag and cluster.
            if ((Module1._strnicmp(notification.Tag, input.Tag, 255UL) == 0) &&
                (Module1._strnicmp(notification.Cluster, input.Cluster, 255UL) == 0))
            {
                // Only a head that matches is logged and dequeued. For example, if the head is for
                // tag B and input A calls this, A gets null and the head waits until B reads it.
                Module1.WriteNotification(Module1.GetNotificationLog(), notification);
                notification = m_queue.Dequeue();
            }
            else
            {
                notification = null;
            }
            GC.KeepAlive(this);
            return notification;
        }

        /// <summary>
        /// Does nothing until some queue has been constructed, so no notification object is built
        /// when no queue exists.
        /// </summary>
        public static unsafe void Notify(Int16 hTran, void* pInst, ALM_NOTIFY_VAR_MSG_EX* pNotifyMsg)
        {
            //might be no subscriber for alarm notify var messages.  Don't queue in this case
            if (m_clusterAndTagToQueue != null)
            {
                AlarmVarNotification notification = new AlarmVarNotification(pNotifyMsg);
                Notify(hTran, pInst, notification);
            }
        }

        /// <summary>
        /// Builds "tag.cluster" in lower case; tag "Pump1" and cluster "Site" give "pump1.site", so
        /// lookups ignore case.
        /// </summary>
        private static unsafe String GenerateKey(sbyte * sCluster, sbyte * sTag)
        {
            return ((new String(sTag)) + '.' + (new String(sCluster))).ToLower();
        }

        private unsafe void Enqueue(AlarmVarNotification notification)
        {
            AlarmInputNotified input = null;
            String key = GenerateKey(notification.Cluster, notification.Tag);
            input = null;
            // No input registered for the key means the message is logged and not queued.
            if (m_clusterAndTagToInput.TryGetValue(key, out input))
            {
                // Queued before the input is notified, so a ReadData call made from a StateChanged
                // handler can find it.
                m_queue.Enqueue(notification);

                input.Notify(notification);
            }
            else
            {
                //this message relates to a tag we're not subscribed to
                Module1.WriteNotification(Module1.GetNotificationLog(), notification);
            }
            GC.KeepAlive(this);
        }
        
        #endregion Public functions (inc MMTs)

    }
}
