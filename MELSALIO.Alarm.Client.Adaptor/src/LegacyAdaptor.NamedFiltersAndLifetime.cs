/*
 * Manages named alarm filters, builds period-sampled alarm series from a view's rows, sets query
 * boundaries on views, and issues alarm commands, either on picked rows or on a category, priority
 * or cluster context. Named filters live in m_namedAlarmFilters. Destroying one removes it from
 * the map, clears its name from the control blocks, sends an unsubscribe task, and removes the
 * name from every destroy-on-condition list. Whenever a caller handle is given, the command or
 * unsubscribe task is first recorded in m_commands or m_blockedCicodeTasks with that handle, and
 * its completion callback is registered on m_callbackTaskQueue. Only then is the task enqueued, so
 * the handler can map the finished task back to the handle. The constructor creates the
 * collections these methods use, and dispose() nulls them again.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;

using Torleren.PelnoVik.User;

using AlmCommon = JaldeMex.AlmCommon;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using Model = JaldeMex.Alarm.Client.Model;
using Model_Interfaces = JaldeMex.Alarm.Client.Model.Interfaces;
using MELTALIX.ManagedUtilCommon;

namespace JaldeMex.Alarm.Client.Adaptor
{
	public partial class LegacyAdaptor : IDisposable
	{
		/// <summary>
		/// Logs whether the filter exists, then tears it down. Returns true only when a filter with
		/// that name was registered. A cicodeHandle of -1 means nobody waits for the unsubscribe;
		/// any other value is kept against the task so NamedAlarmFilterDestroyCallback can report
		/// it. GC.KeepAlive(this) here and in the other methods keeps the adaptor reachable until
		/// the call is done.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool NamedAlarmFilterDestroy(string alarmFilterName, short cicodeHandle)
		{
			AlmCommon.LoggingHelper.WriteLog(
				AlmCommon.LoggingConstraint.Create(
					30,
					System.Diagnostics.TraceEventType.Information,
					"AlarmClientAdaptor"),
				FormattedMethodName("LegacyAdaptor::NamedAlarmFilterDestroy"),
				JaldeMex.AlmCommon.FormatHelper.Create(" alarmFilterName={0} exists={1}",
					(alarmFilterName != null) ? alarmFilterName : "<null>",
					NamedAlarmFilterExists(alarmFilterName)));

			if ((alarmFilterName != null) && (m_namedAlarmFilters != null))
			{
				AlmCommon.IAlarmFilter filter = null;
				if (m_namedAlarmFilters.TryGetValue(alarmFilterName, out filter))
				{
					// The name leaves the map before the unsubscribe is even sent, so
					// NamedAlarmFilterExists and NamedAlarmFilterFind stop seeing it at once,
					// while the server side is still unsubscribing.
					m_namedAlarmFilters.Remove(alarmFilterName);
					this.ClearFilterNameInALMCB(alarmFilterName);

					var unsubscribeTask = filter.SendUnsubscribe();
					if (cicodeHandle != -1)
					{
						// The task-to-handle entry and the callback registration must both be in
						// place before Enqueue, otherwise a fast completion could find no handle.
						m_blockedCicodeTasks.Add(unsubscribeTask, cicodeHandle);
						unsubscribeTask.Completed.Register(m_callbackTaskQueue, NamedAlarmFilterDestroyCallback, true);
					}
					unsubscribeTask.Enqueue();

					// Every condition list drops this name, so no pending condition still refers
					// to the destroyed filter.
					if (m_namedAlarmFiltersDestroyOnCondition != null)
					{
						foreach (var kvp in m_namedAlarmFiltersDestroyOnCondition)
						{
							kvp.Value.Remove(alarmFilterName);
						}
					}
					GC.KeepAlive(this);
					return true;
				}
				GC.KeepAlive(this);
			}
			return false;
		}

		/// <summary>
		/// Adds the name to the list for a condition pair, creating the list on first use. Tuple
		/// compares by value, so equal (short, short) pairs share one list. A null name or
		/// condition is ignored. The same name can be listed twice, and nothing checks that the
		/// filter exists.
		/// </summary>
		public void NamedAlarmFilterDestroyOn(string alarmFilterName, Tuple<short, short> condition)
		{
			if (alarmFilterName != null && condition != null)
			{
				if (!m_namedAlarmFiltersDestroyOnCondition.ContainsKey(condition))
				{
					m_namedAlarmFiltersDestroyOnCondition.Add(condition, new List<string>());
				}
				m_namedAlarmFiltersDestroyOnCondition[condition].Add(alarmFilterName);
			}
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Returns false for a null name or when the map is null.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool NamedAlarmFilterExists(string alarmFilterName)
		{
			var retVal = false;
			if (alarmFilterName != null && m_namedAlarmFilters != null)
			{
				retVal = m_namedAlarmFilters.ContainsKey(alarmFilterName);
			}
			GC.KeepAlive(this);
			return retVal;
		}

		/// <summary>
		/// Returns the registered filter, or null for a null name, an unknown name or a null map.
		/// </summary>
		public AlmCommon.IAlarmFilter NamedAlarmFilterFind(string alarmFilterName)
		{
			AlmCommon.IAlarmFilter retVal = null;
			if (alarmFilterName != null && m_namedAlarmFilters != null)
			{
				if (m_namedAlarmFilters.TryGetValue(alarmFilterName, out retVal))
				{
					GC.KeepAlive(this);
					return retVal;
				}
			}
			return null;
		}

		/// <summary>
		/// Times are FILETIME values (100 ns units), as FromFileTimeUtc shows, and period uses the
		/// same unit. Begin is moved one period before startTime. End is rounded up to the next
		/// whole period counted from startTime: start 1000, end 3500, period 1000 gives
		/// (2500/1000)*1000+1000 = 3000, which is below 3500, so End becomes 4000. With period 0,
		/// End stays endTime and no DeltaTime is set.
		/// </summary>
		public short SetQueryBoundaries(short hView, string tag, string cluster, long startTime, long endTime, long period)
		{
			if (hView == -1)
			{
				return ((short)AlarmClientLegacyError.InvalidHandle);
			}

			// A negative period, a reversed range or an empty tag is rejected. An equal start and
			// end and a null cluster are accepted.
			if ((period < 0) || (startTime > endTime) || string.IsNullOrEmpty(tag))
			{
				GC.KeepAlive(this);
				return ((short)AlarmClientLegacyError.BadArgument);
			}

			// An unknown handle and a view without boundary support both give
			// AlarmCurrentViewDoesNotSupportBoundaries.
			AlmCommon.IAlarmView view = this.GetView(hView);
			if (null == view)
			{
				return ((short)AlarmClientLegacyError.AlarmCurrentViewDoesNotSupportBoundaries);
			}
			Model_Interfaces.IAlarmQueryBoundaries queryableView = view as Model_Interfaces.IAlarmQueryBoundaries;
			if (null == queryableView)
			{
				return ((short)AlarmClientLegacyError.AlarmCurrentViewDoesNotSupportBoundaries);
			}

			Model_Interfaces.QueryBoundaries boundaries = new Model_Interfaces.QueryBoundaries();
			boundaries.TagName = tag;
			boundaries.Cluster = cluster;
			var beginTime = DateTime.FromFileTimeUtc(startTime - period);
			boundaries.Begin = beginTime;
			long actualEndTime = (period > 0) ? (((endTime - startTime) / period) * period) + startTime : endTime;
			if (actualEndTime < endTime)
			{
				actualEndTime += period;
			}
			DateTime endDateTime = DateTime.FromFileTimeUtc(actualEndTime);
			boundaries.End = endDateTime;

			boundaries.ViewableAreas = this.GetDefaultUserAreaArray();
			if (period > 0)
			{
				// TimeSpan(long) counts 100 ns ticks, the same unit as period, so the value
				// carries over unchanged.
				TimeSpan deltaTimeSpan = new TimeSpan(period);
				TimeSpan? deltaTimeSpanN = new Nullable<TimeSpan>(deltaTimeSpan);
				boundaries.DeltaTime = deltaTimeSpanN;
			}

			// Success only means the boundary task was enqueued, not that the view has applied it.
			// A null task is reported as lack of support.
			var setBoundariesTask = queryableView.SetBoundaries(boundaries);
			if (null != setBoundariesTask)
			{
				setBoundariesTask.Enqueue();
				GC.KeepAlive(this);
				return ((short)JaldeMex.Alarm.Common.AlarmClientError.Success);
			}

			return ((short)AlarmClientLegacyError.AlarmCurrentViewDoesNotSupportBoundaries);
		}

		/// <summary>
		/// The out list is replaced at once, so on any early return the caller gets an empty list.
		/// Rows are read from the last index down to 0. The scans below rely on record times rising
		/// as the index falls. An unknown handle gives InvalidView_, and a view with null or no
		/// rows returns 0 with no samples.
		/// </summary>
		public short GetAlarmSamples(short hView, long startTime, long endTime, long period, ref List<AlarmSample> samples)
		{
			// Constant true, so the test further down is just whether a row at or before startTime
			// was found.
			bool findAllBoundaries = true; 
			samples = new List<AlarmSample>();

			AlmCommon.IAlarmView view = m_alarmViews.Find(hView);
			if (null != view)
			{
				Model_Interfaces.IAlarmQueryBoundaries queryBoundaries = view as Model_Interfaces.IAlarmQueryBoundaries;

				if (null == queryBoundaries)
				{
					GC.KeepAlive(this);
					return (short)AlarmClientLegacyError.AlarmCurrentViewDoesNotSupportBoundaries;
				}

				short ret = 0;
				if (null != view.Rows)
				{
					int alarmsCount = view.Rows.Count;
					if (0 != alarmsCount)
					{
						int index = alarmsCount - 1;
						// A period of at most 100000 units (10 ms) switches to raw mode. Each row
						// becomes one sample with its state, comment and record time, whatever
						// startTime and endTime are.
						if (period <= 100000)
						{
							for (; index >= 0; index--)
							{
								AlmCommon.IAlarmRow row = view[index];
								AlarmValue value = new AlarmValue(row.StateNumeric);
								value.Good = true;
								value.Multiple = false;
								AlarmSample sample = new AlarmSample();
								long rowRecordTime;
								// A default time (zero ticks) is reported as 0 rather than passed
								// to ToFileTimeUtc, which throws for dates before 1601.
								if (0 < row.RecordTime.Ticks)
								{
									rowRecordTime = row.RecordTime.ToFileTimeUtc();
								}
								else
								{
									rowRecordTime = 0;
								}
								sample.Time = rowRecordTime;
								sample.Value = value;
								sample.Comment = row.AlarmComment;
								samples.Add(sample);
							}
							GC.KeepAlive(this);
							return 0;
						}

						// Walks from the oldest end and stops at the first row later than
						// startTime. indexRow ends as the latest row at or before startTime.
						// startTimeFound stays false when the first row read is already later, and
						// index is then left at that row.
						bool startTimeFound = false;
						AlmCommon.IAlarmRow indexRow = null;
						for (; index >= 0; index--)
						{
							AlmCommon.IAlarmRow row = view[index];
							long indexRowRecordTime;
							if (0 < row.RecordTime.Ticks)
							{
								indexRowRecordTime = row.RecordTime.ToFileTimeUtc();
							}
							else
							{
								indexRowRecordTime = 0;
							}

							if (indexRowRecordTime > startTime)
							{
								break;
							}
							startTimeFound = true;
							indexRow = row;
						}

						if (startTimeFound == findAllBoundaries)
						{
							long indexRowRecordTime;
							if (0 < indexRow.RecordTime.Ticks)
							{
								indexRowRecordTime = indexRow.RecordTime.ToFileTimeUtc();
							}
							else
							{
								indexRowRecordTime = 0;
							}

							long iteratorTime;
							// Both branches give the first point on the grid startTime + k*period
							// at or after the row's time. With start 10000, row 7500 and period
							// 1000, the else branch gives 10000 - (2500/1000)*1000 = 8000. Since
							// indexRow is never later than startTime, the first branch only runs
							// when the times are equal.
							if (startTime <= indexRowRecordTime)
							{
								iteratorTime = ((indexRowRecordTime - startTime) / period) * period + startTime;
								if (iteratorTime < indexRowRecordTime)
								{
									iteratorTime += period;
								}
							}
							else
							{
								long alarmViewStartTime = startTime - (((startTime - indexRowRecordTime) / period) * period);
								iteratorTime = alarmViewStartTime;
							}

							//Skip any alarms that are before the boundaries
							for (index = alarmsCount - 1; index >= 0; index--)
							{
								var row = view[index];

								long rowRecordTime;
								if (0 < row.RecordTime.Ticks)
								{
									rowRecordTime = row.RecordTime.ToFileTimeUtc();
								}
								else
								{
									rowRecordTime = 0;
								}

								if ((rowRecordTime + period) > iteratorTime)
								{
									break;
								}
							}

							//Compute sample for full period
							ret = CalculateSampleForPeriod(view, index, alarmsCount, iteratorTime, samples, ref index);
							if (0 != ret)
							{
								samples.Clear();
								GC.KeepAlive(this);
								return ret;
							}
						}

						//If alarms, compute sample for the reminding time
						while (index >= 0)
						{
							var row = view[index];
							long indexRowRecordTime;
							if (0 < row.RecordTime.Ticks)
							{
								indexRowRecordTime = row.RecordTime.ToFileTimeUtc();
							}
							else
							{
								indexRowRecordTime = 0;
							}

							long iteratorTime;
							if (startTime <= indexRowRecordTime)
							{
								iteratorTime = ((indexRowRecordTime - startTime) / period) * period + startTime;
								if (iteratorTime < indexRowRecordTime)
								{
									iteratorTime += period;
								}
							}
							else
							{
								long alarmViewStartTime = startTime - (((startTime - indexRowRecordTime) / period) * period);
								iteratorTime = alarmViewStartTime;
							}

							ret = CalculateSampleForPeriod(view, index, alarmsCount, iteratorTime, samples, ref index);
							if (0 != ret)
							{
								samples.Clear();
								break;
							}
							if (indexRowRecordTime > endTime)
							{
								break;
							}
						}
					}
				}
				// ret is still 0 when the view had no rows, so an empty result counts as success.
				GC.KeepAlive(this);
				return ret;
			}

			return (short)AlarmClientLegacyError.InvalidView_;
		}

		/// <summary>
		/// Static: one callback is shared by every adaptor instance, and the last call replaces the
		/// earlier one.
		/// </summary>
		public static void SetRuntimeCallbackForGetShowSummaryCategories(RuntimeCallbackForGetBooleanArray callback)
		{
			LegacyAdaptor.m_AlarmClientGetShowSummaryCategories = callback;
		}

		/// <summary>
		/// These properties hand out the task events made in the constructor. Callers register
		/// handlers on them, and the adaptor raises them from its task callbacks.
		/// </summary>
		public IRegisterTaskCallback<DisplayViewReadyEventArgs> DisplayViewReady
		{
			get
			{
				return m_displayViewReady;
			}
		}

		public IRegisterTaskCallback<short> AlarmViewEditComitted
		{
			get
			{
				return m_alarmViewEditComitted;
			}
		}

		public IRegisterTaskCallback<AlmCommon.IDataErrorEventArgs> DataError
		{
			get
			{
				return m_dataError;
			}
		}

		public IRegisterTaskCallback<CommandCompletedArgs> CommandCompleted
		{
			get
			{
				return m_commandCompleted;
			}
		}
		public IRegisterTaskCallback<GetTagByRecordNumberCompletedArgs> GetTagByRecordNumberCompleted
		{
			get
			{
				return m_getTagByRecordNumberCompleted;
			}
		}


		public IRegisterTaskCallback<ClearAlarmFilterNameArgs> ClearAlarmFilterName
		{
			get
			{
				return m_clearAlarmFilterName;
			}
		}

		public IRegisterTaskCallback<UnblockCicodeArgs> BlockedCicodeCompleted
		{
			get
			{
				return m_blockedCicodeCompleted;
			}
		}

		public CloseAlarmBrowseSessionCallback CloseAlarmBrowseSessionCallback { get; set; }

		public EventQueueManager EventManager
		{
			get
			{
				return m_eventQueueManager;
			}
		}

		/// <summary>
		/// Private, so instances are created only from within the class. m_namedAlarmFilters and
		/// m_filterParser are not assigned here, and the named-filter methods test the map for null
		/// before use. m_isValid starts true and is checked by CommandContext.
		/// </summary>
		private LegacyAdaptor(AlmCommon.IAlarmModel model, ITaskQueue callbackTaskQueue)
		{
			m_alarmModel = model;
			m_isValid = true;

			m_callbackTaskQueue = callbackTaskQueue;

			m_showSummaryCategoryFilterString = null;
			m_showSOECategoryFilterString = null;

			m_alarmFilters = new HandleManager<AlmCommon.IAlarmFilter>();

			m_alarmViews = new HandleManager<AlmCommon.IAlarmView>();

			m_alarmControlBlocks = new Dictionary<AlmCommon.IAlarmView, short>();
			m_alarmViewPositions = new Dictionary<short, int>();
			m_alarmViewData = new Dictionary<short, AlmCommon.AlarmData>();

			m_userSession = null;
			m_lastLocalUserSession = null;

			m_userSessions = new Dictionary<TorlerenUser, AlmCommon.IUserConnectionSessionProxy>();

			m_filterSessions = new HandleManager<AlmCommon.IRowFilterSession>();
			m_countSessionsByID = new Dictionary<int, LegacyAdaptorAlarmCount>();
			m_alarmCountManager = new Model.AlarmCountManager<LegacyAdaptorAlarmCount>();
			m_alarmViewEditComitted = new TaskEvent<short>();
			m_displayViewReady = new TaskEvent<DisplayViewReadyEventArgs>();
			m_dataError = new TaskEvent<AlmCommon.IDataErrorEventArgs>();
			m_commands = new Dictionary<ITask, short>();
			m_commandCompleted = new TaskEvent<CommandCompletedArgs>();
			m_getTagByRecordNumberTasks = new Dictionary<ITask<AlmCommon.IAlarmRow>, object>();
			m_getTagByRecordNumberCompleted = new TaskEvent<GetTagByRecordNumberCompletedArgs>();
			m_namedAlarmFiltersDestroyOnCondition = new Dictionary<Tuple<short, short>, List<string>>();
			m_alarmFilterSessionsDestroyOnCondition = new Dictionary<Tuple<short, short>, HashSet<short>>();
			m_alarmBrowseSessionsDestroyOnCondition = new Dictionary<Tuple<short, short>, HashSet<int>>();
			m_alarmViewReadyCallbacks = new Dictionary<AlmCommon.IAlarmView, Tuple<short, ITaskQueue, AlarmViewReadyEventHandler>>();
			m_blockedCicodeCompleted = new TaskEvent<UnblockCicodeArgs>();
			m_blockedCicodeTasks = new Dictionary<ITask, short>();
			m_linkedNamedFilters = new Dictionary<string, short>();
			m_clearAlarmFilterName = new TaskEvent<ClearAlarmFilterNameArgs>();
			m_editSessionDependantHandles = new Dictionary<short, List<short>>();

			// The event queue manager gets the same model this adaptor commands.
			m_eventQueueManager = new EventQueueManager();
			m_eventQueueManager.Model = m_alarmModel;
			GC.KeepAlive(this);
		}
		#region Resource Management

		/// <summary>
		/// Each member is disposed only if it implements IDisposable; the plain Dictionary fields
		/// do not, so for them this just drops the reference. m_alarmModel, m_callbackTaskQueue,
		/// the task events and the named-filter map are left as they are. Nothing may be called on
		/// the instance afterwards: GetAlarmSamples, for one, uses m_alarmViews without a null
		/// check.
		/// </summary>
		private void dispose()
		{
			if (m_alarmFilters != null)
			{
				IDisposable disposableAlarmFilters = m_alarmFilters as IDisposable;
				if (disposableAlarmFilters != null)
				{
					disposableAlarmFilters.Dispose();
				}
			}
			m_alarmFilters = null;
			if (m_alarmViews != null)
			{
				IDisposable disposableAlarmViews = m_alarmViews as IDisposable;
				if (disposableAlarmViews != null)
				{
					disposableAlarmViews.Dispose();
				}
			}
			m_alarmViews = null;
			if (m_alarmViewPositions != null)
			{
				IDisposable disposableAlarmViewPositions = m_alarmViewPositions as IDisposable;
				if (disposableAlarmViewPositions != null)
				{
					disposableAlarmViewPositions.Dispose();
				}
			}
			m_alarmViewPositions = null;
			if (m_alarmViewData != null)
			{
				IDisposable disposableAlarmViewData = m_alarmViewData as IDisposable;
				if (disposableAlarmViewData != null)
				{
					disposableAlarmViewData.Dispose();
				}
			}
			m_alarmViewData = null;
			m_userSession = null;
			m_lastLocalUserSession = null;
			if (m_userSessions != null)
			{
				IDisposable disposableUserSessions = m_userSessions as IDisposable;
				if (disposableUserSessions != null)
				{
					disposableUserSessions.Dispose();
				}
			}
			m_userSessions = null;
			if (m_filterSessions != null)
			{
				IDisposable disposableFilterSessions = m_filterSessions as IDisposable;
				if (disposableFilterSessions != null)
				{
					disposableFilterSessions.Dispose();
				}
			}
			m_filterSessions = null;
			if (m_countSessionsByID != null)
			{
				IDisposable disposableCountSessionsByID = m_countSessionsByID as IDisposable;
				if (disposableCountSessionsByID != null)
				{
					disposableCountSessionsByID.Dispose();
				}
			}
			m_countSessionsByID = null;
			if (m_commands != null)
			{
				IDisposable disposableCommands = m_commands as IDisposable;
				if (disposableCommands != null)
				{
					disposableCommands.Dispose();
				}
			}
			m_commands = null;
			if (m_getTagByRecordNumberTasks != null)
			{
				IDisposable disposableGetTagByRecordNumberTasks = m_getTagByRecordNumberTasks as IDisposable;
				if (disposableGetTagByRecordNumberTasks != null)
				{
					disposableGetTagByRecordNumberTasks.Dispose();
				}
			}
			m_getTagByRecordNumberTasks = null;
			if (m_alarmViewReadyCallbacks != null)
			{
				IDisposable disposableAlarmViewReadyCallbacks = m_alarmViewReadyCallbacks as IDisposable;
				if (disposableAlarmViewReadyCallbacks != null)
				{
					disposableAlarmViewReadyCallbacks.Dispose();
				}
			}
			m_alarmViewReadyCallbacks = null;
			if (m_filterParser != null)
			{
				IDisposable disposableFilterParser = m_filterParser as IDisposable;
				if (disposableFilterParser != null)
				{
					disposableFilterParser.Dispose();
				}
			}
			m_filterParser = null;
			if (m_blockedCicodeTasks != null)
			{
				IDisposable disposableBlockedCicodeTasks = m_blockedCicodeTasks as IDisposable;
				if (disposableBlockedCicodeTasks != null)
				{
					disposableBlockedCicodeTasks.Dispose();
				}
			}
			m_blockedCicodeTasks = null;
			if (m_editSessionDependantHandles != null)
			{
				IDisposable disposableEditSessionDependantHandles = m_editSessionDependantHandles as IDisposable;
				if (disposableEditSessionDependantHandles != null)
				{
					disposableEditSessionDependantHandles.Dispose();
				}
			}
			m_editSessionDependantHandles = null;
			if (m_eventQueueManager != null)
			{
				IDisposable disposableEventQueueManager = m_eventQueueManager as IDisposable;
				if (disposableEventQueueManager != null)
				{
					disposableEventQueueManager.Dispose();
				}
			}
			m_eventQueueManager = null;
		}
		#endregion

		#region Private methods

		/// <summary>
		/// Result defaults to a non-Success status, so the method returns false without a logged-in
		/// session. A count of 0 succeeds without touching the view and raises CommandCompleted
		/// with Success if anyone is registered. Otherwise the command runs on the view's own
		/// session, against a filter built from the picked rows. Each command type uses its own
		/// filter type.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		private bool CommandRows(short viewHandle, int rowNo, int count, AlmCommon.AlarmCommandType commandType, short hCommandCode, int arg1, string arg2)
		{
			AlmCommon.LoggingHelper.WriteLog(
				AlmCommon.LoggingConstraint.Create(
					30,
					System.Diagnostics.TraceEventType.Information,
					"AlarmClientAdaptor"),
				FormattedMethodName("LegacyAdaptor::CommandRows"),
				AlmCommon.FormatHelper.Create(" ViewHandle={0} RowNo={1} Count={2} commandType={3}",
					viewHandle, rowNo, count, commandType.ToString()));

			AlmCommon.CommandStatus retVal = (AlmCommon.CommandStatus)AlarmClientLegacyError.AdaptorCommandSessionNotFound;
			if (m_userSession == null)
			{
				AlmCommon.LoggingHelper.WriteLog(
					AlmCommon.LoggingConstraint.Create(
						0,
						System.Diagnostics.TraceEventType.Warning,
						"AlarmClientAdaptor"),
					FormattedMethodName("LegacyAdaptor::CommandRows"),
					AlmCommon.FormatHelper.Create(" Executed command of type {0} before session was logged in", commandType));
			}
			else if (count == 0)
			{
				retVal = AlmCommon.CommandStatus.Success;
				if (m_commandCompleted.HasRegisteredCallbacks)
				{
					m_commandCompleted.EnqueueCallbackTasks(new CommandCompletedArgs(hCommandCode, AlmCommon.CommandStatus.Success));
				}
			}
			else
			{
				AlmCommon.IAlarmView view = this.GetView(viewHandle);
				if (null != view && null != view.Rows)
				{
					IEnumerable<AlmCommon.IAlarmRow> rows = view.PickRows(rowNo, count);
					if (rows != null)
					{
						AlmCommon.IAlarmCommand command = m_alarmModel.CreateCommand(view.Session, true);
						if (null != command)
						{
							ITask task = null;

							switch (commandType)
							{
								case AlmCommon.AlarmCommandType.Acknowledge:
									AlmCommon.IAlarmFilter filter = m_alarmModel.CreateFilter(AlmCommon.FilterType.RowFilter, rows);
									task = command.Acknowledge(filter);
									break;
								case AlmCommon.AlarmCommandType.Disable:
									AlmCommon.IAlarmFilter filter1 = m_alarmModel.CreateFilter(AlmCommon.FilterType.ModelFilter, rows);
									// arg1 is read as seconds since 1970-01-01 UTC: 3600 gives
									// 01:00 UTC on that day. arg2 is passed through to Disable as
									// its text argument.
									DateTime endDisableTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(arg1);
									task = command.Disable(filter1, endDisableTime, arg2);
									break;
								case AlmCommon.AlarmCommandType.Enable:
									AlmCommon.IAlarmFilter filter2 = m_alarmModel.CreateFilter(AlmCommon.FilterType.DisabledRowFilter, rows);
									// Convert.ToBoolean(int) is true for any nonzero value.
									task = command.Enable(filter2, System.Convert.ToBoolean(arg1));
									break;
								case AlmCommon.AlarmCommandType.Delete:
									AlmCommon.IAlarmFilter filter3 = m_alarmModel.CreateFilter(AlmCommon.FilterType.SummaryRowFilter, rows);
									// Delete also receives each picked row's invariant record id.
									task = command.Delete(filter3, null, null, rows.Select(AlarmRowToInvariantRecordId).ToArray());
									break;
								case AlmCommon.AlarmCommandType.Unlatch:
									AlmCommon.IAlarmFilter filter4 = m_alarmModel.CreateFilter(AlmCommon.FilterType.ModelFilter, rows);
									task = command.Unlatch(filter4);
									break;
							}
							// A command type not handled above leaves task null, so the call
							// returns false and nothing is recorded.
							if (task != null)
							{
								m_commands.Add(task, hCommandCode);
								task.Completed.Register(m_callbackTaskQueue, CommandCallBack, true);
								task.Enqueue();
								retVal = AlmCommon.CommandStatus.Success;
							}
						}
					}
				}
			}

			GC.KeepAlive(this);
			return retVal == AlmCommon.CommandStatus.Success;
		}

		/// <summary>
		/// Convenience overload that passes arg1 = 0 and arg2 = null.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
  		private bool CommandRows(short viewHandle, int rowNo, int count, AlmCommon.AlarmCommandType commandType, short hCommandCode)
		{
			return CommandRows(viewHandle, rowNo, count, commandType, hCommandCode, 0, null);
		}

		/// <summary>
		/// Runs against m_userSession rather than a view's session, selecting alarms by a filter
		/// string built for the context. The Cluster context leaves the string empty, so an
		/// Acknowledge then covers the whole cluster. There is no Delete case, so Delete returns
		/// false. An invalid adaptor returns false before any logging.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		private bool CommandContext(AlmCommon.AlarmCommandContext context, string cluster, List<int> valueList, AlmCommon.AlarmCommandType commandType, short hCommandCode, int arg1, string arg2)
		{
			if (!m_isValid)
			{
				return false;
			}

			AlmCommon.CommandStatus retVal = (AlmCommon.CommandStatus)AlarmClientLegacyError.AdaptorCommandSessionNotFound;
			if (m_userSession == null)
			{
				AlmCommon.LoggingHelper.WriteLog(
					AlmCommon.LoggingConstraint.Create(
						0,
						System.Diagnostics.TraceEventType.Warning,
						"AlarmClientAdaptor"),
					FormattedMethodName("LegacyAdaptor::CommandContext"),
					AlmCommon.FormatHelper.Create(" Executed command of type {0} before session was logged in", commandType));
			}
			else if (m_alarmModel == null)
			{
				AlmCommon.LoggingHelper.WriteLog(
					AlmCommon.LoggingConstraint.Create(
						0,
						System.Diagnostics.TraceEventType.Warning,
						"AlarmClientAdaptor"),
					FormattedMethodName("LegacyAdaptor::CommandContext"),
					AlmCommon.FormatHelper.Create(" Executed command of type {0} when the alarm service is no longer available", commandType));
			}
			else
			{
				string filterString = string.Empty;
				switch (context)
				{
					case AlmCommon.AlarmCommandContext.Category:
						filterString = CreateCategoryFilter(cluster, valueList);
						break;
					case AlmCommon.AlarmCommandContext.Cluster:
						break;
					case AlmCommon.AlarmCommandContext.Priority:
						filterString = CreatePriorityFilter(cluster, valueList);
						break;
				}
				AlmCommon.IAlarmCommand command = m_alarmModel.CreateCommand((AlmCommon.IUserConnectionSession)m_userSession, true);
				if (null != command)
				{
					ITask task = null;

					switch (commandType)
					{
						case AlmCommon.AlarmCommandType.Acknowledge:
							AlmCommon.IAlarmFilter filter = m_alarmModel.CreateFilter(AlmCommon.FilterType.ModelFilter, filterString, null, null, cluster);
							task = command.Acknowledge(filter);
							break;
						case AlmCommon.AlarmCommandType.Disable:
							// Single quotes in arg2 are doubled and the text is quoted: it's
							// becomes 'it''s', and blank gives ''. With context filter F, arg1 60
							// and arg2 x, the result is "(F) AND (DISABLEENDTIME <> 60 OR
							// DISABLECOMMENT <> 'x')". That leaves out alarms already disabled
							// with the same end time and comment.
							string endTime = (string.IsNullOrWhiteSpace(arg2)) ? "''" : "'" + arg2.Replace("'", "''") + "'";
							string disableFilter = string.IsNullOrWhiteSpace(filterString) ?  "" : "(" + filterString + ") " + "AND" + " ";
							string clearDisableFilter = " ";
							filterString = string.Format("{0}{1}", disableFilter, "(" + "DISABLEENDTIME" + clearDisableFilter + "<>" + clearDisableFilter + arg1 + clearDisableFilter + "OR" + clearDisableFilter + "DISABLECOMMENT" + clearDisableFilter + "<>" + clearDisableFilter + endTime + ")");
							AlmCommon.IAlarmFilter filter1 = m_alarmModel.CreateFilter(AlmCommon.FilterType.ModelFilter, filterString, null, null, cluster);
							DateTime endDisableTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(arg1);
							task = command.Disable(filter1, endDisableTime, arg2);
							break;
						case AlmCommon.AlarmCommandType.Enable:
							// Restricts the command to disabled alarms: context filter F becomes
							// "F AND DISABLED <> 0", and an empty one becomes just "DISABLED <>
							// 0".
							string enableFilter = string.IsNullOrWhiteSpace(filterString) ? "" : filterString + " " + "AND" + " ";
							filterString = string.Format("{0}{1}", enableFilter, "DISABLED" + " " + "<>" + " 0");
							AlmCommon.IAlarmFilter filter2 = m_alarmModel.CreateFilter(AlmCommon.FilterType.ModelFilter, filterString, null, null, cluster);
							task = command.Enable(filter2, System.Convert.ToBoolean(arg1));
							break;
						case AlmCommon.AlarmCommandType.Unlatch:
							string unlatchFilter = string.IsNullOrWhiteSpace(filterString) ? "" : filterString + " " + "AND" + " ";

							// Restricts the command to latched alarms: "F AND LATCHED = 1", or
							// "LATCHED = 1" when the context filter is empty.
							filterString = string.Format("{0}{1}", unlatchFilter, "LATCHED" + " " + "=" + " 1");
							
							AlmCommon.IAlarmFilter filter3 = m_alarmModel.CreateFilter(AlmCommon.FilterType.ModelFilter, filterString, null, null, cluster);
							task = command.Unlatch(filter3);
							break;
					}

					// Recorded against hCommandCode before enqueueing, so CommandCallBack can
					// report the completion under the caller's handle.
					if (task != null)
					{
						m_commands.Add(task, hCommandCode);
						task.Completed.Register(m_callbackTaskQueue, CommandCallBack, true);
						task.Enqueue();
						retVal = AlmCommon.CommandStatus.Success;
					}
				}
			}

			GC.KeepAlive(this);
			return retVal == AlmCommon.CommandStatus.Success;
		}

		/// <summary>
		/// Convenience overload that passes arg1 = 0 and arg2 = null.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		private bool CommandContext(AlmCommon.AlarmCommandContext context, string cluster, List<int> valueList, AlmCommon.AlarmCommandType commandType, short hCommandCode)
		{
			return CommandContext(context, cluster, valueList, commandType, hCommandCode, 0, null);
		}

		#endregion
	}
}
