/*
 * Wraps an alarm count for a LegacyAdaptor and rebuilds its underlying data count when needed.
 * Each access stamps a last-access time, and IsExpired compares that stamp against the keep-alive
 * span. A new data count is requested through the adaptor's CreateDataCount task. Its callback,
 * run on the base TaskQueue, either attaches the new count or asks the adaptor to discard this
 * one. Count-change events call AlarmCountUnblock once the state leaves Connecting. Filter changes
 * start a rebuild, and filter unsubscription triggers a discard.
 */
using Torleren.Platform.Tasks;
using JaldeMex.AlmCommon;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using JaldeMex.Alarm.Client.Model;


namespace JaldeMex.Alarm.Client.Adaptor
{
	public class LegacyAdaptorAlarmCount : AlarmCount
	{
		public LegacyAdaptorAlarmCount(LegacyAdaptor legacyAdapter, string equipment, IAlarmFilter filter, string identity, int countHandle, AlarmCountType countType)
			: base(filter, identity, legacyAdapter.TaskQueue)
		{
			this.m_LegacyAdapter = legacyAdapter;
			this.m_equipment = equipment;
			this.m_CountHandle = countHandle;
			this.m_countType = countType;
			// The constructor stamps the access time with the same clock IsExpired is compared
			// against, so the keep-alive span starts from creation.
			this.m_lastAccessTime = LegacyAdaptor.GetSystemTimeAsInt64();
		}

		public int ID
		{
			get
			{
				return this.m_CountHandle;
			}
		}

		/// <summary>
		/// Keep-alive span in milliseconds. It stays 0 until set, and at 0 the count expires as
		/// soon as the current time reaches the last access.
		/// </summary>
		public int KeepAlive
		{
			get
			{
				return this.m_keepAliveMilliseconds;
			}
			set
			{
				this.m_keepAliveMilliseconds = value;
			}
		}

		public AlarmCountType CountType
		{
			get
			{
				return this.m_countType;
			}
		}

		public void UpdateAccessTime()
		{
			// A rebuild starts only when none is pending, no data count is attached and the state
			// is not Error. This keeps duplicate CreateDataCount tasks from being queued.
			if (!this.m_creatingDataCount && !base.HasDataCount() && base.Results.CountState != DataCountState.Error)
			{
				this.BeginAssignNewDataCount();
			}
			this.m_lastAccessTime = LegacyAdaptor.GetSystemTimeAsInt64();
			GC.KeepAlive(this);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsExpired(long currentTime)
		{
			// The milliseconds are scaled at 10,000 stamp units each. Example: last access
			// 1,000,000,000 with KeepAlive 5000 expires once currentTime reaches 1,050,000,000.
			return currentTime >= (long)this.m_keepAliveMilliseconds * 10000L + this.m_lastAccessTime;
		}

		public IAlarmFilter GetAlarmFilter()
		{
			return base.Filter;
		}

		protected override void ReceivedCountChangedEvent(IDataCountChangedEventArgs dataReadyEventArgs)
		{
			LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"), new FormatHelper[]
			{
				LegacyAdaptor.FormattedMethodName("LegacyAdaptorAlarmCount::ReceivedCountChangedEvent"),
				FormatHelper.Create(" OldCount={0} NewCount={1} State={2} Identity={3}", new object[]
				{
					dataReadyEventArgs.OldCount,
					dataReadyEventArgs.NewCount,
					dataReadyEventArgs.State,
					base.Identity
				})
			});
			base.ReceivedCountChangedEvent(dataReadyEventArgs);
			// Connecting is transitional, so the adaptor is only told to unblock once the state
			// settles. On Error or Disconnected the data count is replaced with null. A later
			// UpdateAccessTime rebuilds it only if the state is not Error.
			if (dataReadyEventArgs.State != DataCountState.Connecting)
			{
				this.m_LegacyAdapter.AlarmCountUnblock(this);
				if (dataReadyEventArgs.State == DataCountState.Error || dataReadyEventArgs.State == DataCountState.Disconnected)
				{
					base.AssignNewDataCount(null);
				}
			}
		}

		protected override void ReceivedFilterModifiedEvent(FilterModifiedEventArgs args)
		{
			LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"), new FormatHelper[]
			{
				LegacyAdaptor.FormattedMethodName("LegacyAdaptorAlarmCount::ReceivedFilterModifiedEvent"),
				FormatHelper.Create("Identity={0}", new object[]
				{
					base.Identity
				})
			});
			// Any filter change requests a fresh data count built from the current Filter.
			this.BeginAssignNewDataCount();
		}

		protected override void ReceivedFilterUnsubscribedEvent()
		{
			this.m_LegacyAdapter.AlarmCountDiscard(this);
		}

		private void BeginAssignNewDataCount()
		{
			LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"), new FormatHelper[]
			{
				LegacyAdaptor.FormattedMethodName("LegacyAdaptorAlarmCount::BeginAssignNewDataCount")
			});
			// The flag is set before the request so that UpdateAccessTime won't start a second
			// one. It is cleared here if no task comes back, or otherwise in the callback.
			this.m_creatingDataCount = true;
			ITask<IDataCount> task = this.m_LegacyAdapter.CreateDataCount(base.Filter, this.m_countType, this.m_equipment);
			if (task != null)
			{
				((ITask)task).Completed.Register(base.TaskQueue, new TaskCallbackMethod<ITask>(this.CreateDataCountTaskCallback), true);
				((ITask)task).Enqueue();
			}
			else
			{
				this.m_creatingDataCount = false;
			}
			GC.KeepAlive(this);
		}

		private void CreateDataCountTaskCallback(ITask task)
		{
			LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"), new FormatHelper[]
			{
				LegacyAdaptor.FormattedMethodName("LegacyAdaptorAlarmCount::CreateDataCountTaskCallback"),
				FormatHelper.Create(" task={0}", new object[]
				{
					(task != null) ? task.ToString() : "<null>"
				})
			});
			// A task that is not an ITask<IDataCount> leaves this count untouched. A null Prop1
			// result makes the adaptor discard this count.
			ITask<IDataCount> dataCountTask = task as ITask<IDataCount>;
			if (dataCountTask != null)
			{
				IDataCount dataCount = dataCountTask.Prop1;
				if (dataCount != null)
				{
					base.AssignNewDataCount(dataCount);
				}
				else
				{
					this.m_LegacyAdapter.AlarmCountDiscard(this);
				}
			}
			// Cleared on every path so that a later UpdateAccessTime can retry.
			this.m_creatingDataCount = false;
		}

		private LegacyAdaptor m_LegacyAdapter;

		/// <summary>
		/// Last-access stamp from GetSystemTimeAsInt64, refreshed by UpdateAccessTime.
		/// </summary>
		private long m_lastAccessTime;

		private int m_keepAliveMilliseconds;

		private int m_CountHandle;

		private AlarmCountType m_countType;

		private string m_equipment;

		/// <summary>
		/// True while a CreateDataCount request is outstanding.
		/// </summary>
		private bool m_creatingDataCount;
	}
}
