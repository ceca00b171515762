/*
 * Opens alarm event queues for the current alarm model and user session, gives each one a short
 * handle through a HandleManager, reads rows from them as AlarmData, and releases them singly or
 * per session. Model and UserSession must be set before Open, which builds an alarm filter, asks
 * the model for a queue, registers it and keeps it as the tracked queue that IsReady reports on.
 * Releasing a queue always means enqueueing the task its Release returns, if there is one.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Torleren.Platform.Tasks;
using JaldeMex.AlmCommon;
using MELTALIX.ManagedUtilCommon;

namespace JaldeMex.Alarm.Client.Adaptor
{
	public class EventQueueManager
	{
		#region Members
		private IAlarmModel m_alarmModel;


		#region HandleManager
		private HandleManager<IEventQueue> m_handleManager;
		#endregion

		#endregion

		#region Members
		private IUserConnectionSession m_userSession;

		public IAlarmModel Model
		{
			get
			{
				return m_alarmModel;
			}
			set
			{
				m_alarmModel = value;
			}
		}

		public IUserConnectionSession UserSession
		{
			get { return m_userSession; }
			set { m_userSession = value; }
		}

		public bool IsReady
		{
			get
			{
				// IsReady follows only the queue from the latest Open, so it is false after Open
				// fails or after that queue is closed, even if other handles are still open.
				if (m_eventQueue == null) return false;
				return m_eventQueue.IsReady;
			}
		}
		#endregion

		private IEventQueue m_eventQueue;

		public EventQueueManager()
		{
			m_handleManager = new HandleManager<IEventQueue>();
			m_eventQueue = null;
		}

		#region Functions

		public short Open(FilterType type, string rowFilter, string fields, string orderByKeys, string clusters)
		{
			LoggingHelper.WriteLog(
				LoggingConstraint.Create(
					30,
					TraceEventType.Information,
					"AlarmClientAdaptor"),
				LegacyAdaptor.FormattedMethodName("EventQueueManager::Open"),
				FormatHelper.Create(" userName={0}", m_userSession != null ? (m_userSession.IsGuestUserSession ? "Guest" : m_userSession.UserCredential.UserName) : "Null Session")
				);

			// -1 is returned when the filter cannot be built, the model gives no queue, or no
			// handle can be assigned.
			short returnValue = -1;
			// The tracked queue is cleared before anything else, so a failed Open leaves IsReady
			// false.
			m_eventQueue = null;

			IAlarmFilter filter = m_alarmModel.CreateFilter(FilterType.Alarm, rowFilter, fields, orderByKeys, clusters);

			if (filter != null)
			{
				IUserConnectionSession session = m_userSession;
				m_eventQueue = m_alarmModel.CreateEventQueue(filter, session);
				IEventQueue eventQueue = m_eventQueue;
				if (eventQueue != null)
				{
					returnValue = (short)m_handleManager.Add(eventQueue);
					if (returnValue == -1) // No space for the queue, have to release the eventqueue
					{
						// The queue never got a handle, so it is released here and nothing else
						// refers to it.
						ITask task = m_eventQueue.Release();
						if (task != null)
						{
							task.Enqueue();
						}
						m_eventQueue = null;
					}
				}
			}

			return returnValue;
		}

		public void Close(short hQue)
		{
			LoggingHelper.WriteLog(
				LoggingConstraint.Create(
					30,
					TraceEventType.Information,
					"AlarmClientAdaptor"),
				LegacyAdaptor.FormattedMethodName("EventQueueManager::Close"),
				FormatHelper.Create(" userName={0}", m_userSession != null ? (m_userSession.IsGuestUserSession ? "Guest" : m_userSession.UserCredential.UserName) : "Null Session")
				);

			// When the handle is unknown, Remove gives null and nothing is released.
			IEventQueue eventQueue = m_handleManager.Remove(hQue);

			if (eventQueue != null)
			{
				// The tracked queue is cleared only when it is the one being closed, so closing an
				// older handle leaves IsReady alone.
				if (m_eventQueue == eventQueue)
				{
					m_eventQueue = null;
				}

				ITask task = eventQueue.Release();

				if (task != null)
				{
					task.Enqueue();
				}
			}
		}

		public void CloseUserSession(IUserConnectionSession session)
		{
			// The log line reads session members directly, so the session passed in must not be
			// null.
			LoggingHelper.WriteLog(
				LoggingConstraint.Create(
					30,
					TraceEventType.Information,
					"AlarmClientAdaptor"),
				LegacyAdaptor.FormattedMethodName("EventQueueManager::CloseUserSession"),
				FormatHelper.Create(" userName={0}", session.IsGuestUserSession ? "Guest" : session.UserCredential.UserName)
				);

			foreach (int handle in m_handleManager.Handles)
			{
				IEventQueue eventQueue = m_handleManager.Find(handle);
				// Queues are matched to the session by reference, and each match is released and
				// unregistered.
				if (eventQueue != null && eventQueue.Session == session)
				{
					ITask task = eventQueue.Release();
					if (task != null)
					{
						task.Enqueue();
					}
					m_handleManager.Remove(handle);
				}
			}
		}

		public AlarmData Read(short hQue)
		{
			AlarmData data = null;

			// Returns null when the handle is unknown or the queue has no row to read.
			IEventQueue eventQueue = m_handleManager.Find(hQue);
			if (eventQueue != null)
			{
				IAlarmRow row = eventQueue.Read();
				if (row != null)
				{
					data = AlarmData.GetAlarmDataFromRow(row);
				}
			}
			return data;
		}

		#endregion
	}
}
