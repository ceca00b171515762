// The lost halves of the alarm inputs and of the notify-var queue: their constructors and the
// subscription members that the present halves call.
using System;
using System.Collections.Generic;
using PlatformMessages;

namespace Torleren.PelnoVik.Alarm.Server
{
    public unsafe partial class AlarmInputIOTag
    {
        /// <summary>
        /// A value of -1 means "not subscribed". Subscribe and Unsubscribe both test it, and
        /// GetSubscriptionCount turns it into 0 or 1. A second Subscribe before an Unsubscribe
        /// therefore does nothing, and a second Unsubscribe also does nothing.
        /// </summary>
        private int m_hSubs = -1;

        /// <summary>Takes ownership of the tag reference (freed on dispose).</summary>
        public AlarmInputIOTag(TAGREF* pTagRef, byte bNot, int arrayOffset)
        {
            m_pTagRef = pTagRef;
            m_bNot = bNot;
            m_arrayOffset = arrayOffset;
            // The element is allocated with the native new and zeroed on the next line. Readers of
            // m_pElement then see a defined value before the first update arrives.
            m_pElement = (ELEMENT*)Module1.@new(41);
            *m_pElement = default(ELEMENT);
            // The handle-to-input map is created only when it is still null. Subscribe adds this
            // input under its handle, so code that holds only a handle can find the input.
            if (m_subsToInputMap == null)
            {
                m_subsToInputMap = new Dictionary<int, AlarmInputIOTag>();
            }
        }

        public virtual void Subscribe(int pollTime, double deadBand)
        {
            if (m_hSubs == -1)
            {
                // Poll time and deadband are stored even when TagRefSubscribe then returns -1. In
                // that case the handle stays -1 and nothing is added to the map, so a later call
                // tries again.
                m_pollTime = pollTime;
                m_deadBand = deadBand;
                m_hSubs = Module1.TagRefSubscribe(m_pTagRef, pollTime, deadBand);
                if (m_hSubs != -1)
                {
                    m_subsToInputMap[m_hSubs] = this;
                }
            }
        }

        public virtual void Unsubscribe()
        {
            if (m_hSubs != -1)
            {
                Module1.TagRefUnsubscribe(m_hSubs);
                // The map entry is removed while m_hSubs still holds the old handle. The handle is
                // reset only after that, so the entry and the handle are released together.
                m_subsToInputMap.Remove(m_hSubs);
                m_hSubs = -1;
            }
        }

        public virtual int GetSubscriptionCount()
        {
            return m_hSubs == -1 ? 0 : 1;
        }
    }

    public unsafe partial class AlarmInputCicode
    {
        /// <summary>The Cicode expression stays owned by the caller.</summary>
        public AlarmInputCicode(IAlarmEngine engine, CICODE64* pCicode, sbyte outputType, bool polled)
        {
            m_engine = engine;
            m_pCicode = pCicode;
            m_outputType = outputType;
            m_polled = polled;
            m_pElement = (ELEMENT*)Module1.@new(41);
            *m_pElement = default(ELEMENT);
        }

        /// <summary>The Cicode engine calls this through the subscription wrapper when the value changes.</summary>
        public void OnCicodeChanged()
        {
            // The startup evaluation is marked done even if reading the value fails. StateChanged
            // is raised only when CicodeGetValueAsElement returns 0.
            m_bStartupEvaluationDone = true;
            if (Module1.CicodeGetValueAsElement(m_pCicode, m_pElement) == 0)
            {
                raise_StateChanged(this);
            }
        }

        public virtual void Subscribe(int pollTime, double deadBand)
        {
            if (!m_bSubscribed)
            {
                // The native wrapper carries a reference to this object, which is how the Cicode
                // engine reaches OnCicodeChanged. When CicodeSubscribe returns anything but 0,
                // Dispose2 releases the wrapper straight away and the input stays unsubscribed.
                m_pThisNative = (AlarmInputCicodeSubscribedWrapper*)Module1.@new(8);
                *m_pThisNative = default(AlarmInputCicodeSubscribedWrapper);
                Module1.setCSharpObject((NativeSubscription*)m_pThisNative, this);
                m_bSubscribed = Module1.CicodeSubscribe(m_pCicode, (NativeSubscription*)m_pThisNative, pollTime) == 0;
                if (!m_bSubscribed)
                {
                    Dispose2();
                }
            }
        }

        public virtual void Unsubscribe()
        {
            if (m_bSubscribed)
            {
                Dispose2();
                m_bSubscribed = false;
            }
        }

        public virtual int GetSubscriptionCount()
        {
            return m_bSubscribed ? 1 : 0;
        }
    }

    public unsafe partial class AlarmInputNotified
    {
        public AlarmInputNotified(AlarmVarNotifyQueue queue, LONETAGREF64* pLoneTagRef)
        {
            m_queue = queue;
            m_pLoneTagRef = pLoneTagRef;
            m_pElement = (ELEMENT*)Module1.@new(41);
            *m_pElement = default(ELEMENT);
            // Initialize reads through m_pLoneTagRef, so it must run after that pointer is set.
            Initialize();
        }

        /// <summary>Takes the routing key (cluster and tag) from the tag reference.</summary>
        private void Initialize()
        {
            m_cluster = m_pLoneTagRef->Cluster;
            m_tag = m_pLoneTagRef->Tag;
            m_initialDataReceived = false;
        }

        /// <summary>The value of the notification at the head of the queue, when it is this input's.</summary>
        public virtual ELEMENT* GetElement()
        {
            // GetElement is the only place that sets initial data to true, and it does so only
            // once it has consumed a notification for this input. When no notification is waiting,
            // the last stored value is returned unchanged.
            AlarmVarNotification notification = m_queue.ReadData(this);
            if (notification != null)
            {
                double value;
                // The text is parsed with the invariant culture, so "1.5" always reads as one and
                // a half. If parsing fails, the element keeps its previous value. The notification
                // still counts as initial data and is still disposed.
                if (double.TryParse(new string(notification.pNotifyMsg->Value), System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture, out value))
                {
                    m_pElement->Value = value;
                }
                m_initialDataReceived = true;
                // The input that reads a notification disposes it once the value has been copied
                // out.
                notification.Dispose();
            }
            return m_pElement;
        }

        public virtual byte NotOperator()
        {
            return 0;
        }
    }

    public unsafe partial class AlarmVarNotification
    {
        /// <summary>Takes ownership of the message (deleted on dispose).</summary>
        public AlarmVarNotification(ALM_NOTIFY_VAR_MSG_EX* pNotifyMsg)
        {
            m_pNotifyMsg = pNotifyMsg;
            // Cluster and tag are copied out of the message when the notification is built. The
            // queue routes on these copies and never reads the message for them.
            m_cluster = pNotifyMsg->Cluster;
            m_tag = pNotifyMsg->Tag;
        }

        ~AlarmVarNotification()
        {
            // The finalizer runs the dispose logic with false, for a notification that was never
            // disposed explicitly.
            Dispose(false);
        }
    }

    public partial class AlarmVarNotifyQueue
    {
        /// <summary>Hands the notification to every queue with an input for its "tag.cluster".</summary>
        private static unsafe void Notify(short hTran, void* pInst, AlarmVarNotification notification)
        {
            List<AlarmVarNotifyQueue> queueList;
            string key = GenerateKey(notification.Cluster, notification.Tag);
            if (m_clusterAndTagToQueue.TryGetValue(key, out queueList) && queueList.Count > 0)
            {
                // ToArray takes a snapshot, so a queue list that changes during Enqueue does not
                // disturb the loop. The same notification object is handed to every matching
                // queue.
                foreach (AlarmVarNotifyQueue queue in queueList.ToArray())
                {
                    queue.Enqueue(notification);
                }
            }
            else
            {
                // No queue holds an input for this key, so the notification is written to the
                // notification log and then disposed here.
                Module1.WriteNotification(Module1.GetNotificationLog(), notification);
                notification.Dispose();
            }
        }
    }
}
