/*
 * Maps the short integer handles and one-byte bool results used by an interop caller onto an alarm
 * model. Filters, views, row filter sessions, named filters and per-user connection sessions each
 * live in a handle manager or dictionary owned by one singleton instance. Callers log users in
 * first (LoginUser fills m_userSessions), then create a filter handle, build a view on it, and
 * read rows through the Move, Window and Page methods, which cache the current row per view
 * handle. Alarm commands become filters and are queued as tasks; m_commands lets CommandCallBack
 * report the caller's command code through CommandCompleted, and m_blockedCicodeTasks lets waiting
 * scripts be released through BlockedCicodeCompleted. A separate alarm summary browse session,
 * built on the in-process user's session, feeds AlarmSumGetRecord and AlarmSumType. Release queues
 * a task that clears m_isValid so late callbacks do nothing and releases every user session, while
 * ReleaseInstance disposes the singleton and drops it.
 */
#region Namespaces
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Torleren.PelnoVik.User;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.PlatformMessages;
using Torleren.Platform.Transport;
using Torleren.PelnoVik.PlatformTran;
using JaldeMex.Alarm.Server.Model;
using JaldeMex.Alarm.Server.Model.Interfaces;
using JaldeMex.AlmCommon;
using MELTALIX.ManagedUtilCommon;
#endregion

namespace JaldeMex.Alarm.Server.Adaptor
{
    /// <summary>
    /// LegacyAdaptor is misnamed as this is a new class that is used to adapt
    /// calls to the Alarm Model. This is a singleton instance class.
    /// </summary>
    public partial class LegacyAdaptor : IDisposable
    {
        #region Member Variables
        /// <summary>
        /// Invoked by OnConnectionStatusEvent for every connection status change of any user
        /// session created here, after any broken-connection message has been sent to the platform
        /// sessions; when it is null, status changes are only handled internally.
        /// </summary>
        public ConnectionStatusEventHandler UserSessionConnectionStatusEventHandler;

        /// <summary>
        /// Alarm model that creates every filter, view, command and user session handed out here;
        /// many methods check it for null and return their failure value when it is missing.
        /// </summary>
        private IAlarmModel m_alarmModel;

        private Dictionary<string, AlarmFields> m_FieldTranslation;
        private SortedDictionary<string, int> m_StateDictionary;
        /// <summary>
        /// Filter objects keyed by the handle that CreateFilterHnd and CreateWindowFilterHnd
        /// return; GetFilter refuses negative handles before looking anything up here.
        /// </summary>
        private HandleManager<IAlarmFilter> m_alarmFilters;
        /// <summary>
        /// Views keyed by the handle CreateViewHnd returns; the Move, Window, Page and row command
        /// methods all resolve view handles here, and DeleteViewHnd removes entries.
        /// </summary>
        private HandleManager<IAlarmView> m_alarmViews;
        /// <summary>
        /// Control block handle passed to CreateViewHnd for each view, keyed by the view object
        /// rather than its handle; entries are made only when that handle is not -1, read by
        /// GetControlBlockHandle and removed by DeleteViewHnd.
        /// </summary>
        private Dictionary<IAlarmView, short> m_alarmControlBlocks;
        /// <summary>
        /// Current row index per view handle: set by MoveTo on success and by
        /// LoadCurrentWindowViewRow from the display row offset; MoveNext and MovePrev step from it
        /// and fail when the handle has no entry yet.
        /// </summary>
        private Dictionary<short, int> m_alarmViewPositions;
        /// <summary>
        /// Current row per view handle as AlarmData; a replaced entry is disposed first when it
        /// implements IDisposable, and GetCurrentRow returns an empty AlarmData when the handle has
        /// no entry.
        /// </summary>
        private Dictionary<short, AlarmData> m_alarmViewData;

        /// <summary>
        /// Row filter sessions by handle; StoreFilterSession adds them when an AddFilterSession
        /// task completes, and RemoveFilterSession takes them out together with their dependent
        /// edit sessions.
        /// </summary>
        private HandleManager<IRowFilterSession> m_filterSessions;

        /// <summary>
        /// True from construction until ReleaseTask runs; the completion callbacks and several
        /// command methods test it and do nothing once it is false, because tasks queued before
        /// release can still complete afterwards.
        /// </summary>
        private bool m_isValid;
        /// <summary>
        /// Pending command tasks mapped to the caller's command code; CommandRows, CommandContext,
        /// CommandByFilter and the archive methods add entries, and CommandCallBack removes each
        /// one when its task completes.
        /// </summary>
        private Dictionary<ITask, short> m_commands;
        private Dictionary<ITask, AlarmSumRequest> m_alarmSumCommands;
        /// <summary>
        /// Callers register on this event and on m_dataError through the DisplayViewReady and
        /// DataError properties.
        /// </summary>
        private TaskEvent<DisplayViewReadyEventArgs> m_displayViewReady;
        private TaskEvent<IDataErrorEventArgs> m_dataError;
        /// <summary>
        /// Raised with a command code and final status; CommandCallBack raises it when a queued
        /// command finishes, and CommandRows raises it at once for a zero-row request.
        /// </summary>
        private TaskEvent<CommandCompletedArgs> m_commandCompleted;
        /// <summary>
        /// Pending record-number lookups mapped to the requesting proxy, user and caller object;
        /// GetTagByRecordNumberCallback removes the entry and hands back the user's LocaleId and
        /// that object with the result.
        /// </summary>
        private Dictionary<ITask<IAlarmRow>, Tuple<PlatformSessionProxy, TorlerenUser, Object>>
            m_getTagByRecordNumberTasks;
        private TaskEvent<GetTagByRecordNumberCompletedArgs> m_getTagByRecordNumberCompleted;
        /// <summary>
        /// Named filters, created on the first NamedAlarmFilterCreate with a case-insensitive
        /// invariant comparer, so "Main" and "MAIN" name the same filter; null until then, which
        /// the lookups treat as having no filters.
        /// </summary>
        private Dictionary<string, IAlarmFilter> m_namedAlarmFilters;
        /// <summary>
        /// Filter name to control block handle; ClearFilterNameInALMCB removes an entry and raises
        /// ClearAlarmFilterName with that handle when the named filter is destroyed.
        /// </summary>
        private Dictionary<string, Int16> m_linkedNamedFilters;
        /// <summary>
        /// Condition pair to the names of named filters that OnInternalEventObserved destroys when
        /// it sees that pair; NamedAlarmFilterDestroy removes a destroyed name from every list
        /// here.
        /// </summary>
        private Dictionary<Tuple<Int16, Int16>, List<string>> m_namedAlarmFiltersDestroyOnCondition;
        /// <summary>
        /// Raised by ClearFilterNameInALMCB with the control block handle whose linked filter name
        /// must be cleared.
        /// </summary>
        private TaskEvent<ClearAlarmFilterNameArgs> m_clearAlarmFilterName;
        /// <summary>
        /// Asynchronous tasks that a blocked script waits for, mapped to that script's handle; the
        /// ITask overload of UnblockCicode removes the entry and raises BlockedCicodeCompleted with
        /// the handle.
        /// </summary>
        private Dictionary<ITask, short> m_blockedCicodeTasks;
        /// <summary>
        /// Raised by the Int16 overload of UnblockCicode; callers register through
        /// BlockedCicodeCompleted and receive the script handle, result, error and halt flag.
        /// </summary>
        private TaskEvent<UnblockCicodeArgs> m_blockedCicodeCompleted;
        /// <summary>
        /// Queue handed to every completion and event registration in this class and exposed as
        /// TaskQueue; the Release task is built on it and the row filter session tasks are given it
        /// too.
        /// </summary>
        private ITaskQueue m_callbackTaskQueue;
        /// <summary>
        /// Root filter session handle to the handles of its dependent edit sessions, filled by
        /// AddFilterSessionCallback; RemoveFilterSession removes the dependents with their root,
        /// and CommitFilterEditSession commits them along with it.
        /// </summary>
        private Dictionary<short, List<short>> m_editSessionDependantHandles;
        private Dictionary<IAlarmView, Tuple<short, ITaskQueue, AlarmViewReadyEventHandler>> m_alarmViewReadyCallbacks;
        /// <summary>
        /// Raised by AlarmSumViewReady with the summary view handle and ready status for every
        /// status other than SnapshotFinished.
        /// </summary>
        private TaskEvent<AlarmViewReadyEventArgs> m_AlarmSumWindowViewReady;
        private Dictionary<ServerPropertyType, IServerProperty> m_serverProperties;
        /// <summary>
        /// User connection sessions per platform session proxy, one entry per login;
        /// FindUserSession picks the session whose User equals the given user with ==, and a proxy
        /// whose list becomes empty is removed rather than kept.
        /// </summary>
        private Dictionary<PlatformSessionProxy, List<IUserConnectionSessionProxy>> m_userSessions;

        // Additional shared variables for Alarm Summary:
        private short m_alarmSumWindowFilterHandle;
        /// <summary>
        /// Handles of the alarm summary window view and its filter; -1 means no summary browse
        /// session exists, and only CreateAlarmSumBrowseSession and DestroyAlarmSumBrowseSession
        /// set them.
        /// </summary>
        private short m_alarmSumWindowViewHandle;
        /// <summary>
        /// startFromOldest as given to the last CreateAlarmSumBrowseSession that found an
        /// in-process session.
        /// </summary>
        private bool m_alarmSumStartFromOldest;
        /// <summary>
        /// Last State reported by the summary window view through AlarmSumViewReady, and Failed
        /// while no session exists; the AlarmSum record methods read the window row only while this
        /// is not Failed.
        /// </summary>
        private AlarmViewState m_alarmSumState;
        /// <summary>
        /// Source of the AlarmSumNew* values, used by AlarmSumGetRecord and AlarmSumType whenever
        /// the requested index is not the summary window's current index.
        /// </summary>
        private SummaryRowRegistry m_alarmSumNewRowRegistry;

        /// <summary>
        /// Client filter parser, built lazily by AlarmCreateFilter the first time a non-default
        /// parse is needed and AlarmFilter.TranslationDictionary is available, then reused for
        /// later parses.
        /// </summary>
        private IFilterParser m_filterParser;

        /// <summary>
        /// Callbacks that supply the default user area array and the summary category array; they
        /// are static, so one setter call serves whichever instance exists, and null means no array
        /// and so an empty filter string.
        /// </summary>
        private static RuntimeCallbackForGetBooleanArray m_AlarmClientGetDefaultUserArea = null;
        private static RuntimeCallbackForGetBooleanArray m_AlarmClientGetShowSummaryCategories = null;
        /// <summary>
        /// Cached summary category filter string: null means not yet computed, and an empty string
        /// means computed with no categories.
        /// </summary>
        private string m_showSummaryCategoryFilterString;

        /// <summary>
        /// Client handle of the first in-process login, -1 until LoginUser sees one;
        /// TryGetInProcessUserSession compares each session's Client with it.
        /// </summary>
        private short m_hClientInproc;
        #endregion

        #region Constructors and Destructors
        /// <summary>
        /// Only Initialize calls this constructor. The summary handles start at -1 and the state at
        /// Failed, so the AlarmSum record methods use the new-row registry until a summary browse
        /// session reports a ready state.
        /// </summary>
        private LegacyAdaptor(IAlarmModel model, ITaskQueue callbackTaskQueue)
        {
            m_alarmModel = model;
            m_isValid = true;
            m_callbackTaskQueue = callbackTaskQueue;

            m_alarmSumWindowFilterHandle = -1;
            m_alarmSumWindowViewHandle = -1;
            m_alarmSumStartFromOldest = false;
            m_alarmSumState = AlarmViewState.Failed;
            m_showSummaryCategoryFilterString = null;
            m_hClientInproc = -1;

            // m_namedAlarmFilters is not created here; NamedAlarmFilterCreate builds it on first
            // use, and AlarmCreateFilter builds m_filterParser.
            m_alarmFilters = new HandleManager<IAlarmFilter>();
            m_alarmViews = new HandleManager<IAlarmView>();
            m_alarmControlBlocks = new Dictionary<IAlarmView, Int16>();
            m_alarmViewPositions = new Dictionary<Int16, Int32>();
            m_alarmViewData = new Dictionary<Int16, AlarmData>();
            m_userSessions = new Dictionary<PlatformSessionProxy, List<IUserConnectionSessionProxy>>();
            m_filterSessions = new HandleManager<IRowFilterSession>();
            m_displayViewReady = new TaskEvent<DisplayViewReadyEventArgs>();
            m_dataError = new TaskEvent<IDataErrorEventArgs>();
            m_commands = new Dictionary<ITask, Int16>();
            m_alarmSumCommands = new  Dictionary<ITask, AlarmSumRequest>();
            m_commandCompleted = new TaskEvent<CommandCompletedArgs>();
            m_getTagByRecordNumberTasks = new Dictionary<ITask<IAlarmRow>, Tuple<PlatformSessionProxy, TorlerenUser, Object>>();
            m_getTagByRecordNumberCompleted = new TaskEvent<GetTagByRecordNumberCompletedArgs>();
            m_namedAlarmFiltersDestroyOnCondition = new Dictionary<Tuple<Int16, Int16>, List<string>>();
            m_alarmViewReadyCallbacks = new Dictionary<IAlarmView, Tuple<Int16, ITaskQueue, AlarmViewReadyEventHandler>>();
            m_blockedCicodeCompleted = new TaskEvent<UnblockCicodeArgs>();
            m_AlarmSumWindowViewReady = new TaskEvent<AlarmViewReadyEventArgs>();
            m_blockedCicodeTasks = new Dictionary<ITask, Int16>();
            m_linkedNamedFilters = new Dictionary<string, Int16>();
            m_clearAlarmFilterName = new TaskEvent<ClearAlarmFilterNameArgs>();
            m_editSessionDependantHandles = new Dictionary<Int16, List<Int16>>();

            m_alarmSumNewRowRegistry = new SummaryRowRegistry(1073741823, Int32.MaxValue);
        }
        #endregion

        #region Disposable
        /// <summary>
        /// DestroyAlarmSumBrowseSession runs first because it finds the summary view and filter
        /// through m_alarmViews and m_alarmFilters, and both managers are set to null further down.
        /// </summary>
        private void Cleanup()
        {
            // Kill RT subscriptions now since the m_alarmModel will be destroyed
            DestroyAlarmSumBrowseSession();

            if (m_alarmSumNewRowRegistry != null)
            {
                // After this the registry is gone, so the AlarmSumNew* methods have nothing to
                // read once Cleanup has run.
                m_alarmSumNewRowRegistry.Dispose();
            }
            m_alarmSumNewRowRegistry = null;
            
            // Each member below is disposed only when its runtime type implements IDisposable,
            // then set to null so the instance holds no more references to it.
            if (m_alarmFilters is IDisposable) (m_alarmFilters as IDisposable).Dispose();
            m_alarmFilters = null;

            if (m_alarmViews is IDisposable) (m_alarmViews as IDisposable).Dispose();
            m_alarmViews = null;

            if (m_alarmViewPositions is IDisposable) (m_alarmViewPositions as IDisposable).Dispose();
            m_alarmViewPositions = null;

            if (m_alarmViewData is IDisposable) (m_alarmViewData as IDisposable).Dispose();
            m_alarmViewData = null;

            if (m_userSessions is IDisposable) (m_userSessions as IDisposable).Dispose();
            m_userSessions = null;

            if (m_filterSessions is IDisposable) (m_filterSessions as IDisposable).Dispose();
            m_filterSessions = null;

            if (m_commands is IDisposable) (m_commands as IDisposable).Dispose();
            m_commands = null;

            if (m_alarmSumCommands is IDisposable) (m_alarmSumCommands as IDisposable).Dispose();
            m_alarmSumCommands = null;

            if (m_getTagByRecordNumberTasks is IDisposable) (m_getTagByRecordNumberTasks as IDisposable).Dispose();
            m_getTagByRecordNumberTasks = null;

            if (m_alarmViewReadyCallbacks is IDisposable) (m_alarmViewReadyCallbacks as IDisposable).Dispose();
            m_alarmViewReadyCallbacks = null;

            if (m_filterParser is IDisposable) (m_filterParser as IDisposable).Dispose();
            m_filterParser = null;

            if (m_blockedCicodeTasks is IDisposable) (m_blockedCicodeTasks as IDisposable).Dispose();
            m_blockedCicodeTasks = null;

            if (m_editSessionDependantHandles is IDisposable) (m_editSessionDependantHandles as IDisposable).Dispose();
            m_editSessionDependantHandles = null;
        }

        /// <summary>
        /// This virtual method disposes the resources held by this instance.
        /// As a result of a call to this method, this class does not own any resource
        /// and can be garbage collected by the .Net Garbage Collector
        /// </summary>
        /// <param name="disposing">Indicates whether the assembly is still
        /// accessible at the time of method invocation.</param>
        protected virtual void Dispose(Boolean disposing)
        {
            // Only a true argument releases anything; a call with false leaves every member in
            // place.
            if (disposing)
            {
                Cleanup();
            }
        }

        /// <summary>
        /// Implements IDisposable and frees the unmanaged resources
        /// owned by this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            // GC.KeepAlive(this) keeps the instance reachable up to this point; many methods below
            // end with the same call, so the adaptor stays alive while one of its methods is still
            // running.
            GC.KeepAlive(this);
        }
        #endregion

        #region Static_Methods
        /// <summary>
        /// Public, mutable static name of the guest user.
        /// </summary>
        public static String GuestUser = "GUEST";
        private static String LoggingCategory = "LegacyAdaptor";
        /// <summary>
        /// The single instance, null before Initialize and after ReleaseInstance.
        /// </summary>
        private static LegacyAdaptor m_instance = null;

        /// <summary>
        /// U1 marshals the bool as a single byte, 0 or 1, instead of the default four-byte BOOL, as
        /// on the other bool returns here. Initialize builds the instance only on the first call;
        /// later calls keep it, ignore the new model and queue, and still return true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool Initialize(IAlarmModel model, ITaskQueue taskQueue)
        {
            if (m_instance == null)
            {
                m_instance = new LegacyAdaptor(model, taskQueue);
            }
            return true;
        }

        public static LegacyAdaptor Instance
        {
            get { return m_instance; }
        }

        public static void ReleaseInstance()
        {
            // Disposes and forgets the instance so a following Initialize builds a new one; it
            // does not run the Release task, so m_isValid is cleared only if the caller ran
            // Release.
            if (m_instance != null)
            {
                LegacyAdaptor instance = m_instance;
                if (instance is IDisposable)
                    ((IDisposable)instance).Dispose();

                m_instance = null;
            }
        }
        #endregion

        #region properties
        public ITaskQueue TaskQueue
        {
            get { return m_callbackTaskQueue; }
        }

        public AlarmViewState AlarmSumState
        {
            get { return m_alarmSumState; }
        }
        #endregion

        #region public methods

        public ITask Release()
        {
            // Only builds a task on the callback queue whose action is ReleaseTask; nothing is
            // released and no state changes until the caller runs that task.
            return new Task(m_callbackTaskQueue, ReleaseTask);

        }

        /// <summary>
        /// Returns -1 when the view is null or has no control block registered; a failed TryGetValue
        /// lookup is reset to -1.
        /// </summary>
        public short GetControlBlockHandle(IAlarmView alarmView)
        {
            Int16 result = -1;
            if (null != alarmView && null != m_alarmControlBlocks)
            {
                if (!m_alarmControlBlocks.TryGetValue(alarmView, out result))
                {
                    result = -1;
                }
            }
            GC.KeepAlive(this);
            return result;
        }

        #region Statics
        public static FormatHelper FormattedMethodName(String method)
        {
            // Pads the method name left-aligned to 64 characters so the text after it lines up in
            // the log; "LegacyAdaptor::MoveTo", 21 characters long, gets 43 trailing spaces.
            return FormatHelper.Create("{0,-64}", method);
        }
        #endregion

        /// <summary>
        /// Create a filter from the given arguments. The error is set to 0 if the filter is created successfully
        /// </summary>
        /// <param name="displayType">The display type for the filter</param>
        /// <param name="filters">A string indicating the filters</param>
        /// <param name="fields">A string indicating the fieds</param>
        /// <param name="orderKeys"> A string indicating the sorting order</param>
        /// <param name="clusterNames">A string indicating the clusters to which the filter applies to.</param>
        /// <param name="error">The error status.</param>
        /// <returns>Returns the filterHandle. Wehen there is a failure, invalid handle is returned, error indicates the failure status.</returns>
        public Int16 CreateFilterHnd(AlarmDisplayType displayType,
                                     String filters, String fields, String orderKeys, String clusterNames, ref Int16 error)
        {
            // Calls like this one are traced at level 30 Information before any work is done, so a
            // failing call still leaves its arguments in the log.
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                                   new FormatHelper[] { 
                                       FormattedMethodName("LegacyAdaptor::CreateFilterHnd"),
                                       FormatHelper.Create(" displayType={0} filters={1} fields={2} orderKeys={3} clusterNames={4}", displayType, filters, fields, orderKeys, clusterNames)
                                   });

            // With a missing model or a null filter the handle stays -1 and error is never
            // written, so the caller gets back its own initial error value.
            int filterHandle = -1;
            if (null != m_alarmModel)
            {
                // DisplayTypeToFilterType returns (FilterType)(-1) for display types it does not
                // list, and here that value goes to the model unchanged.
                IAlarmFilter alarmFilter = m_alarmModel.CreateFilter(DisplayTypeToFilterType(displayType), filters, fields, orderKeys, clusterNames);
                if (null != alarmFilter)
                {
                    // Only a filter with NoError gets a handle; InvalidName becomes CA_ERR_QBE_BAD
                    // and any other status CA_ERR_ALARM_VIEW_INVALID, and in those cases the
                    // filter object is not stored and -1 is returned.
                    switch (alarmFilter.ErrorStatus)
                    {
                        case AlarmError.NoError:
                            // The handle manager returns an int, cast to short because the callers
                            // work with Int16 handles.
                            filterHandle = (short)m_alarmFilters.Add(alarmFilter);
                            error = (short)AlarmError.NoError;
                            break;
                        case AlarmError.InvalidName:
                            error = (short)AlarmError.CA_ERR_QBE_BAD;
                            break;
                        default:
                            error = (short)AlarmError.CA_ERR_ALARM_VIEW_INVALID;
                            break;
                    }                    
                }
            }
            GC.KeepAlive(this);
            return (short)filterHandle;
        }

        /// <summary>
        /// Create a filter from the given arguments
        /// </summary>
        /// <param name="filterType">The row filter type</param>
        /// <param name="startFromOldest"><b>true</b> indicates that the window view will start from the oldest filter row </param>
        /// <param name="windowSize">The number of alarms in the alarm window</param>
        /// <param name="filter">A string indicating the filters / reserved field</param>
        /// <param name="fields">A string indicating the fieds / reserved field</param>
        /// <param name="error">The error status.</param>
        /// <returns>Returns the filterHandle. Wehen there is a failure, invalid handle is returned, error indicates the failure status.</returns>
        public Int16 CreateWindowFilterHnd(FilterType filterType, [MarshalAs(UnmanagedType.U1)] bool startFromOldest,
                                                 Int32 windowSize,
                                                 string filter, string fields, ref Int16 error)
        {

            // Same status mapping as CreateFilterHnd, but the model builds a window filter holding
            // windowSize rows and starting from the oldest or the newest row.
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                                   new FormatHelper[] { 
                                       FormattedMethodName("LegacyAdaptor::CreateWindowFilterHnd"),
                                       FormatHelper.Create(" displayType={0} startFromOldest={1} windowSize={2} filter={3} fields={4}", filterType, startFromOldest, windowSize, filter, fields)
                                   });

            int filterHandle = -1;
            // The model reference is read once into a local so the null check and the call use the
            // same object.
            IAlarmModel model = m_alarmModel;
            if (null != model)
            {
                IAlarmFilter alarmFilter = model.CreateWindowFilter(filterType, startFromOldest, windowSize, filter, fields);
                if (null != alarmFilter)
                {
                    switch (alarmFilter.ErrorStatus)
                    {
                        case AlarmError.NoError:
                            filterHandle = (short)m_alarmFilters.Add(alarmFilter);
                            error = (short)AlarmError.NoError;
                            break;
                        case AlarmError.InvalidName:
                            error = (short)AlarmError.CA_ERR_QBE_BAD;
                            break;
                        default:
                            error = (short)AlarmError.CA_ERR_ALARM_VIEW_INVALID;
                            break;
                    }
                }
            }
            GC.KeepAlive(this);
            return (short)filterHandle;
        }

        /// <summary>
        /// Create a filter from the given arguments
        /// </summary>
        /// <param name="filterType">The row filter type</param>
        /// <param name="startFromOldest"><b>true</b> indicates that the window view will start from the oldest filter row </param>
        /// <param name="windowSize">The number of alarms in the alarm window</param>
        /// <param name="error">The error status.</param>
        /// <returns></returns>
        public Int16 CreateWindowFilterHnd(FilterType filterType, [MarshalAs(UnmanagedType.U1)] bool startFromOldest,
            Int32 windowSize, ref Int16 error)
        {
            // Overload without filter or field strings; CreateAlarmSumBrowseSession uses it to
            // build the summary window filter.
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::CreateWindowFilterHnd"),
                           FormatHelper.Create(" displayType={0} startFromOldest={1} windowSize={2}", filterType, startFromOldest, windowSize)
                       });

            int filterHandle = -1;
            IAlarmModel model = m_alarmModel;
            if (null != model)
            {
                IAlarmFilter alarmFilter = model.CreateWindowFilter(filterType, startFromOldest, windowSize);
                if (null != alarmFilter)
                {
                    switch (alarmFilter.ErrorStatus)
                    {
                        case AlarmError.NoError:
                            filterHandle = (short)m_alarmFilters.Add(alarmFilter);
                            error = (short)AlarmError.NoError;
                            break;
                        case AlarmError.InvalidName:
                            error = (short)AlarmError.CA_ERR_QBE_BAD;
                            break;
                        default:
                            error = (short)AlarmError.CA_ERR_ALARM_VIEW_INVALID;
                            break;
                    }
                }
            }
            GC.KeepAlive(this);
            return (short)filterHandle;
        }

        /// <summary>
        /// Builds a view over a registered filter for one logged-in user: it applies the default
        /// user area to the filter, adds the summary category filter to summary filters that have
        /// none, creates the view, stores it under a new handle and hooks its events. Returns -1
        /// when the user has no session on this proxy, the filter handle is unknown, the model is
        /// missing or the view can't be created or stored.
        /// </summary>
        public Int16 CreateViewHnd(Int16 hCntl, AlarmViewType viewType, Int16 hAlarmFilter, PlatformSessionProxy proxy, TorlerenUser user)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::CreateViewHnd"),
                           FormatHelper.Create(" hCntl={0} viewType={1} hAlarmFilter={2}", hCntl, viewType, hAlarmFilter)
                       });

            Int16 viewHandle = -1;
            // The user must already be logged in on this proxy through LoginUser; otherwise no
            // view is created.
            IUserConnectionSessionProxy userSession = FindUserSession(proxy, user);
            if (null != m_alarmModel && null != userSession)
            {

                IAlarmFilter alarmFilter = GetFilter(hAlarmFilter);
                if (null != alarmFilter)
                {
                    string filterString = GetDefaultUserAreaFilterString();
                    ITask<AlarmError> areaFilterTask = alarmFilter.SetAreaFilterAsString(filterString);
                    if (null != areaFilterTask)
                    {
                        // Execute runs the area task before CreateView, so the filter already
                        // carries the area when the view is built; a null task skips the step.
                        areaFilterTask.Execute();
                    }

                    #region Category filter
                    // Only null counts as unset, so a filter that already has any category filter,
                    // even an empty one, keeps it.
                    if (alarmFilter.CategoryFilterAsString == null)
                    {
                        string filterStr = null;
                        // Only AlarmSummary and AlarmSummaryWindow filters get the summary
                        // categories; every other type leaves filterStr null and skips the step.
                        switch (alarmFilter.Type)
                        {
                            case FilterType.AlarmSummary:
                            case FilterType.AlarmSummaryWindow:
                                filterStr = GetShowSummaryCategoryFilterString();
                                break;
                        }

                        if (filterStr != null)
                        {
                            // Like the area filter, the category filter is applied synchronously
                            // before the view exists.
                            ITask<AlarmError> categoryFilterTask = alarmFilter.SetCategoryFilterAsString(filterStr);
                            if (null != categoryFilterTask)
                            {
                                categoryFilterTask.Execute();
                            }
                        }
                    }
                    #endregion

                    // The view is tied to the user's session; NotifyUserAreaChanged matches views
                    // by this session and CommandRows issues commands on it.
                    IAlarmView av = m_alarmModel.CreateView(alarmFilter, viewType, userSession);
                    if (null != av)
                    {
                        viewHandle = (short)m_alarmViews.Add(av);
                        // When the manager can't issue a handle the view is released at once by
                        // queueing its release task, and -1 is returned.
                        if (viewHandle == -1)
                        {
                            ITask releaseTask = ((IReleasable)av).Release();
                            if (null != releaseTask)
                            {
                                releaseTask.Enqueue();
                            }
                        }
                        else
                        {
                            // -1 means no control block; nothing is recorded, and
                            // GetControlBlockHandle returns -1 for this view.
                            if (hCntl != -1)
                            {
                                m_alarmControlBlocks.Add(av, hCntl);
                            }

                            // Only display views get their ready and error events forwarded, on
                            // the callback queue; DeleteViewHnd unregisters the same two handlers.
                            IDisplayView dv = av as IDisplayView;
                            if (null != dv)
                            {
                                dv.ViewReady.Register(m_callbackTaskQueue, OnDisplayViewReady);
                                dv.DataError.Register(m_callbackTaskQueue, OnDataError);
                            }
                        }
                    }
                }
            }
            GC.KeepAlive(this);
            return viewHandle;
        }

        public IList<AlarmFields> GetFieldList(Int16 hAlarmFilter)
        {
            // Unlike GetFilter, a negative handle goes straight to the manager; null comes back
            // for any handle that has no filter.
            IAlarmFilter filter = m_alarmFilters.Find(hAlarmFilter);
            if (filter != null)
            {
                IList<AlarmFields> fields = filter.FieldNameList;
                GC.KeepAlive(this);
                return fields;
            }
            GC.KeepAlive(this);
            return null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool UpdateFilterAndView(Int16 filterHandle, Int16 viewHandle, AlarmDisplayType displayType, String filters, String fields, String orderKeys, String clusterNames)
        {
            // Only the filter is changed; viewHandle appears in the log line and nowhere else.
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::UpdateFilterAndView"),
                           FormatHelper.Create(" filterHandle={0} viewHandle={1} displayType={2} filters={3} fields={4} orderKeys={5} clusterNames={6}", filterHandle, viewHandle, displayType, filters, fields, orderKeys, clusterNames)
                       });

            bool updated = false;
            // A negative handle or a missing model leaves the result false without any lookup.
            if (null != m_alarmModel && 0 <= filterHandle)
            {
                IAlarmFilter alarmFilter = m_alarmFilters.Find((int)filterHandle);
                if (null != alarmFilter)
                {
                    // The builder gathers the new type, row filters, fields, order keys and
                    // clusters into one argument object for UpdateProperties.
                    FilterModifiedEventArgs args = FilterModifiedEventArgs.CreateBuilder(alarmFilter)
                        .TypeCheckDefault(DisplayTypeToFilterType(displayType))
                        .RowFiltersCheckDefault(filters)
                        .FieldNamesCheckDefault(fields)
                        .OrderbyKeysCheckDefault(orderKeys)
                        .ClusterNamesCheckDefault(clusterNames).Args;

                    // Execute runs the update synchronously so its result in Prop1 can be read on
                    // the next line; the method returns true only for NoError.
                    ITask<AlarmError> itask = alarmFilter.UpdateProperties(args);
                    itask.Execute();
                    updated = itask.Prop1 == AlarmError.NoError;
                }
            }
            GC.KeepAlive(this);
            return updated;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool DeleteFilterHnd(Int16 handle)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                      new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::DeleteFilterHnd"),
                           FormatHelper.Create(" handle={0}", handle)
                       });

            bool deletedFilter = false;
            // Negative and unknown handles return false. Only the handle entry is removed; unlike
            // DeleteViewHnd, nothing is released or unsubscribed here.
            if (0 <= handle && null != GetFilter(handle))
            {
                m_alarmFilters.Remove(handle);
                deletedFilter = true;
            }
            GC.KeepAlive(this);
            return deletedFilter;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool DeleteViewHnd(Int16 handle)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::DeleteViewHnd"),
                           FormatHelper.Create(" handle={0}", handle)
                       });

            // Negative handles and a view manager already cleared by Cleanup return false without
            // any lookup.
            bool viewDeleted = false;
            if (0 <= handle && null != m_alarmViews)
            {
                IAlarmView alarmView = GetView(handle);
                if (null != alarmView)
                {
                    // All per-handle state goes with the view: handle, control block, cached row
                    // and position, then the event handlers, before the view itself is released.
                    m_alarmViews.Remove(handle);
                    m_alarmControlBlocks.Remove(alarmView);
                    m_alarmViewData.Remove(handle);
                    m_alarmViewPositions.Remove(handle);
                    IDisplayView dv = alarmView as IDisplayView;
                    if (null != dv)
                    {
                        dv.ViewReady.Unregister(OnDisplayViewReady);
                        dv.DataError.Unregister(OnDataError);
                    }

                    // Release is queued rather than run, so the view finishes releasing after this
                    // method has already returned true.
                    ITask releaseTask = ((IReleasable)alarmView).Release();
                    if (null != releaseTask)
                    {
                        releaseTask.Enqueue();
                    }
                    viewDeleted = true;
                }
            }
            GC.KeepAlive(this);
            return viewDeleted;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool SetDisplayViewRowCount(Int16 handle, Int32 rowCount)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::SetDisplayViewRowCount"),
                           FormatHelper.Create(" handle={0} rowCount={1}", handle, rowCount)
                       });

            // Returns false only when the handle resolves to no view; otherwise the new row count
            // is set on the display view and true is returned.
            IAlarmView av = GetView(handle);
            if (null != av)
            {
                IDisplayView dv = (IDisplayView)av;
                if (null != dv)
                {
                    dv.RowCount = rowCount;
                    GC.KeepAlive(this);
                    return true;
                }
            }
            return false;
        }

        public Int32 GetDisplayViewRowCount(Int16 handle)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::GetDisplayViewRowCount"),
                           FormatHelper.Create(" handle={0}", handle)
                       });

            // -1 marks an unknown handle, so it can't be confused with a view that has zero rows.
            Int32 rowCount = -1;
            IAlarmView viewHnd = GetView(handle);
            if (null != viewHnd)
            {
                rowCount = ((IDisplayView)viewHnd).RowCount;
            }
            GC.KeepAlive(this);
            return rowCount;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool SetDisplayViewRowOffset(Int16 handle, Int32 rowOffset)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::SetDisplayViewRowOffset"),
                           FormatHelper.Create(" handle={0} rowOffset={1}", handle, rowOffset)
                       });

            // Returns true once the offset is written, and false for negative or unknown handles.
            IAlarmView viewHnd = GetView(handle);
            if (null != viewHnd)
            {
                ((IDisplayView)viewHnd).RowOffset = rowOffset;
                GC.KeepAlive(this);
                return true;
            }
            return false;
        }

        public Int32 GetDisplayViewRowOffset(Int16 handle)
        {
            Int32 rowOffset = -1;
            IAlarmView viewHnd = GetView(handle);
            if (null != viewHnd)
            {
                rowOffset = ((IDisplayView)viewHnd).RowOffset;
            }

            // The view's hash code, or 0 when there is none, lets log lines about the same view
            // object be matched.
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                        new FormatHelper[] {                            
                            FormattedMethodName("LegacyAdaptor::GetDisplayViewRowOffset"),
                            FormatHelper.Create(" handle={0} view={1} rowOffset={2}", handle, null != viewHnd ? viewHnd.GetHashCode() : 0, rowOffset)
                        });
            GC.KeepAlive(this);
            return rowOffset;
        }

        public void RefreshView(Int16 handle)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::RefreshView"),
                           FormatHelper.Create(" handle={0}", handle)
                       });

            IAlarmView alarmView = GetView(handle);
            if (null != alarmView)
            {

                // Refresh is queued, not awaited; new data arrives later through the view's ready
                // events.
                ITask<RefreshCompletedArgs> itask = alarmView.Refresh();
                if (null != itask)
                {
                    itask.Enqueue();
                }
            }
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsClusterReady(Int16 handle, String clusterName)
        {
            IAlarmView view = GetView(handle);
            // False for an unknown handle; otherwise true only when clusterName is in the view's
            // list of data-ready clusters.
            bool result = view != null && view.GetDataReadyClusters().Contains(clusterName);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Search the list of user sessions for a session where the client value is the in-process client.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool TryGetInProcessUserSession(ref TorlerenUser user, ref PlatformSessionProxy platformSession)
        {
            // Both outputs are cleared first, so a false result always leaves them null.
            user = null;
            platformSession = null;
            if (m_userSessions != null)
            {
                foreach (KeyValuePair<PlatformSessionProxy, List<IUserConnectionSessionProxy>> entry in m_userSessions)
                {
                    foreach (IUserConnectionSessionProxy session in entry.Value)
                    {
                        // Compares with the client handle saved by the first in-process LoginUser;
                        // while that is still -1, only a session whose Client is -1 matches.
                        if (session.Client == m_hClientInproc)
                        {
                            platformSession = entry.Key;
                            user = session.User;
                            // The first match wins: break leaves the session loop and the check
                            // below leaves the proxy loop; with several matches, which one is
                            // found depends on dictionary enumeration order.
                            break;
                        }
                    }
                    if (platformSession != null)
                    {
                        break;
                    }
                }
            }

            GC.KeepAlive(this);
            return platformSession != null;
        }

        #region Alarm Summary
        /// <summary>
        /// Create an Alarm View browsing session that this class will use to manage the state of the AlarmSum window.
        /// </summary>
        /// <param name="startFromOldest">if <b>true</b> the browsing session will start at the oldest record.</param>
        /// <param name="windowSize">The number of records visible on the alarm window.</param>
        /// <remarks>This method should be called during the start-up phase only becauce creating a new view will clear
        /// any existing model view. In practice a user will be logged into the in-proc session and so the session
        /// associated with the user will be the in-proc session.</remarks>
        public void CreateAlarmSumBrowseSession([MarshalAs(UnmanagedType.U1)]bool startFromOldest, Int32 windowSize)
        {
            // An existing summary session is torn down first so its view, filter and
            // AlarmSumViewReady registration are not left behind when the handles are overwritten.
            if (m_alarmSumWindowViewHandle != -1)
            {
                DestroyAlarmSumBrowseSession();
            }

            // Create an alarm sum filter using the default in-proc sessions
            TorlerenUser user = null;
            PlatformSessionProxy session = null;
            // The summary session needs the in-process user's session; without one nothing is
            // created and the error below is logged.
            if (TryGetInProcessUserSession(ref user, ref session))
            {
                m_alarmSumStartFromOldest = startFromOldest;
                Int16 filterError = 0;
                // filterError is not examined; only the returned handle decides whether to go on.
                m_alarmSumWindowFilterHandle = CreateWindowFilterHnd(
                    FilterType.AlarmSummary, startFromOldest, windowSize, ref filterError);
                if (m_alarmSumWindowFilterHandle != -1)
                {
                    // Create an alarm sum browse view object on top of the alarm sum filter
                    m_alarmSumWindowViewHandle = CreateViewHnd(-1, AlarmViewType.AlarmSummaryWindow,
                        m_alarmSumWindowFilterHandle, session, user);
                    if (m_alarmSumWindowViewHandle != -1)
                    {
                        IAlarmView view = GetView(m_alarmSumWindowViewHandle);
                        if (null != view)
                        {
                            // AlarmSumViewReady is added on top of the display-view forwarding
                            // that CreateViewHnd registered; RefreshView then queues the first
                            // load.
                            view.ViewReady.Register(m_callbackTaskQueue, AlarmSumViewReady);
                        }
                        RefreshView(m_alarmSumWindowViewHandle);
                    }
                    else
                    {
                        // Without a view the filter is deleted so it isn't left registered on its
                        // own.
                        DeleteFilterHnd(m_alarmSumWindowFilterHandle);
                    }
                }
            }
            if (m_alarmSumWindowViewHandle == -1)
            {
                // Logged whenever no view handle exists afterwards, whether the in-process
                // session, the filter or the view was missing.
                LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Error, "AlarmServerAdaptor"),
                                       new FormatHelper[] {
                            FormattedMethodName("LegacyAdaptor::CreateAlarmSumBrowseSession"),
                            FormatHelper.Create("Could not create AlarmSum browsing session")
                       });
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Destroy the Alarm View browsing session when it is no longer required.
        /// </summary>
        public void DestroyAlarmSumBrowseSession()
        {
            // Does nothing when no summary session exists.
            Int16 view = m_alarmSumWindowViewHandle;
            if (view != -1)
            {
                IAlarmView alarmView = GetView(view);
                if (null != alarmView)
                {
                    // DeleteViewHnd removes only the display handlers, so AlarmSumViewReady has to
                    // be unregistered here, before the view is deleted.
                    alarmView.ViewReady.Unregister(AlarmSumViewReady);
                }
                DeleteViewHnd(m_alarmSumWindowViewHandle);
                DeleteFilterHnd(m_alarmSumWindowFilterHandle);
                // Resetting the handles and state to their constructor values sends the AlarmSum
                // record methods back to the new-row registry.
                m_alarmSumWindowViewHandle = -1;
                m_alarmSumWindowFilterHandle = -1;
                m_alarmSumState = AlarmViewState.Failed;
            }
        }

        public Int32 AlarmSumNewCurrentIndex()
        {
            // These three values come straight from the new-row registry with no view lookup.
            Int32 value = m_alarmSumNewRowRegistry.CurrentIndex;
            GC.KeepAlive(this);
            return value;
        }

        public AlarmData AlarmSumNewCurrentRecord()
        {
            AlarmData value = m_alarmSumNewRowRegistry.Current;
            GC.KeepAlive(this);
            return value;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool AlarmSumNewIsRefreshing()
        {
            bool value = m_alarmSumNewRowRegistry.IsRefreshing;
            GC.KeepAlive(this);
            return value;
        }

        public Int32 AlarmSumWindowCurrentIndex()
        {
            // -1 when no summary session exists, since WindowCurrentIndex returns -1 for a handle
            // that is not a window view.
            return WindowCurrentIndex(m_alarmSumWindowViewHandle);
        }

        public AlarmData AlarmSumWindowCurrentRecord()
        {
            return GetCurrentRow(m_alarmSumWindowViewHandle);
        }

        /// <summary>
        /// The record comes from one of two sources. If the summary view isn't Failed and index
        /// equals the window's current index, the cached window row is used; otherwise the new-row
        /// registry must sit exactly on index, not be refreshing and hold a record. Example: window
        /// at 5, registry at 9: index 5 reads the window row, 9 the registry row, and 7 returns
        /// CA_ERR_RECORD_NOT_FOUND.
        /// </summary>
        public Int16 AlarmSumGetRecord(Int32 index, ref AlarmData data)
        {
            if (m_alarmSumState != AlarmViewState.Failed && index == WindowCurrentIndex(m_alarmSumWindowViewHandle))
            {
                // GetCurrentRow never returns null, so this path can't end in CA_ERR_SYSTEM.
                data = GetCurrentRow(m_alarmSumWindowViewHandle);
            }
            else
            {
                if (index != AlarmSumNewCurrentIndex())
                {
                    return (Int16)AlarmError.CA_ERR_RECORD_NOT_FOUND;
                }
                if (AlarmSumNewIsRefreshing())
                {
                    return (Int16)AlarmError.CA_ERR_INPROCESS;
                }
                data = AlarmSumNewCurrentRecord();
                if (null == data)
                {
                    return (Int16)AlarmError.CA_ERR_SYSTEM;
                }
            }

            // data has already been assigned, so a deleted record is still handed back together
            // with CA_ERR_DATA_DELETED.
            if (data.Deleted)
            {
                GC.KeepAlive(this);
                return (Int16)AlarmError.CA_ERR_DATA_DELETED;
            }
            return (Int16)AlarmError.NoError;
        }

        /// <summary>
        /// Chooses its source exactly as AlarmSumGetRecord does. type must point to writable
        /// memory; it is written only on NoError and left untouched by every error return.
        /// </summary>
        public unsafe Int16 AlarmSumType(Int32 index, Int16* type)
        {
            AlarmData row = null;
            if (m_alarmSumState != AlarmViewState.Failed && index == WindowCurrentIndex(m_alarmSumWindowViewHandle))
            {
                row = GetCurrentRow(m_alarmSumWindowViewHandle);
            }
            else
            {
                if (index != AlarmSumNewCurrentIndex())
                {
                    return (Int16)AlarmError.CA_ERR_RECORD_NOT_FOUND;
                }
                if (AlarmSumNewIsRefreshing())
                {
                    return (Int16)AlarmError.CA_ERR_INPROCESS;
                }
                row = AlarmSumNewCurrentRecord();
                if (null == row)
                {
                    return (Int16)AlarmError.CA_ERR_SYSTEM;
                }
            }

            if (row.Deleted)
            {
                GC.KeepAlive(this);
                return (Int16)AlarmError.CA_ERR_DATA_DELETED;
            }

            *type = row.TypeNum;
            GC.KeepAlive(this);
            return (Int16)AlarmError.NoError;
        }
        #endregion Alarm Summary

        #region Display
        [return: MarshalAs(UnmanagedType.U1)]
        public bool MoveFirst(Int16 handle)
        {
            // Fails on an empty or not-ready view, since MoveTo requires a row below GetNoRecords.
            return MoveTo(handle, 0);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool MoveLast(Int16 handle)
        {
            // With zero rows the target is -1, which MoveTo rejects.
            return MoveTo(handle, GetNoRecords(handle) - 1);
        }

        /// <summary>
        /// Move to a specific row within the view model.
        /// </summary>
        /// <param name="handle">the handle to the view model</param>
        /// <param name="rowNo">the row to retreive</param>
        /// <returns><b>true</b> if currentindex exists in the row count.
        /// <b>false</b> if the currentindex is greater.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool MoveTo(Int16 handle, Int32 rowNo)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::MoveTo"),
                           FormatHelper.Create(" handle={0}, rowNo={1}", handle, rowNo)
                       });

            bool moveToSuccess = false;
            // GetNoRecords counts rows only while the view is Ready, so every move fails while a
            // view is loading. Example: with 10 rows, 0 to 9 succeed and 10 fails.
            if (rowNo >= 0 && rowNo < GetNoRecords(handle))
            {
                IAlarmView alarmView = m_alarmViews.Find((int)handle);
                if (null != alarmView)
                {
                    // The row is turned into AlarmData by GetAlarmDataFromRow and cached under the
                    // handle, which is what GetCurrentRow later returns.
                    AlarmData data = AlarmData.GetAlarmDataFromRow(alarmView[rowNo]);
                    if (m_alarmViewData.ContainsKey(handle))
                    {
                        // The previous cached entry is disposed before being replaced when it
                        // implements IDisposable.
                        IDisposable obsoleteData = m_alarmViewData[handle] as IDisposable;
                        if (obsoleteData != null)
                        {
                            obsoleteData.Dispose();
                        }
                    }
                    m_alarmViewData[handle] = data;
                    // Position and cached row change only on success; a failed move leaves both as
                    // they were.
                    m_alarmViewPositions[handle] = rowNo;
                    moveToSuccess = true;
                }
            }
            GC.KeepAlive(this);
            return moveToSuccess;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool MoveNext(Int16 handle)
        {
            bool moveToSuccess = false;

            // Steps from the stored position, so it needs a successful MoveTo or window load
            // first. Example: stored position 3 tries row 4, which fails if the view holds only 4
            // rows.
            if (m_alarmViewPositions.ContainsKey(handle))
            {
                moveToSuccess = MoveTo(handle, m_alarmViewPositions[handle] + 1);
            }
            GC.KeepAlive(this);
            return moveToSuccess;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool MovePrev(Int16 handle)
        {
            bool moveToSuccess = false;

            // From row 0 the target is -1, which fails and leaves the position at 0.
            if (m_alarmViewPositions.ContainsKey(handle))
            {
                moveToSuccess = MoveTo(handle, m_alarmViewPositions[handle] - 1);
            }
            GC.KeepAlive(this);
            return moveToSuccess;
        }

        /// <summary>
        /// Get the current row within the view model (set by the Move methods).
        /// </summary>
        /// <param name="handle">the handle to the view model</param>
        /// <returns></returns>
        public AlarmData GetCurrentRow(Int16 handle)
        {
            AlarmData data = null;
            // TryGetValue leaves data null on a miss; an AlarmData built from a null row is
            // returned instead, so callers never get null.
            m_alarmViewData.TryGetValue(handle, out data);

            if (null == data)
            {
                data = new AlarmData((IAlarmRow)null);
            }
            GC.KeepAlive(this);
            return data;
        }

        public Int32 GetNoRecords(Int16 handle)
        {
            Int32 noRows = 0;

            IAlarmView alarmView = m_alarmViews.Find((int)handle);
            // Counts 0 for unknown handles, views not in the Ready state and views without a row
            // list.
            if (null != alarmView && AlarmViewState.Ready == alarmView.State && alarmView.Rows != null)
            {
                noRows = alarmView.Rows.Count;
            }
            GC.KeepAlive(this);
            return noRows;
        }

        public AlarmViewState MoveWindowNext(Int16 handle)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::MoveWindowNext"),
                           FormatHelper.Create(" handle={0}", handle)
                       });

            AlarmViewState state = AlarmViewState.Failed;
            // A handle that isn't a window view gives Failed without moving anything.
            IWindowView windowViewHandle = m_alarmViews.Find((int)handle) as IWindowView;
            if (null != windowViewHandle)
            {
                // The current row is reloaded only when the step ends Ready; any other state
                // leaves the cached row and position as they were.
                state = windowViewHandle.Next();
                if (state == AlarmViewState.Ready)
                {
                    LoadCurrentWindowViewRow(windowViewHandle, handle);
                }
            }

            return state;
        }

        public AlarmViewState MoveWindowPrev(Int16 handle)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] {  
                           FormattedMethodName("LegacyAdaptor::MoveWindowPrev"),
                           FormatHelper.Create(" handle={0}", handle)
                       });

            AlarmViewState state = AlarmViewState.Failed;
            IWindowView windowViewHandle = m_alarmViews.Find((int)handle) as IWindowView;
            if (null != windowViewHandle)
            {
                state = windowViewHandle.Prev();
                if (state == AlarmViewState.Ready)
                {
                    LoadCurrentWindowViewRow(windowViewHandle, handle);
                }
            }

            return state;
        }

        public Int32 WindowCurrentIndex(Int16 handle)
        {
            IWindowView view = m_alarmViews.Find((int)handle) as IWindowView;
            if (null != view)
            {
                Int32 index = view.CurrentIndex;
                GC.KeepAlive(this);
                return index;
            }
            GC.KeepAlive(this);
            return -1;
        }
        /// <summary>
        /// Returns the live current row of the window, unlike GetCurrentRow, which returns the
        /// cached AlarmData.
        /// </summary>
        public IAlarmRow WindowCurrentRow(Int16 handle)
        {
            IWindowView view = m_alarmViews.Find((int)handle) as IWindowView;
            if (null != view)
            {
                IAlarmRow current = view.Current;
                GC.KeepAlive(this);
                return current;
            }
            GC.KeepAlive(this);
            return null;
        }

        public IWindowView GetWindowView(Int16 handle)
        {
            // Negative handles give null through GetView, and so does any view that isn't a window
            // view.
            return GetView(handle) as IWindowView;
        }

        public void LoadCurrentWindowViewRow(IWindowView windowView, Int16 handle)
        {
            // Caches the window's current row and stores the display view's RowOffset as the
            // position, so MoveNext and MovePrev continue from the window's offset.
            AlarmData data = AlarmData.GetAlarmDataFromRow(windowView.Current);
            if (m_alarmViewData.ContainsKey(handle))
            {
                IDisposable obsoleteData = m_alarmViewData[handle] as IDisposable;
                if (obsoleteData != null)
                {
                    obsoleteData.Dispose();
                }
            }
            m_alarmViewData[handle] = data;
            // The window view is cast to IDisplayView to read its offset.
            m_alarmViewPositions[handle] = ((IDisplayView)windowView).RowOffset;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Return the total number of records known to the client.
        /// </summary>
        /// <param name="hView">the handle to the view model</param>
        /// <returns>Returns the total number of records known to the client. If the view model does not provide
        /// a count of records then the number of loaded rows is returned. If the handle does not reference an existing view model
        /// then -1 is returned.</returns>
        public Int32 TotalNumberOfRecords(Int16 hView)
        {
            IAlarmView alarmView = GetView(hView);
            if (null != alarmView)
            {
                IBrowseResults browseResults = alarmView as IBrowseResults;
                if (null != browseResults)
                {
                    // For browse views the view's own total is used; other views fall back to
                    // GetNoRecords, which stays 0 until the view is Ready.
                    Int32 recordNumber = (Int32)browseResults.TotalNumberOfRecords;
                    GC.KeepAlive(this);
                    return recordNumber;
                }
                GC.KeepAlive(this);
                return GetNoRecords(hView);
            }

            return -1;
        }

        /// <summary>
        /// Return the total number of pages known to the client.
        /// </summary>
        /// <param name="hView">the handle to the view model</param>
        /// <returns>Returns the total number of known pages in the view model. If the view model does not provide
        /// a page count then one is returned. If the handle does not reference an existing view model or there is another failure then -1 is returned.</returns>
        public Int32 TotalPages(Int16 hView)
        {
            IAlarmView alarmView = GetView(hView);
            if (null != alarmView)
            {
                IBrowseResults browseResults = alarmView as IBrowseResults;
                if (null != browseResults)
                {
                    // Non-browse views count as a single page, returned below.
                    Int32 pages = browseResults.TotalPages;
                    GC.KeepAlive(this);
                    return pages;
                }
                GC.KeepAlive(this);
                return 1;
            }

            return -1;
        }

        /// <summary>
        /// Return the current page index being viewed by the client.
        /// </summary>
        /// <param name="hView">the handle to the view model</param>
        /// <returns>Returns the current page index being viewed by the client. If the view model does not provide
        /// a page index zero is returned. If the handle does not reference an existing view model or there is another failure then -1 is returned.</returns>
        public Int32 PageIndex(Int16 hView)
        {
            IAlarmView alarmView = GetView(hView);
            if (null != alarmView)
            {
                IBrowseResults browseResults = alarmView as IBrowseResults;
                if (null != browseResults)
                {
                    // Non-browse views always report page index 0, returned below.
                    Int32 pageIndex = browseResults.PageIndex;
                    GC.KeepAlive(this);
                    return pageIndex;
                }
                GC.KeepAlive(this);
                return 0;
            }

            return -1;
        }

        /// <summary>
        /// Move the view model to the next known page.
        /// </summary>
        /// <param name="hView">the handle to the view model</param>
        /// <returns>Returns 0 if the move is performed successfully. Otherwise an error code is returned.</returns>
        public Int16 PageNext(Int16 hView)
        {
            // -1 is returned when the handle is unknown, the view is not a browse view or no load
            // task is produced; PageNumberOutOfRange when already on the last page.
            Int16 error = -1;
            IAlarmView alarmView = GetView(hView);
            if (null != alarmView)
            {

                IBrowseResults browseResults = alarmView as IBrowseResults;
                if (null != browseResults)
                {
                    // Example: with 3 pages, indices 0 and 1 can move on and index 2 is out of
                    // range; with 0 pages endPage is -1, so even index 0 is out of range.
                    Int32 endPage = browseResults.TotalPages - 1;
                    if (browseResults.PageIndex < endPage)
                    {
                        ITask itask = browseResults.LoadNextPage();
                        if (null != itask)
                        {
                            // Queued only; the page changes later, and NoError means the request
                            // was accepted.
                            itask.Enqueue();
                            error = (short)AlarmError.NoError;
                        }
                    }
                    else
                    {
                        error = (short)AlarmError.PageNumberOutOfRange;
                    }
                }
            }
            GC.KeepAlive(this);
            return error;
        }

        /// <summary>
        /// Move the view model to the previous known page.
        /// </summary>
        /// <param name="hView">the handle to the view model</param>
        /// <returns>Returns 0 if the move is performed successfully. Otherwise an error code is returned.</returns>
        public Int16 PagePrevious(Int16 hView)
        {
            Int16 error = -1;
            IAlarmView alarmView = GetView(hView);
            if (null != alarmView)
            {
                IBrowseResults browseResults = alarmView as IBrowseResults;
                if (null != browseResults)
                {
                    // Index 0 is already the first page, so it returns out of range instead of
                    // loading.
                    if (browseResults.PageIndex > 0)
                    {
                        ITask itask = browseResults.LoadPreviousPage();
                        if (null != itask)
                        {
                            itask.Enqueue();
                            error = (short)AlarmError.NoError;
                        }
                    }
                    else
                    {
                        error = (Int16)AlarmError.PageNumberOutOfRange;
                    }
                }
            }
            GC.KeepAlive(this);
            return error;
        }

        /// <summary>
        /// Move the view model to the first known page.
        /// </summary>
        /// <param name="hView">the handle to the view model</param>
        /// <returns>Returns 0 if the move is performed successfully. Otherwise an error code is returned.</returns>
        public Int16 PageFirst(Int16 hView)
        {
            Int16 error = -1;
            IAlarmView alarmView = GetView(hView);
            if (null != alarmView)
            {
                IBrowseResults browseResults = alarmView as IBrowseResults;
                if (null != browseResults)
                {
                    // No range check: the first page is requested even when it is already loaded.
                    ITask itask = browseResults.LoadFirstPage();
                    if (null != itask)
                    {
                        itask.Enqueue();
                        error = (short)AlarmError.NoError;
                    }
                }
            }
            GC.KeepAlive(this);
            return error;
        }

        /// <summary>
        /// Move the view model to the last known page.
        /// </summary>
        /// <param name="hView">the handle to the view model</param>
        /// <returns>Returns 0 if the move is performed successfully. Otherwise an error code is returned.</returns>
        public Int16 PageLast(Int16 hView)
        {
            Int16 error = -1;
            IAlarmView alarmView = GetView(hView);
            if (null != alarmView)
            {
                IBrowseResults browseResults = alarmView as IBrowseResults;
                if (null != browseResults)
                {
                    // Likewise the last page is requested without checking where the view stands.
                    ITask itask = browseResults.LoadLastPage();
                    if (null != itask)
                    {
                        itask.Enqueue();
                        error = (short)AlarmError.NoError;
                    }
                }
            }
            GC.KeepAlive(this);
            return error;
        }

        /// <summary>
        /// Move the view model to a specified page.
        /// </summary>
        /// <param name="hView">the handle to the view model</param>
        /// <param name="num">the index of the page to load</param>
        /// <returns>Returns 0 if the move is performed successfully. Otherwise an error code is returned.</returns>
        public Int16 Page(Int16 hView, Int32 num)
        {
            Int16 error = -1;
            IAlarmView alarmView = GetView(hView);
            if (null != alarmView)
            {
                IBrowseResults browseResults = alarmView as IBrowseResults;
                if (null != browseResults)
                {
                    // Accepts only 0 <= num < TotalPages. Example: with 5 pages, 0 to 4 are
                    // accepted.
                    if (num >= 0 && num < browseResults.TotalPages)
                    {
                        // ChangePage is queued; NoError only says the request was accepted.
                        ITask itask = browseResults.ChangePage(num);
                        if (null != itask)
                        {
                            itask.Enqueue();
                            error = (short)AlarmError.NoError;
                        }
                    }
                    else
                    {
                        error = (Int16)AlarmError.PageNumberOutOfRange;
                    }
                }
            }
            GC.KeepAlive(this);
            return error;
        }
        #endregion

        /// <summary>
        /// Indicates whether the currently loaded page in the view model is the first page.
        /// </summary>
        /// <param name="hView">The view model to query.</param>
        /// <returns>Returns <c>true</c> if the currently loaded page is the first page, <c>false</c> otherwise.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsFirstPage(Int16 hView)
        {
            // Non-browse views report PageIndex 0 and so count as on their first page; unknown
            // handles give -1 and so false.
            return PageIndex(hView) == 0;
        }

        /// <summary>
        /// Indicates whether the currently loaded page in the view model is the last page.
        /// </summary>
        /// <param name="hView">The view model to query.</param>
        /// <returns>Returns <c>true</c> if the currently loaded page is the last page, <c>false</c> otherwise.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsLastPage(Int16 hView)
        {
            // Non-browse views give 0 == 1 - 1, so true. Unknown handles give -1 against -1 - 1 =
            // -2, so false.
            return PageIndex(hView) == TotalPages(hView) - 1;
        }

        /// <summary>
        /// Static, so it affects any instance; the area array is asked for again on each use rather
        /// than cached.
        /// </summary>
        public static void SetRuntimeCallbackForGetDefaultUserArea(RuntimeCallbackForGetBooleanArray cbfunc)
        {
            m_AlarmClientGetDefaultUserArea = cbfunc;
        }

        /// <summary>
        /// These properties expose the events only through their registration interface so callers
        /// can add callbacks on a queue of their choice.
        /// </summary>
        public Torleren.Platform.Tasks.IRegisterTaskCallback<DisplayViewReadyEventArgs> DisplayViewReady
        {
            get { return m_displayViewReady; }
        }

        public Torleren.Platform.Tasks.IRegisterTaskCallback<IDataErrorEventArgs> DataError
        {
            get { return m_dataError; }
        }

        public Torleren.Platform.Tasks.IRegisterTaskCallback<CommandCompletedArgs> CommandCompleted
        {
            get { return m_commandCompleted; }
        }

        public Torleren.Platform.Tasks.IRegisterTaskCallback<GetTagByRecordNumberCompletedArgs> GetTagByRecordNumberCompleted
        {
            get { return m_getTagByRecordNumberCompleted; }
        }

        public Torleren.Platform.Tasks.IRegisterTaskCallback<ClearAlarmFilterNameArgs> ClearAlarmFilterName
        {
            get { return m_clearAlarmFilterName; }
        }

        public Torleren.Platform.Tasks.IRegisterTaskCallback<UnblockCicodeArgs> BlockedCicodeCompleted
        {
            get { return m_blockedCicodeCompleted; }
        }

        public Torleren.Platform.Tasks.IRegisterTaskCallback<AlarmViewReadyEventArgs> AlarmSumWindowViewReady
        {
            get { return m_AlarmSumWindowViewReady; }
        }

        public ITask LoginUser(PlatformSessionProxy proxy, TorlerenUser user, IDBCredential credential, Int16 hClient, System.Collections.BitArray areaBitArray, [MarshalAs(UnmanagedType.U1)]bool inprocConnection, [MarshalAs(UnmanagedType.U1)]bool isClient, string sUserLocation)
        {
            // user must not be null: it is read here for the log line, and CreateUserSession
            // throws ArgumentNullException for a null proxy or user.
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                                   new FormatHelper[] {
                                       FormattedMethodName("LegacyAdaptor::LoginUser"),
                                       FormatHelper.Create(" userName={0}", (user.UserName != null) ? user.UserName : "<nullptr>")
                                   });

            // The session is added to m_userSessions before login, so FindUserSession finds it
            // while the login is still in progress.
            IUserConnectionSessionProxy userConnectionSession = CreateUserSession(proxy, user, areaBitArray, credential, isClient, sUserLocation);

            if (null != userConnectionSession)
            {
                // The login task is returned to the caller and not queued here.
                ITask<int> loginTask = userConnectionSession.LogIn(user, hClient, isClient, sUserLocation);
                // Only the first in-process login sets m_hClientInproc; later ones keep the
                // earlier client handle, and it is set before the login task has run.
                if (inprocConnection && m_hClientInproc == -1)
                {
                    m_hClientInproc = hClient;
                }
                return loginTask;
            }
            // null when no session could be created.
            return null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool LogoutUser(PlatformSessionProxy proxy, TorlerenUser user)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                      new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::LogoutUser"),
                           FormatHelper.Create(" userName={0}", (user!=null)? user.UserName: "<nullptr>")
                       });

            bool logoutSuccess = false;
            IUserConnectionSessionProxy userSession = FindUserSession(proxy, user);
            if (userSession != null)
            {
                // The logout is queued and the session destroyed straight away without waiting for
                // it; when LogOut gives no task the session is kept and false returned.
                ITask itask = userSession.LogOut((short)0, false, null);
                if (null != itask)
                {
                    itask.Enqueue();

                    DestroyUserSession(proxy, user);
                    logoutSuccess = true;
                }
            }

            return logoutSuccess;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool LogoutUsers(PlatformSessionProxy proxy)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                 new FormatHelper[] {  
                        FormattedMethodName("LegacyAdaptor::LogoutUsers")
                  });

            List<IUserConnectionSessionProxy> connectionSessions = null;
            if (m_userSessions != null)
            {
                m_userSessions.TryGetValue(proxy, out connectionSessions);
            }

            // A proxy with no sessions returns false.
            if (connectionSessions == null)
            {
                GC.KeepAlive(this);
                return false;
            }

            bool logoutSuccess = true;
            foreach (IUserConnectionSessionProxy ucsProxy in connectionSessions)
            {
                // Every session is logged out and all are destroyed below even if some gave no
                // task; those only make the result false.
                ITask itask = ucsProxy.LogOut((short)0, false, null);
                if (null != itask)
                {
                    itask.Enqueue();
                }
                else
                {
                    logoutSuccess = false;
                }
            }

            // The proxy's whole entry is released and removed after the logouts are queued.
            DestroyUserSessions(proxy);
            return logoutSuccess;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool Connect(String clusterName, PlatformSessionProxy proxy, TorlerenUser user)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                      new FormatHelper[] { 
                          FormattedMethodName("LegacyAdaptor::Connect"),
                          FormatHelper.Create(" cluster={0}", clusterName)
                      });

            // Always returns true, whether or not a session or a connect task existed.
            IUserConnectionSessionProxy userConnectionSessionProxy = FindUserSession(proxy, user);
            if (userConnectionSessionProxy != null)
            {
                ITask itask = userConnectionSessionProxy.Connect(clusterName);
                if (null != itask)
                {
                    itask.Enqueue();
                }
            }

            GC.KeepAlive(this);
            return true;
        }

        public void NotifyUserAreaChanged(PlatformSessionProxy proxy, TorlerenUser user)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::NotifyUserAreaChanged")
                       });

            // Update all alarm views that are contained within the current user session with the new area string
            string filterString = TranslateArrayToFilterString(GetDefaultUserAreaArray(), "AREA");
            // The area string computed just above is built once from the current area array and
            // applied to each matching view.
            IUserConnectionSessionProxy userConnectionSessionProxy = FindUserSession(proxy, user);
            if (userConnectionSessionProxy != null)
            {
                foreach (int viewHandle in m_alarmViews.Handles)
                {
                    IAlarmView alarmView = m_alarmViews.Find((int)viewHandle);
                    // Only FilterAndData views that belong to this user's session are updated,
                    // each synchronously through Execute.
                    if (null != alarmView && AlarmViewType.FilterAndData == alarmView.ViewType &&
                        userConnectionSessionProxy == alarmView.Session)
                    {
                        ITask itask = alarmView.Filter.SetAreaFilterAsString(filterString);
                        if (null != itask)
                        {
                            itask.Execute();
                        }
                    }
                }
            }
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool AcknowledgeTag(string sCluster, string sTag, Int16 hCommandCode,
                                   PlatformSessionProxy proxy, TorlerenUser user)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::AcknowledgeTag"),
                           FormatHelper.Create(" sCluster={0} sTag={1}", sCluster, sTag)
                       });

            // The condition is TAG=<tag> with the tag unquoted, e.g. "TAG=Pump1";
            // GetNextRecordNumberByTag quotes its values instead.
            string TAG = "TAG";

            bool result = CommandByFilter(AlarmCommandType.Acknowledge,
                                          sCluster, TAG + "=" + sTag, hCommandCode, proxy, user);
            GC.KeepAlive(this);
            return result;
        }

        #region commands
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AcknowledgeRows(Int16 viewHandle,
            Int32 rowNo, Int32 count, Int16 hCommandCode, PlatformSessionProxy proxy, TorlerenUser user)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::AcknowledgeRows"),
                           FormatHelper.Create(" viewHandle={0} rowNo={1} count={2}", viewHandle, rowNo, count)
                       });

            // Row commands report only whether the command was queued; the outcome arrives later
            // through CommandCompleted with hCommandCode.
            GC.KeepAlive(this);
            return CommandRows(viewHandle, rowNo, count, AlarmCommandType.Acknowledge, hCommandCode, proxy,
                               user);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool AcknowledgeCategory(String cluster, List<int> categoryList, Int16 hCommandCode,
                                        PlatformSessionProxy proxy, TorlerenUser user)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::AcknowledgeCategory"),
                           FormatHelper.Create(" cluster={0} categoryList={1}", cluster!=null ? cluster:"<nullptr>", categoryList!=null? categoryList.ToString(): "nullptr")
                       });

            GC.KeepAlive(this);
            // The category list becomes CATEGORY = a OR CATEGORY = b inside CommandContext,
            // limited to the given cluster.
            return CommandContext(AlarmCommandContext.Category, cluster, categoryList,
                                 AlarmCommandType.Acknowledge, hCommandCode, proxy, user);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool AcknowledgePriority(String cluster, List<int> priorityList, Int16 hCommandCode,
                                       PlatformSessionProxy proxy, TorlerenUser user)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::AcknowledgePriority"),
                           FormatHelper.Create(" cluster={0} priorityList={1}", cluster!=null ? cluster:"<nullptr>", priorityList!=null? priorityList.ToString(): "nullptr")
                       });

            GC.KeepAlive(this);
            // The priority list becomes PRIORITY = a OR PRIORITY = b inside CommandContext.
            return CommandContext(AlarmCommandContext.Priority, cluster, priorityList,
                                  AlarmCommandType.Acknowledge, hCommandCode, proxy, user);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool DisableRows(Int16 viewHandle, Int32 rowNo,
                Int32 count, Int32 endTime, String comment, Int16 hCommandCode, PlatformSessionProxy proxy, TorlerenUser user)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::DisableRows"),
                           FormatHelper.Create(" viewHandle={0} rowNo={1} count={2}", viewHandle, rowNo, count)
                       });

            GC.KeepAlive(this);
            // endTime is in seconds since the Unix epoch; CommandRows turns it into a UTC
            // DateTime, and comment goes to the Disable command unchanged.
            return CommandRows(viewHandle, rowNo, count,
                        AlarmCommandType.Disable, hCommandCode, proxy, user, endTime, comment);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool EnableRows(Int16 viewHandle, Int32 rowNo, Int32 count, Int32 acknowledgeMode,
                              Int16 hCommandCode, PlatformSessionProxy proxy, TorlerenUser user)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::EnableRows"),
                           FormatHelper.Create(" viewHandle={0} rowNo={1} count={2}", viewHandle, rowNo, count)
                       });

            GC.KeepAlive(this);
            // acknowledgeMode is turned into a bool: 0 is false, any other value true.
            return CommandRows(viewHandle, rowNo, count, AlarmCommandType.Enable,
                              hCommandCode, proxy, user, acknowledgeMode, null);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool UnlatchRows(Int16 viewHandle, Int32 rowNo, Int32 count, Int16 hCommandCode,
                               PlatformSessionProxy proxy, TorlerenUser user)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::UnlatchRows"),
                           FormatHelper.Create(" viewHandle={0} rowNo={1} count={2}", viewHandle, rowNo, count)
                       });

            GC.KeepAlive(this);
            // Unlatch needs no extra arguments, so the short CommandRows overload fills them with
            // 0 and null.
            return CommandRows(viewHandle, rowNo, count, AlarmCommandType.Unlatch, hCommandCode,
                               proxy, user);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool DisableCategory(String cluster, List<int> categoryList, Int32 endTime,
                                   String comment, Int16 hCommandCode, PlatformSessionProxy proxy, TorlerenUser user)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::DisableCategory"),
                           FormatHelper.Create(" cluster={0} categoryList={1}", cluster!=null ? cluster:"<nullptr>", categoryList!=null? categoryList.ToString(): "nullptr")
                       });

            GC.KeepAlive(this);
            // Disable also excludes alarms already disabled with the same end time and comment;
            // see CommandContext.
            return CommandContext(AlarmCommandContext.Category,
                                  cluster, categoryList, AlarmCommandType.Disable, hCommandCode, proxy, user, endTime, comment);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool DisablePriority(String cluster, List<int> priorityList, Int32 endTime,
                                    String comment, Int16 hCommandCode, PlatformSessionProxy proxy, TorlerenUser user)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::DisablePriority"),
                           FormatHelper.Create(" cluster={0} priorityList={1}", cluster!=null ? cluster:"<nullptr>", priorityList!=null? priorityList.ToString(): "nullptr")
                       });

            GC.KeepAlive(this);
            return CommandContext(AlarmCommandContext.Priority, cluster,
                                  priorityList, AlarmCommandType.Disable, hCommandCode, proxy, user, endTime, comment);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool EnableCategory(String cluster, List<int> categoryList, Int32 acknowledgeMode,
                                   Int16 hCommandCode, PlatformSessionProxy proxy, TorlerenUser user)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::EnableCategory"),
                           FormatHelper.Create(" cluster={0} categoryList={1}", cluster!=null ? cluster:"<nullptr>", categoryList!=null? categoryList.ToString(): "nullptr")
                       });

            GC.KeepAlive(this);
            // CommandContext limits Enable to alarms that are currently disabled.
            return CommandContext(AlarmCommandContext.Category,
                                   cluster, categoryList, AlarmCommandType.Enable, hCommandCode, proxy, user, acknowledgeMode, null);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool EnablePriority(String cluster, List<int> priorityList, Int32 acknowledgeMode,
            Int16 hCommandCode, PlatformSessionProxy proxy, TorlerenUser user)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::EnablePriority"),
                           FormatHelper.Create(" cluster={0} priorityList={1}", cluster!=null ? cluster:"<nullptr>", priorityList!=null? priorityList.ToString(): "nullptr")
                       });

            GC.KeepAlive(this);
            return CommandContext(AlarmCommandContext.Priority, cluster, priorityList,
                                 AlarmCommandType.Enable, hCommandCode, proxy, user, acknowledgeMode, null);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool UnlatchCategory(String cluster, List<int> categoryList, Int16 hCommandCode,
                                   PlatformSessionProxy proxy, TorlerenUser user)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::UnlatchCategory"),
                           FormatHelper.Create(" cluster={0} categoryList={1}", cluster!=null ? cluster:"<nullptr>", categoryList!=null? categoryList.ToString(): "nullptr")
                       });

            GC.KeepAlive(this);
            // CommandContext limits Unlatch to alarms that are currently latched.
            return CommandContext(AlarmCommandContext.Category, cluster,
                                 categoryList, AlarmCommandType.Unlatch, hCommandCode, proxy, user);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool UnlatchPriority(String cluster, List<int> priorityList, Int16 hCommandCode,
            PlatformSessionProxy proxy, TorlerenUser user)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::UnlatchPriority"),
                           FormatHelper.Create(" cluster={0} priorityList={1}", cluster!=null ? cluster:"<nullptr>", priorityList!=null? priorityList.ToString(): "nullptr")
                       });

            GC.KeepAlive(this);
            return CommandContext(AlarmCommandContext.Priority, cluster,
                                 priorityList, AlarmCommandType.Unlatch, hCommandCode, proxy, user);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool AcknowledgeRecordNumber(String cluster, Int32 record, Int16 hCommandCode, PlatformSessionProxy proxy,
                TorlerenUser user)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::AcknowledgeRecordNumber"),
                           FormatHelper.Create(" cluster={0} record={1}", cluster, record)
                       });

            // The record number becomes RECNO=<record>, e.g. 42 gives "RECNO=42", and
            // CommandByFilter also adds the default user area.
            string recnoField = "RECNO";
            bool result = CommandByFilter(AlarmCommandType.Acknowledge, cluster,
                recnoField + "=" + record, hCommandCode, proxy, user);

            GC.KeepAlive(this);
            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool DisableRecordNumber(String cluster, Int32 record, Int32 endTime, String comment, Int16 hCommandCode, PlatformSessionProxy prox, TorlerenUser user)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::DisableRecordNumber"),
                           FormatHelper.Create(" cluster={0} record={1}", cluster, record)
                       });

            GC.KeepAlive(this);
            // Same RECNO condition, with the Disable end time and comment passed through.
            return CommandByFilter(AlarmCommandType.Disable, cluster,
                                  "RECNO" + "=" + record, hCommandCode,
                                  prox, user, endTime, comment);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool EnableRecordNumber(String cluster, Int32 record, Int32 acknowledgeMode,
                                      Int16 hCommandCode, PlatformSessionProxy proxy, TorlerenUser user)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::EnableRecordNumber"),
                           FormatHelper.Create(" cluster={0} record={1}", cluster, record)
                       });

            GC.KeepAlive(this);
            // Same RECNO condition, with acknowledgeMode as the Enable flag.
            return CommandByFilter(AlarmCommandType.Enable, cluster,
                                 "RECNO" + "=" + record, hCommandCode,
                                 proxy, user, acknowledgeMode, null);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool UnlatchRecordNumber(String cluster, Int32 record, Int16 cicode,
                                        PlatformSessionProxy proxy, TorlerenUser user)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::UnlatchRecordNumber"),
                           FormatHelper.Create(" cluster={0} record={1}", cluster, record)
                       });

            string recnoField = "RECNO";

            GC.KeepAlive(this);
            // cicode serves as the command code reported through CommandCompleted.
            return CommandByFilter(AlarmCommandType.Unlatch,
                                  cluster, recnoField + "=" + record, cicode,
                                  proxy, user);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool DeleteRows(Int16 viewHandle, Int32 rowNo, Int32 count, Int16 hCommandCode)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                      new FormatHelper[] { 
                          FormattedMethodName("LegacyAdaptor::DeleteRows"),
                          FormatHelper.Create(" viewHandle={0} rowNo={1} count={2}", viewHandle, rowNo, count)
                      });

            short error = -1;
            // Works only on browse views, needs no user session and is not tracked in m_commands,
            // so no CommandCompleted is raised for it; true means the delete task was queued.
            IBrowseResults brResult = GetView(viewHandle) as IBrowseResults;
            if (null != brResult)
            {
                ITask itask = brResult.DeleteRows(rowNo, count);
                if (null != itask)
                {
                    itask.Enqueue();
                    error = 0;
                }
            }
            GC.KeepAlive(this);
            return error == 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool Archive(Int16 hCommandCode, string sVolumePath, PlatformSessionProxy proxy, TorlerenUser user)
        {
            ITask itask;
            CommandStatus result = CommandStatus.Rejected;
            // The user session may be null here and is passed to CreateArchiveCommand as it is.
            IUserConnectionSessionProxy ucSessionProxy = FindUserSession(proxy, user);
            IArchiveCommand archiveCommand = m_alarmModel.CreateArchiveCommand(ucSessionProxy);
            if (null != archiveCommand)
            {
                // A null path archives to the default archive object; a path archives to the user
                // archive object at that location.
                if (sVolumePath == null)
                {
                    itask = archiveCommand.Archive("TorlerenArchiveObject", null, null);
                }
                else
                {
                    itask = archiveCommand.Archive("TorlerenUserArchiveObject", sVolumePath, null);
                }

                if (null != itask)
                {
                    // Recorded so CommandCallBack can report hCommandCode when the archive task
                    // completes.
                    m_commands.Add(itask, hCommandCode);
                    itask.Completed.Register(m_callbackTaskQueue, CommandCallBack, true);
                    itask.Enqueue();
                    result = CommandStatus.OK;
                }
            }
            GC.KeepAlive(this);
            return result == CommandStatus.OK;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool Mount(string sVolumePath, Int16 hCommandCode, PlatformSessionProxy proxy, TorlerenUser user)
        {
            ITask itask;
            CommandStatus result = CommandStatus.Rejected;
            IArchiveCommand archiveCommand = m_alarmModel.CreateArchiveCommand(FindUserSession(proxy, user));
            if (null != archiveCommand)
            {
                // Mount and Dismount use the same fixed object name.
                itask = archiveCommand.Mount("TorlerenMountObject", sVolumePath, null);

                if (null != itask)
                {
                    m_commands.Add(itask, hCommandCode);
                    itask.Completed.Register(m_callbackTaskQueue, CommandCallBack, true);
                    itask.Enqueue();
                    result = CommandStatus.OK;
                }
            }
            GC.KeepAlive(this);
            return result == CommandStatus.OK;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool Dismount(Int16 hCommandCode, PlatformSessionProxy proxy, TorlerenUser user)
        {
            ITask itask;
            CommandStatus result = CommandStatus.Rejected;
            IArchiveCommand archiveCommand = m_alarmModel.CreateArchiveCommand(FindUserSession(proxy, user));
            if (null != archiveCommand)
            {
                itask = archiveCommand.Dismount("TorlerenMountObject", null);

                if (null != itask)
                {
                    m_commands.Add(itask, hCommandCode);
                    itask.Completed.Register(m_callbackTaskQueue, CommandCallBack, true);
                    itask.Enqueue();
                    result = CommandStatus.OK;
                }
            }
            GC.KeepAlive(this);
            return result == CommandStatus.OK;
        }
        #endregion


        public ITask<GetNextRecordNumberArgs> GetNextRecordNumberByTag(Int32 currentRecord, string tag, string name, string description, String cluster, Int16 cicode, PlatformSessionProxy proxy, TorlerenUser user)
        {
            // Only non-blank values become conditions, each quoted and joined by semicolons.
            // Example: tag "P1", blank name and description "Hi" give TAG="P1";DESCRIPTION="Hi";
            // all blank gives an empty string.
            List<string> list = new List<string>();

            if (!String.IsNullOrWhiteSpace(tag))
                list.Add("TAG" + "=\"" + tag + "\"");
            if (!String.IsNullOrWhiteSpace(name))
                list.Add("NAME" + "=\"" + name + "\"");
            if (!String.IsNullOrWhiteSpace(description))
                list.Add("DESCRIPTION" + "=\"" + description + "\"");

            ITask<GetNextRecordNumberArgs> retTask = GetNextRecordNumber(currentRecord, FilterType.Query, string.Join(";", list.ToArray()), cluster, cicode, proxy, user);
            GC.KeepAlive(this);
            return retTask;
        }

        public ITask<GetNextRecordNumberArgs> GetNextRecordNumberQuery(Int32 currentRecord, List<Int32> categories,
                List<Int32> priorities, List<Int32> areas, AlarmDisplayType type, String cluster, Int16 cicode, PlatformSessionProxy proxy, TorlerenUser user)
        {
            FilterType filterType = DisplayTypeToFilterType(type);

            // Each non-null list becomes one OR group and null lists are skipped; an empty list
            // adds an empty segment. Example: categories [1, 2] and areas [5] give CATEGORY=1 OR
            // CATEGORY=2;AREA=5.
            List<string> list = new List<string>();
            if (null != categories)
            {
                list.Add(ListToFilterString("CATEGORY", categories));
            }
            if (null != priorities)
            {
                list.Add(ListToFilterString("PRIORITY", priorities));
            }
            if (null != areas)
            {
                list.Add(ListToFilterString("AREA", areas));
            }

            string filterStr = string.Join(";", list.ToArray());
            ITask<GetNextRecordNumberArgs> retTask = GetNextRecordNumber(currentRecord, filterType, filterStr, cluster, cicode, proxy, user);
            GC.KeepAlive(this);
            return retTask;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool GetTagByRecordNumber(int rec, string sCluster, object vars, PlatformSessionProxy proxy, TorlerenUser user)
        {
            // false when the user has no session on this proxy.
            IUserConnectionSessionProxy pSource = FindUserSession(proxy, user);
            if (pSource == null)
            {
                return false;
            }

            ITask<IAlarmRow> tsk = pSource.GetTagByRecordNumber(rec, sCluster);
            if (tsk != null)
            {
                // proxy, user and vars are kept until GetTagByRecordNumberCallback reports the
                // result.
                m_getTagByRecordNumberTasks.Add(tsk, new Tuple<PlatformSessionProxy, TorlerenUser, Object>(proxy, user, vars));
                tsk.Completed.Register(m_callbackTaskQueue, GetTagByRecordNumberCallback, true);
                tsk.Enqueue();
                GC.KeepAlive(this);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts creating a row filter session on the filter. The new args link to
        /// parentCreateArgs and carry the waiting script's handle, AddFilterSessionCallback
        /// finishes the work, and callers get the args back to pass as the parent of dependent
        /// sessions.
        /// </summary>
        private CreateFilterSessionArgs AddFilterSession(CreateFilterSessionArgs parentCreateArgs, IAlarmFilter filter, Int32 size, Int16 cicodeHandle)
        {
            if (null != filter)
            {
                CreateFilterSessionArgs createArgs = new CreateFilterSessionArgs(parentCreateArgs, cicodeHandle);
                ITask<IRowFilterSessionCreateArgs> itask = filter.CreateRowFilterSession(TaskQueue, size, createArgs);
                itask.Completed.Register(m_callbackTaskQueue, AddFilterSessionCallback, true);
                itask.Enqueue();
                GC.KeepAlive(this);
                return createArgs;
            }

            // Without a filter the waiting script is released at once with result -1 and no error,
            // and null is returned.
            UnblockCicode(cicodeHandle, -1, (Int16)AlarmError.NoError, false);
            LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmServerAdaptor"),
                    new FormatHelper[] {  
                        FormattedMethodName("LegacyAdaptor::AddFilterSession"),
                        FormatHelper.Create(" Filter cannot be created because the alarm view or its filter could not be found.")
                   });
            GC.KeepAlive(this);
            return null;
        }

        public CreateFilterSessionArgs AddFilterSession(Int16 handle, Int32 size, Int16 cicodeHandle)
        {
            IAlarmView alarmView = GetView(handle);
            // Unknown or negative view handles give a null filter and so the immediate-unblock
            // path.
            IAlarmFilter filter = (alarmView != null) ? alarmView.Filter : null;
            GC.KeepAlive(this);
            return AddFilterSession(null, filter, size, cicodeHandle);
        }

        public CreateFilterSessionArgs AddFilterSession(CreateFilterSessionArgs parentCreateArgs, Int16 handle, Int32 size, Int16 cicodeHandle)
        {
            IAlarmView alarmView = GetView(handle);
            IAlarmFilter filter = (alarmView != null) ? alarmView.Filter : null;
            GC.KeepAlive(this);
            return AddFilterSession(parentCreateArgs, filter, size, cicodeHandle);
        }

        public CreateFilterSessionArgs AddFilterSession(CreateFilterSessionArgs parentCreateArgs, String filterName,
                                              Int32 size, Int16 cicodeHandle)
        {
            // An unknown name gives a null filter, with the same immediate unblock.
            return AddFilterSession(parentCreateArgs, NamedAlarmFilterFind(filterName), size, cicodeHandle);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool RemoveFilterSession(Int16 handle)
        {
            // Removes the session and then, recursively, each dependent edit session and their own
            // dependents.
            HandleManager<IRowFilterSession> fdef = m_filterSessions;
            if (null != fdef)
            {
                IRowFilterSession instance = fdef.Find(handle);
                GC.KeepAlive(this);
                if (null != instance)
                {
                    m_filterSessions.Remove(handle);
                    List<short> dependantHandles = null;
                    if (m_editSessionDependantHandles.TryGetValue(handle, out dependantHandles))
                    {
                        // The entry is removed before recursing, and a handle already removed
                        // finds nothing, so a handle listed again stops there.
                        m_editSessionDependantHandles.Remove(handle);
                        foreach (Int16 editSessionHandle in dependantHandles)
                        {
                            RemoveFilterSession(editSessionHandle);
                        }
                    }

                    LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::RemoveFilterSession"),
                           FormatHelper.Create(" handle={0}", handle)
                       });
                    GC.KeepAlive(this);
                    return true;
                }
            }
            // false for unknown handles.
            return false;
        }

        public IRowFilterSession GetFilterSession(Int16 handle)
        {
            IRowFilterSession instance = m_filterSessions.Find(handle);
            GC.KeepAlive(this);
            return instance;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private bool CommitFilterEditSession(CommitFilterArgs parentCommitArgs,  Int16 hSession, Int16 hCicode)
        {
            LegacyAdaptor dt = Instance;
            // The session is looked up through the singleton Instance rather than this.
            IRowFilterSession fdefinstance = dt.m_filterSessions.Find(hSession);
            GC.KeepAlive(dt);
            if ((null != fdefinstance))
            {
                IRowFilterBuilder builder = fdefinstance.Builder;
                if (null != builder)
                {
                    // The commit args link to parentCommitArgs and carry hCicode for the callback.
                    CommitFilterArgs commitArgs = new CommitFilterArgs(parentCommitArgs, hCicode);
                    ITask<ICommitFilterArgs> itask = builder.CommitFilter(commitArgs);
                    if ((null != itask))
                    {
                        IRowFilterBrowser browser = fdefinstance.Browser;
                        if ((null != browser))
                        {
                            List<short> dependantHandles = null;
                            if (m_editSessionDependantHandles.TryGetValue(hSession, out dependantHandles))
                            {
                                // The browser's CompleteFilter is read before this session's own
                                // commit is queued; each dependent receives it as its partial
                                // filter and is committed with -1, so no dependent unblocks a
                                // script.
                                string completedFilter = browser.CompleteFilter;
                                foreach (Int16 editSessionHandle in dependantHandles)
                                {
                                    LegacyAdaptor ladt = Instance;
                                    IRowFilterSession dependantInstance = ladt.m_filterSessions.Find(editSessionHandle);
                                    GC.KeepAlive(ladt);
                                    builder = null;
                                    if (dependantInstance != null)
                                    {
                                        builder = dependantInstance.Builder;
                                    }
                                    
                                    if (builder != null)
                                    {
                                        builder.SetPartialFilter( completedFilter );
                                    }
                                    CommitFilterEditSession(null, editSessionHandle, -1);
                                }
                            }
                        }
                        // Only a real script handle gets the callback; with -1 the commit runs
                        // unreported.
                        if (-1 != hCicode)
                        {
                            itask.Completed.Register(m_callbackTaskQueue, CommitFilterEditSessionCallback, true);
                        }
                        itask.Enqueue();
                        GC.KeepAlive(this);
                        return true;
                    }
                }
            }
            // false when the session, its builder or the commit task is missing.
            return false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool CommitFilterEditSession(Int16 hSession, Int16 hCicode)
        {
            return CommitFilterEditSession(null, hSession, hCicode);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean HasRowFilter(Int16 hnd)
        {
            IAlarmFilter af = GetFilter(hnd);
            string filter = (af != null) ? af.RowFiltersAsString : null;
            // True only for a non-empty row filter string; unknown handles give false.
            bool result = filter != null && filter.Length > 0;
            GC.KeepAlive(this);
            return result;
        }

        public void OnInternalEventObserved(Tuple<Int16, Int16> condition)
        {
            List<string> filterNames = null;
            if (null != condition)
            {
                filterNames = null;
                List<string> registeredNames = null;
                Dictionary<Tuple<Int16,Int16>,List<string>> fndc = m_namedAlarmFiltersDestroyOnCondition;
                if (null != fndc && fndc.TryGetValue(condition, out registeredNames))
                {

                    // The names are copied because NamedAlarmFilterDestroy removes each name from
                    // every list in the map, including this one, while the loop below runs.
                    filterNames = new List<string>(registeredNames);

                    LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                        new FormatHelper[] {  
                            FormattedMethodName("LegacyAdaptor::OnInternalEventObserved"),
                            FormatHelper.Create(" condition=({0},{1})", condition.Item1, condition.Item2)
                        });
                }
                if (null != filterNames)
                {
                    foreach (string filterName in filterNames)
                    {
                        // -1: no script is waiting, so nothing is unblocked.
                        NamedAlarmFilterDestroy(filterName, -1);
                    }
                    // The condition entry is dropped after its filters are destroyed, so the same
                    // pair later does nothing unless names are registered again.
                    m_namedAlarmFiltersDestroyOnCondition.Remove(condition);
                }
            }
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool NamedAlarmFilterCreate(String alarmFilterName)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                      new FormatHelper[] { 
                          FormattedMethodName("LegacyAdaptor::NamedAlarmFilterCreate"),
                          FormatHelper.Create(" alarmFilterName={0} exists={1}", 
                                              (alarmFilterName != null) ? alarmFilterName : "<null>",
                                              NamedAlarmFilterExists(alarmFilterName))
                      });
    
            // A null name or an existing one, compared without case, returns false and leaves the
            // existing filter as it is.
            if ((null != alarmFilterName) && (false == NamedAlarmFilterExists(alarmFilterName)))
            {
                // (FilterType)(-1) becomes Query inside AlarmCreateFilter; the empty row filter
                // goes through the default parser, and a parse or create failure returns false.
                IAlarmFilter newNamedFilter = AlarmCreateFilter(unchecked((FilterType)(-1)), string.Empty, string.Empty, null, null, true);
                if (null == newNamedFilter)
                {
                    return false;
                }

                if (null == m_namedAlarmFilters)
                {
                    m_namedAlarmFilters = new Dictionary<string, IAlarmFilter>(StringComparer.InvariantCultureIgnoreCase);
                }
                m_namedAlarmFilters[alarmFilterName] = newNamedFilter;

                GC.KeepAlive(this);
                return true;
            }

            return false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool NamedAlarmFilterDestroy(String alarmFilterName, Int16 cicodeHandle)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                      new FormatHelper[] { 
                          FormattedMethodName("LegacyAdaptor::NamedAlarmFilterDestroy"),
                          FormatHelper.Create(" alarmFilterName={0} exists={1}", 
                                              (alarmFilterName != null) ? alarmFilterName : "<null>",
                                              NamedAlarmFilterExists(alarmFilterName))
                      });
    
            IAlarmFilter namedFilter = null;
    
            if ((null != alarmFilterName))
            {
                Dictionary<string, IAlarmFilter> namedFilters = m_namedAlarmFilters;
                if (null != namedFilters)
                {
                    namedFilter = null;
                    // An unknown name returns false.
                    if (false == namedFilters.TryGetValue(alarmFilterName, out namedFilter))
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
    
                    // The name is removed and any control block linked to it cleared before the
                    // unsubscribe is queued.
                    m_namedAlarmFilters.Remove(alarmFilterName);
                    ClearFilterNameInALMCB(alarmFilterName);

                    ITask asyncTask = namedFilter.SendUnsubscribe();
                    // With a script handle the task is recorded so NamedAlarmFilterDestroyCallback
                    // can unblock that script when unsubscribing completes.
                    if (-1 != cicodeHandle)
                    {
                        m_blockedCicodeTasks.Add(asyncTask, cicodeHandle);
                        asyncTask.Completed.Register(m_callbackTaskQueue, NamedAlarmFilterDestroyCallback, true);
                    }
                    asyncTask.Enqueue();

                    Dictionary<Tuple<Int16, Int16>, List<string>> dmap = m_namedAlarmFiltersDestroyOnCondition;
                    if (null != dmap)
                    {
                        // The name leaves every condition list; a list left empty stays in the
                        // map.
                        foreach(KeyValuePair<Tuple<Int16, Int16>, List<string>> i in dmap)
                        {
                            i.Value.Remove(alarmFilterName);
                        }
                    }
    
                    GC.KeepAlive(this);
                    return true;
                }
            }
            return false;
        }

        public void NamedAlarmFilterDestroyOn(String alarmFilterName, Tuple<Int16, Int16> condition)
        {
            // The name isn't checked against existing filters, and adding the same name twice
            // lists it twice; the second destroy then finds nothing and returns false.
            if ((null != alarmFilterName) && (null != condition))
            {
                if (!m_namedAlarmFiltersDestroyOnCondition.ContainsKey(condition))
                {
                    m_namedAlarmFiltersDestroyOnCondition.Add(condition, new List<string>());
                }
                m_namedAlarmFiltersDestroyOnCondition[condition].Add(alarmFilterName);
            }
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool NamedAlarmFilterExists(String alarmFilterName)
        {
            if ((null != alarmFilterName))
            {
                Dictionary<string, IAlarmFilter> namedFilters = m_namedAlarmFilters;
                // Lookup is case-insensitive through the dictionary's comparer.
                if ((null != namedFilters) && namedFilters.ContainsKey(alarmFilterName))
                {
                    GC.KeepAlive(this);
                    return true;
                }
            }
            GC.KeepAlive(this);
            return false;
        }

        public IAlarmFilter NamedAlarmFilterFind(String alarmFilterName)
        {
            if ((null != alarmFilterName))
            {
                Dictionary<string, IAlarmFilter> namedFilters = m_namedAlarmFilters;
                IAlarmFilter result = null;
    
                // null for a null name, an unknown name, or before any named filter exists.
                if ((null != namedFilters) && namedFilters.TryGetValue(alarmFilterName, out result))
                {
                    GC.KeepAlive(this);
                    return result;
                }
            }
            return null;
        }

        public UserLoginState FindUserLoginState(PlatformSessionProxy proxy, TorlerenUser user)
        {
            // proxy must not be null; its session name is read for the log.
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::FindUserLoginState"),
                           FormatHelper.Create(" sessionName={0}", (proxy.Session.Name != null) ? proxy.Session.Name : "<nullptr>")
                       });

            IUserConnectionSessionProxy proxyHandle = FindUserSession(proxy, user);
            if (null == proxyHandle)
            {
                // A user without a session counts as NotLoggedIn.
                return UserLoginState.NotLoggedIn;
            }

            UserLoginState result = proxyHandle.UserState;
            GC.KeepAlive(this);
            return result;
        }

        public IConnectionStatus FindConnectionStatus(PlatformSessionProxy proxy, TorlerenUser user)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::FindConnectionStatus"),
                           FormatHelper.Create(" proxyName={0}", (proxy.Session.Name != null) ? proxy.Session.Name : "<nullptr>")
                       });

            IUserConnectionSessionProxy proxyHandle = FindUserSession(proxy, user);
            if (proxyHandle == null)
            {
                // null when the user has no session on this proxy.
                return null;
            }

            IConnectionStatus result = proxyHandle.ConnectionStatus;
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Times and period are file-time values in 100-nanosecond units, as
        /// DateTime.FromFileTimeUtc takes them.
        /// </summary>
        public Int16 SetQueryBoundaries(Int16 hView, string tag, string cluster, Int64 startTime,
                                        Int64 endTime, Int64 period)
        {
            // Only -1 gives PreConditionNotMet; other negative handles are caught by the view
            // lookup below.
            if (hView == -1)
            {
                return (Int16)AlarmError.PreConditionNotMet;
            }

            // Requires a non-negative period, startTime not after endTime and a non-empty tag;
            // otherwise CA_ERR_ALARM_VIEW_INVALID.
            if ((period >= 0) && (startTime <= endTime) && (false == String.IsNullOrEmpty(tag)))
            {
                IAlarmView alarmView = GetView(hView);
                if (null == alarmView)
                {
                    return (Int16)AlarmError.CA_ERR_REMOTE;
                }
                IAlarmQueryBoundaries queryView = alarmView as IAlarmQueryBoundaries;
                if (null == queryView)
                {
                    return (Int16)AlarmError.CA_ERR_REMOTE;
                }

                QueryBoundaries boundaries = new QueryBoundaries();
                boundaries.TagName = tag;
                boundaries.Cluster = cluster;

                // Begin is one period before startTime; with period 0 it equals startTime.
                DateTime inTime = DateTime.FromFileTimeUtc(startTime - period);
                boundaries.Begin = inTime;

                long outTime = endTime;
                if (period > 0)
                {
                    // End is rounded up to a whole number of periods after startTime. Example:
                    // start 1000, end 1250, period 100: 250 / 100 = 2 gives 1200, which is below
                    // 1250, so 1300; end 1200 stays 1200.
                    outTime = ((endTime - startTime) / period) * period + startTime;
                    if (outTime < endTime)
                    {
                        outTime += period;
                    }
                }

                DateTime outDateTime = DateTime.FromFileTimeUtc(outTime);
                boundaries.End = outDateTime;
                // The viewable areas are the default user area array, null when no callback is
                // set.
                boundaries.ViewableAreas = GetDefaultUserAreaArray();

                if (period > 0)
                {
                    // TimeSpan ticks are also 100-nanosecond units, so period carries over
                    // unchanged.
                    boundaries.DeltaTime = new TimeSpan(period);
                }

                ITask setTask = queryView.SetBoundaries(boundaries);
                if (null != setTask)
                {
                    // Queued only; NoError means the boundaries were handed to the view.
                    setTask.Enqueue();
                    GC.KeepAlive(this);
                    return (Int16)AlarmError.NoError;
                }
                return (Int16)AlarmError.CA_ERR_REMOTE;
            }

            GC.KeepAlive(this);
            return (Int16)AlarmError.CA_ERR_ALARM_VIEW_INVALID;
        }

        public Int16 GetAlarmSamples(Int16 hView, Int64 startTime,
                                          Int64 endTime, Int64 period, ref List<AlarmSample> samples)
        {
            // Constant true; in the check below it makes the comparison the same as testing
            // beyondStartFlg.
            bool timeComparisonInBackground = true;
            // samples is replaced with a new list first, so the caller's previous list is never
            // filled or cleared.
            samples = new List<AlarmSample>();

            // No negative-handle check here; an unknown handle returns CA_ERR_ALARM_VIEW_INVALID
            // at the end.
            IAlarmView alarmView = m_alarmViews.Find(hView);
            if (null != alarmView)
            {
                IAlarmQueryBoundaries areaView = alarmView as IAlarmQueryBoundaries;
                if (null == areaView)
                {
                    GC.KeepAlive(this);
                    return (Int16)AlarmError.CA_ERR_REMOTE;
                }

                // A view without a row list, or with no rows, returns NoError and an empty list.
                if (null != alarmView.Rows)
                {
                    int rowsCount = alarmView.Rows.Count;
                    if (0 != rowsCount)
                    {
                        short sVal = 0;
                        // Rows are walked from the highest index down to 0.
                        int i = rowsCount - 1;

                        #region Convert result to AlarmSamples
                        // Up to a period of 100000 every row becomes its own sample, ignoring
                        // startTime and endTime, with Multiple false.
                        if (period <= 100000)
                        {
                            for (; i >= 0; --i)
                            {
                                IAlarmRow current = alarmView[i];

                                AlarmValue value = new AlarmValue(current.StateNumeric);
                                value.Good = true;
                                value.Multiple = false;

                                // Construct new AlarmSample
                                AlarmSample sample = new AlarmSample();
                                // RecordTime goes through ToFileTimeUtc, which gives 0 for a
                                // zero-tick time.
                                sample.Time = ToFileTimeUtc(current.RecordTime);
                                sample.Value = value;
                                sample.Comment = current.AlarmComment;
                                samples.Add(sample);
                            }

                            GC.KeepAlive(this);
                            return sVal;
                        }
                        #endregion

                        #region Create samples per period
                        // Locate the last alarm event at or before the start time
                        bool beyondStartFlg = false;
                        // Walks down from the end while rows are at or before startTime;
                        // lastMatchedAlarm ends as the lowest-index such row, and the loop stops
                        // at the first later row.
                        IAlarmRow lastMatchedAlarm = null;
                        for (; i >= 0; --i)
                        {
                            IAlarmRow current = alarmView[i];
                            long rectime = ToFileTimeUtc(current.RecordTime);
                            DateTime.FromFileTimeUtc(rectime);

                            if (rectime > startTime)
                            {
                                break;
                            }
                            beyondStartFlg = true;
                            lastMatchedAlarm = current;
                        }

                        bool failed = false;
                        // i < 0 means every row was at or before startTime, so lastMatchedAlarm is
                        // set whenever this branch runs.
                        if (i < 0 || timeComparisonInBackground == beyondStartFlg)
                        {
                            // Align the time of the last alarm event to the time interval
                            long lastTime = ToFileTimeUtc(lastMatchedAlarm.RecordTime);
                            DateTime.FromFileTimeUtc(lastTime);
                            // The last matching time is aligned up to the grid of periods counted
                            // from startTime; see GetTimeRoundedUp.
                            long inTime = GetTimeRoundedUp(lastTime, period, startTime);
                            DateTime.FromFileTimeUtc(inTime);

                            // Skip ahead to locate the last alarm event to process
                            for (i = rowsCount - 1; i >= 0; --i)
                            {
                                // Starting again from the end, stops at the highest index whose
                                // time plus one period lies after inTime.
                                long currentTime = ToFileTimeUtc(alarmView[i].RecordTime);
                                DateTime.FromFileTimeUtc(currentTime);
                                if (currentTime + period > inTime)
                                {
                                    break;
                                }
                            }

                            // i is both the start position and the ref output, so after the call
                            // it points at the first row below the merged group.
                            sVal = CalculateSampleForPeriod(alarmView, i, rowsCount, inTime, samples, ref i);
                            failed = 0 != sVal;
                        }

                        // Now calculate sampling for the remaining time
                        while (!failed && i >= 0)
                        {
                            // Each pass aligns the current row's time up to the period grid,
                            // merges the rows up to that boundary into one sample and moves i past
                            // them.
                            long rettime = ToFileTimeUtc(alarmView[i].RecordTime);
                            DateTime.FromFileTimeUtc(rettime);

                            long et = GetTimeRoundedUp(rettime, period, startTime);
                            DateTime.FromFileTimeUtc(et);

                            sVal = CalculateSampleForPeriod(alarmView, i, rowsCount, et, samples, ref i);
                            if (0 != sVal)
                            {
                                failed = true;
                                break;
                            }

                            // We end the alarm query when we have retrieved all the alarms
                            // for the timestamp which goes beyond the end time.
                            if (rettime > endTime)
                            {
                                break;
                            }
                        }

                        if (failed)
                        {
                            // On failure no partial samples are returned, only the error code.
                            samples.Clear();
                        }
                        #endregion

                        GC.KeepAlive(this);
                        return sVal;
                    }
                }

                GC.KeepAlive(this);
                return (Int16)AlarmError.NoError;
            }

            return (Int16)AlarmError.CA_ERR_ALARM_VIEW_INVALID;
        }

        public IUserConnectionSessionProxy FindUserSession(PlatformSessionProxy proxy, TorlerenUser user)
        {
            List<IUserConnectionSessionProxy> userConnectionSessionList = null;
            if (m_userSessions != null)
            {
                // Returns the first session on this proxy whose User == user, or null when the
                // proxy has no list or no session matches.
                m_userSessions.TryGetValue(proxy, out userConnectionSessionList);
            }

            if (userConnectionSessionList != null)
            {
                foreach (IUserConnectionSessionProxy usProxy in userConnectionSessionList)
                {
                    if (usProxy.User == user)
                    {
                        GC.KeepAlive(this);
                        return usProxy;
                    }
                }
            }
            return null;
        }
        #endregion public methods

        #region private methods

        public static void SetRuntimeCallbackForGetShowSummaryCategories(RuntimeCallbackForGetBooleanArray cbfunc)
        {
            // GetShowSummaryCategoryFilterString caches its result per instance, so a callback set
            // after the first summary view was built doesn't change that instance's category
            // filter.
            m_AlarmClientGetShowSummaryCategories = cbfunc;
        }

        /// <summary>
        /// A method that executes a command on a row or range of rows defined by the parameters.
        /// </summary>
        /// <param name="viewHandle">The view containing the model and providing the current position in the alarm view.</param>
        /// <param name="rowNo">The offset from the current position whereby the supplied count of rows are either executed or ignore.</param>
        /// <param name="count">The number of rows to be executed or ignored.</param>
        /// <param name="commandType">The command to be issued to the alarm server.</param>
        /// <param name="hCommandCode">The command code used to identify the command completion in the Cicode command queue.</param>
        /// <param name="proxy">The PlatformSessionProxy that encapsulates the session that the command was issued from.</param>
        /// <param name="user">The TorlerenUser that represents the user that the command was issued as.</param>
        /// <param name="arg1">The argument is used for:
        /// -> In AlarmCommandType.Disable, this arg1 parameter indicates the end time of the Disable command.
        /// -> In AlarmCommandType.Enable, this arg1 parameter represents the acknowledge mode used when the Enable command is executed.</param>
        /// <param name="arg2">The string argument is used for:
        /// -> In AlarmCommandType.Disable, this arg2 parameter represents the comment to be applied during the Disable command.</param>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool CommandRows(Int16 viewHandle, Int32 rowNo, Int32 count, AlarmCommandType commandType,
            Int16 hCommandCode, PlatformSessionProxy proxy, TorlerenUser user,
            Int32 arg1, string arg2)
        {
            // Without a session on the caller's proxy the command is logged and rejected.
            CommandStatus commandResult = CommandStatus.Rejected;

            if (null == FindUserSession(proxy, user))
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmServerAdaptor"),
                    new FormatHelper[] {  
                        FormattedMethodName("LegacyAdaptor::CommandRows"),
                        FormatHelper.Create(" Executed command of type {0} before session was logged in", commandType)
                   });
            }
            else if (0 == count)
            {
                // A zero count succeeds without touching the model and reports completion at once,
                // if anyone is listening.
                commandResult = CommandStatus.OK;
                if (m_commandCompleted.HasRegisteredCallbacks)
                {
                    m_commandCompleted.EnqueueCallbackTasks(new CommandCompletedArgs(hCommandCode, CommandStatus.OK));
                }
            }
            else
            {
                IAlarmView alarmView = GetView(viewHandle);
                // The view must exist and have a row list.
                if (null != alarmView && null != alarmView.Rows)
                {
                    // PickRows selects count rows starting at rowNo.
                    IEnumerable<IAlarmRow> pickRows = alarmView.PickRows(rowNo, count);
                    if (null != pickRows)
                    {
                        // The command is issued on the view's own session; the caller's session is
                        // only checked for login above.
                        IAlarmCommand alarmCommand = m_alarmModel.CreateCommand(alarmView.Session, false);
                        if (null != alarmCommand)
                        {
                            ITask command = null;
                            switch (commandType)
                            {
                                // Each command type builds its filter from the picked rows with
                                // its own type: Alarm for acknowledge, Query for disable and
                                // unlatch, Disabled for enable.
                                case AlarmCommandType.Acknowledge:
                                    {
                                        IAlarmFilter filter = m_alarmModel.CreateFilter(FilterType.Alarm, (IEnumerable)pickRows);
                                        command = alarmCommand.Acknowledge(filter);
                                        break;
                                    }
                                case AlarmCommandType.Disable:
                                    {
                                        IAlarmFilter filter = m_alarmModel.CreateFilter(FilterType.Query, (IEnumerable)pickRows);

                                        // Setup the new end time
                                        DateTime time = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(arg1);
                                        // arg1 is seconds from the Unix epoch in UTC: 3600 gives
                                        // one hour after it and 0 the epoch itself.
                                        command = alarmCommand.Disable(filter, time, arg2);
                                        break;
                                    }
                                case AlarmCommandType.Enable:
                                    {
                                        IAlarmFilter filter = m_alarmModel.CreateFilter(FilterType.Disabled, (IEnumerable)pickRows);
                                        // Convert.ToBoolean maps 0 to false and any other value to
                                        // true.
                                        command = alarmCommand.Enable(filter, Convert.ToBoolean(arg1));
                                        break;
                                    }
                                case AlarmCommandType.Unlatch:
                                    {
                                        IAlarmFilter filter = m_alarmModel.CreateFilter(FilterType.Query, (IEnumerable)pickRows);
                                        command = alarmCommand.Unlatch(filter);
                                        break;
                                    }
                            }
                            // An unlisted command type leaves command null, so the result stays
                            // false.
                            if (null != command)
                            {
                                m_commands.Add(command, hCommandCode);
                                command.Completed.Register(m_callbackTaskQueue, CommandCallBack, true);
                                command.Enqueue();
                                commandResult = CommandStatus.OK;
                            }
                        }
                    }
                }
            }

            GC.KeepAlive(this);
            return commandResult == CommandStatus.OK;
        }

        /// <summary>
        /// This is an overloaded method that calls the actual CommandRows method.
        /// </summary>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool CommandRows(Int16 viewHandle, Int32 rowNo, Int32 count, AlarmCommandType commandType,
            Int16 hCommandCode, PlatformSessionProxy proxy, TorlerenUser user)
        {
            // Acknowledge and Unlatch carry no end time, mode or comment, so 0 and null are
            // passed.
            return CommandRows(viewHandle, rowNo, count, commandType, hCommandCode, proxy, user, 0, null);
        }

        /// <summary>
        /// A method that executes a command on a category or priority.
        /// </summary>
        /// <param name="context">Indicates the context of the valueList parameter. The context may be either a Category or Priority.</param>
        /// <param name="cluster">The cluster containing the specified Categories or Priorities.</param>
        /// <param name="valueList">The list of Categories or Priorities to which the command is to be applied.</param>
        /// <param name="commandType">The command to be issued to the alarm server.</param>
        /// <param name="hCommandCode">The command code used to identify the command completion in the Cicode command queue.</param>
        /// <param name="proxy">The PlatformSessionProxy that encapsulates the session that the command was issued from.</param>
        /// <param name="user">The TorlerenUser that represents the user that the command was issued as.</param>
        /// <param name="arg1">The argument is used for:
        /// -> In AlarmCommandType.Disable, this arg1 parameter indicates the end time of the Disable command.
        /// -> In AlarmCommandType.Enable, this arg1 parameter represents the acknowledge mode used when the Enable command is executed.</param>
        /// <param name="arg2">The string argument is used for:
        /// -> In AlarmCommandType.Disable, this arg2 parameter represents the comment to be applied during the Disable command.</param>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool CommandContext(AlarmCommandContext context, String cluster, List<Int32> valueList,
            AlarmCommandType commandType, Int16 hCommandCode, PlatformSessionProxy proxy, TorlerenUser user,
            Int32 arg1, string arg2)
        {
            // After ReleaseTask nothing is issued and false is returned.
            if (!m_isValid)
            {
                return false;
            }

            CommandStatus commandResult = CommandStatus.Rejected;

            IUserConnectionSessionProxy userSession = FindUserSession(proxy, user);
            if (null == userSession)
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmServerAdaptor"),
                    new FormatHelper[] {  
                        FormattedMethodName("LegacyAdaptor::CommandContext"),
                        FormatHelper.Create(" Executed command of type {0} before session was logged in", commandType)
                   });
            }
            else
            {
                // The filter string is a bare OR list such as CATEGORY = 1 OR CATEGORY = 2, or
                // empty for a null or empty list or an unlisted context.
                string filterStr = string.Empty;
                switch (context)
                {
                    case AlarmCommandContext.Category:
                        filterStr = CreateCategoryFilter(cluster, valueList);    // Category is a specialised filter
                        break;
                    case AlarmCommandContext.Priority:
                        filterStr = CreatePriorityFilter(cluster, valueList);    // Priority is a specialised filter
                        break;
                }

                IAlarmCommand alarmCommand = m_alarmModel.CreateCommand(userSession, false);
                if (null != alarmCommand)
                {
                    ITask command = null;
                    switch (commandType)
                    {
                        case AlarmCommandType.Acknowledge:
                            {
                                IAlarmFilter filter = m_alarmModel.CreateFilter(FilterType.Query, filterStr, null, null, cluster);
                                command = alarmCommand.Acknowledge(filter);
                                break;
                            }
                        case AlarmCommandType.Disable:
                            {
                                // Setup the append part of the filter
                                string commentStr = string.IsNullOrWhiteSpace(arg2) ? "''" : ("'" + arg2.Replace("'", "''") + "'");
                                // The comment is quoted with embedded quotes doubled, so it's
                                // becomes 'it''s', and a blank comment becomes ''. The appended
                                // condition keeps only alarms whose end time or comment differ
                                // from the requested ones. Example: categories [2], arg1 3600 and
                                // comment x give (CATEGORY = 2) AND (DISABLEENDTIME <> 3600 OR
                                // DISABLECOMMENT <> 'x').
                                string appendStr = "(" + "DISABLEENDTIME" + " " + "<>" + " " + arg1.ToString() + " " + "OR" + " " +
                                                   "DISABLECOMMENT" + " " + "<>" + " " + commentStr + ")";

                                string filterStr1 = string.Format("{0}{1}", string.IsNullOrWhiteSpace(filterStr) ? "" : "(" + filterStr + ") " + "AND" + " ", appendStr);

                                IAlarmFilter filter = m_alarmModel.CreateFilter(FilterType.Query, filterStr1, null, null, cluster);

                                // Setup the new end time
                                DateTime time = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(arg1);
                                // The end time is converted from seconds as in CommandRows.
                                command = alarmCommand.Disable(filter, time, arg2);
                                break;
                            }
                        case AlarmCommandType.Enable:
                            {
                                // Enable is limited to alarms with DISABLED <> 0; with one
                                // category this gives CATEGORY = 2 AND DISABLED <> 0.
                                string filterStr1 = string.Format("{0}{1}",
                                    string.IsNullOrWhiteSpace(filterStr) ? "" : filterStr + " " + "AND" + " ", 
                                    "DISABLED" + " " + "<>" + " 0");

                                IAlarmFilter filter = m_alarmModel.CreateFilter(FilterType.Query, filterStr1, null, null, cluster);

                                command = alarmCommand.Enable(filter, Convert.ToBoolean(arg1));
                                break;
                            }
                        case AlarmCommandType.Unlatch:
                            {
                                // Unlatch is limited to LATCHED = 1 alarms in the same way.
                                string filterStr1 = string.Format("{0}{1}",
                                    string.IsNullOrWhiteSpace(filterStr) ? "" : filterStr + " " + "AND" + " ",
                                    "LATCHED" + " " + "=" + " 1");

                                IAlarmFilter filter = m_alarmModel.CreateFilter(FilterType.Query, filterStr1, null, null, cluster);
                                command = alarmCommand.Unlatch(filter);
                                break;
                            }
                    }

                    if (null != command)
                    {
                        // Registered so CommandCallBack can report hCommandCode when the command
                        // completes.
                        m_commands.Add(command, hCommandCode);
                        command.Completed.Register(m_callbackTaskQueue, CommandCallBack, true);
                        command.Enqueue();
                        commandResult = CommandStatus.OK;
                    }
                }
            }

            GC.KeepAlive(this);
            return commandResult == CommandStatus.OK;
        }

        /// <summary>
        /// This is an overloaded method that calls the actual CommandContext method.
        /// </summary>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool CommandContext(AlarmCommandContext context, String cluster, List<Int32> valueList,
            AlarmCommandType commandType, Int16 hCommandCode, PlatformSessionProxy proxy, TorlerenUser user)
        {
            return CommandContext(context, cluster, valueList, commandType, hCommandCode, proxy, user, 0, null);
        }

        /// <summary>
        /// A method used to build a filter from the supplied list for Priorities.
        /// </summary>
        /// <param name="cluster"></param>
        /// <param name="priorityList"></param>
        /// <returns></returns>
        private String CreatePriorityFilter(String cluster, List<Int32> priorityList)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                      new FormatHelper[] { 
                          FormattedMethodName("LegacyAdaptor::CreatePriorityFilter"),
                          FormatHelper.Create(" cluster={0} priorityList={1}", cluster!=null ? cluster:"<nullptr>", priorityList!=null? priorityList.ToString(): "nullptr")
                      });

            // cluster is only logged. Example: [1, 3] gives PRIORITY = 1 OR PRIORITY = 3; a null
            // or empty list gives an empty string.
            string result = string.Empty;

            if (null != priorityList && 0 != priorityList.Count)
            {
                StringBuilder filterStr = new StringBuilder();
                filterStr.AppendFormat("{0} = {1}", "PRIORITY", priorityList[0]);
                for (Int32 li = 1; li < priorityList.Count; ++li)
                {
                    filterStr.AppendFormat(" {0} ", "OR");
                    filterStr.AppendFormat("{0} = {1}", "PRIORITY", priorityList[li]);
                }
                result = filterStr.ToString();
            }
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// A method used to build a filter from the supplied list for Categories.
        /// </summary>
        /// <param name="cluster"></param>
        /// <param name="categoryList"></param>
        /// <returns></returns>
        private String CreateCategoryFilter(String cluster, List<Int32> categoryList)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::CreateCategoryFilter"),
                           FormatHelper.Create(" cluster={0} categoryList={1}", cluster!=null ? cluster:"<nullptr>", categoryList!=null? categoryList.ToString(): "nullptr")
                       });

            // Same shape with CATEGORY: [4] gives CATEGORY = 4.
            string result = string.Empty;

            if (null != categoryList && 0 != categoryList.Count)
            {
                StringBuilder filterStr = new StringBuilder();
                filterStr.AppendFormat("{0} = {1}", "CATEGORY", categoryList[0]);
                for (Int32 li = 1; li < categoryList.Count; ++li)
                {
                    filterStr.AppendFormat(" {0} ", "OR");
                    filterStr.AppendFormat("{0} = {1}", "CATEGORY", categoryList[li]);
                }
                result = filterStr.ToString();
            }
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Given an Alarm Filter handle this method will return the pointer to the referenced filter definition class.
        /// </summary>
        /// <returns>Returns the AlarmFilterDefinition or Null if the handle is invalid or was not found.</returns>
        private IAlarmFilter GetFilter(Int16 handle)
        {
            IAlarmFilter result = null;
            // Negative handles return null without a lookup.
            if (0 <= handle)
            {
                result = m_alarmFilters.Find(handle);
            }
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Given an Alarm View handle this method will return the pointer to the referenced view definition class.
        /// </summary>
        /// <returns>Returns the Alarm ViewDefinition or Null if the handle is invalid or was not found.</returns>
        private IAlarmView GetView(Int16 handle)
        {
            HandleManager<IAlarmView> viewDefs = null;
            IAlarmView result = null;

            // Negative handles, or a view manager already cleared by Cleanup, give null.
            if (0 <= handle)
            {
                viewDefs = m_alarmViews;
                if (null != viewDefs)
                {
                    result = viewDefs.Find(handle);
                }
            }
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Used to construct a filter from a string definition. This can then be passed to the other
        /// systems for execution. Such as Enable, Disable, Acknowledge.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool CommandByFilter(AlarmCommandType type, string cluster, string filterStr,
            Int16 cicode, PlatformSessionProxy proxy, TorlerenUser user, 
            Int32 arg1, string arg2)
        {
            // Without a session the attempt is logged and false returned.
            bool commandAccepted = false;
            IUserConnectionSessionProxy userSession = FindUserSession(proxy, user);
            if (null == userSession)
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmServerAdaptor"),
                    new FormatHelper[] {  
                        FormattedMethodName("LegacyAdaptor::CommandByFilter"), 
                        FormatHelper.Create("Attempted to {0} alarm(s) on cluster {1} before session fully created", type.ToString(), cluster)
                   });
            }
            else
            {
                IAlarmCommand alarmCommand = m_alarmModel.CreateCommand(userSession, false);
                string defaultUserAreaStr = GetDefaultUserAreaFilterString();
                // The default user area string is passed to CreateFilter along with the condition
                // and cluster.
                IAlarmFilter filter = m_alarmModel.CreateFilter(FilterType.Query, filterStr, null, null, cluster, -1, defaultUserAreaStr, null);
                // A filter with any error is logged and rejected; a missing command object returns
                // false without a log.
                if (null != filter && filter.ErrorStatus == AlarmError.NoError)
                {
                    if (null != alarmCommand)
                    {
                        ITask command = null;
                        switch (type)
                        {
                            case AlarmCommandType.Acknowledge:
                                command = alarmCommand.Acknowledge(filter);
                                break;
                            case AlarmCommandType.Disable:
                                {
                                    // Setup the new end time
                                    DateTime time = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(arg1);
                                    // The end time is converted from seconds as in CommandRows.
                                    command = alarmCommand.Disable(filter, time, arg2);
                                }
                                break;
                            case AlarmCommandType.Enable:
                                command = alarmCommand.Enable(filter, Convert.ToBoolean(arg1));
                                break;
                            case AlarmCommandType.Unlatch:
                                command = alarmCommand.Unlatch(filter);
                                break;
                        }

                        if (null != command)
                        {
                            m_commands.Add(command, cicode);
                            command.Completed.Register(m_callbackTaskQueue, CommandCallBack, true);
                            command.Enqueue();
                            commandAccepted = true;
                        }
                    }
                }
                else
                {
                    LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmServerAdaptor"),
                       new FormatHelper[] { 
                           FormattedMethodName("LegacyAdaptor::CommandByFilter"),
                           FormatHelper.Create("Failed to set filter {0}", filterStr)
                       });
                    GC.KeepAlive(this);
                    return false;
                }
            }

            GC.KeepAlive(this);
            return commandAccepted;
        }

        /// <summary>
        /// An overloaded method that calls the original CommandByFilter.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool CommandByFilter(AlarmCommandType type, string cluster, string filterStr,
            Int16 cicode, PlatformSessionProxy proxy, TorlerenUser user)
        {
            return CommandByFilter(type, cluster, filterStr, cicode, proxy, user, 0, null);
        }

        /// <summary>
        /// A command callback routine that allows execution of a Cicode routine when a command completes.
        /// </summary>
        /// <param name="task">The task that has completed.</param>
        private void CommandCallBack(ITask task)
        {
            // The alarm server adaptor/legacy adaptor and alarm model may be destroyed between when this callback is
            // issues and it is executed. To prevent used of disposed objects, the alarm server adaptor has a valid flag 
            // that is cleared during destruction. The valid flag indicates the object is ok to use.
            if (!m_isValid)
            {
                return;
            }

            // Only tasks carrying a CommandStatus can be reported; any other task is logged.
            if (task is ITask<CommandStatus, IConvertible>)
            {
                CommandStatus result = (task as ITask<CommandStatus, IConvertible>).Prop1;
                Int16 cicode = -1;
                if (m_commands.TryGetValue(task, out cicode))
                {
                    // The entry is removed on the first completion, so a task reported twice is
                    // logged as not found the second time.
                    m_commands.Remove(task);
                    if (m_commandCompleted.HasRegisteredCallbacks)
                    {
                        m_commandCompleted.EnqueueCallbackTasks(new CommandCompletedArgs(cicode, result));
                    }
                }
                else
                {
                    LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmServerAdaptor"),
                        new FormatHelper[] {  
                            FormattedMethodName("LegacyAdaptor::CommandCallback"),
                            FormatHelper.Create(" Task {0} returned was not in dictionary", task)
                       });
                }
            }
            else
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmServerAdaptor"),
                    new FormatHelper[] {  
                        FormattedMethodName("LegacyAdaptor::CommandCallback"),
                        FormatHelper.Create(" Task {0} returned was not of correct type", task)
                   });
            }
            GC.KeepAlive(this);
        }

        private ITask<GetNextRecordNumberArgs> GetNextRecordNumber(Int32 currentID, FilterType type, string filterStr,
                                                       String cluster, Int16 cicode, PlatformSessionProxy proxy, TorlerenUser user)
        {
            // null after release or when the user has no session.
            if (!m_isValid)
            {
                return null;
            }

            IUserConnectionSessionProxy userSession = FindUserSession(proxy, user);
            ITask<GetNextRecordNumberArgs> searchTask = null;
            if (null == userSession)
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmServerAdaptor"),
                    new FormatHelper[] {  
                        FormattedMethodName("LegacyAdaptor::GetNextRecordNumber"),
                        FormatHelper.Create(" Attempted to get record before session fully created")
                   });
            }
            else
            {
                // The search task is returned for the caller to run; it isn't queued here.
                searchTask = userSession.GetNextRecordNumber(currentID, type, filterStr, cluster, (int)cicode);
            }
            GC.KeepAlive(this);
            return searchTask;
        }

        private void GetTagByRecordNumberCallback(ITask task)
        {
            // After release the result is dropped and the entry stays in the map.
            if (m_isValid)
            {
                ITask<IAlarmRow> t = task as ITask<IAlarmRow>;
                if (t != null)
                {
                    Tuple<PlatformSessionProxy, TorlerenUser, object> vars = null;
                    if (m_getTagByRecordNumberTasks.TryGetValue(t, out vars))
                    {
                        m_getTagByRecordNumberTasks.Remove(t);
                        AlarmData eventData = null;
                        // A null row is reported as null event data.
                        if (null != t.Prop1)
                        {
                            eventData = AlarmData.GetAlarmDataFromRow(t.Prop1);
                        }

                        if (m_getTagByRecordNumberCompleted.HasRegisteredCallbacks)
                        {
                            // The requesting user's LocaleId and the caller's object go back with
                            // the result.
                            m_getTagByRecordNumberCompleted.EnqueueCallbackTasks(
                                new GetTagByRecordNumberCompletedArgs(eventData, vars.Item2.LocaleId, vars.Item3));
                        }
                    }
                    else
                    {
                        LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmServerAdaptor"),
                        new FormatHelper[] {  
                            FormattedMethodName("LegacyAdaptor::GetTagByRecordNumberCallback"),
                            FormatHelper.Create(" Task {0} returned was not in dictionary", task)
                       });
                    }
                }
                else
                {
                    LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmServerAdaptor"),
                        new FormatHelper[] {  
                            FormattedMethodName("LegacyAdaptor::GetTagByRecordNumberCallback"),
                            FormatHelper.Create(" Task returned was not of correct type")
                       });
                }
                GC.KeepAlive(this);
            }
        }

        private void CommitFilterEditSessionCallback(ITask task)
        {
            if (m_isValid)
            {
                Int16 result;
                CommitFilterArgs myArg = ((task as ITask<ICommitFilterArgs>).Prop1 as CommitFilterArgs);
                // Reports only once rootArgs.AreAllComplete() is true, unblocking the root's
                // script once with the root's combined error.
                DependentTaskArgs<AlarmError> rootArgs = myArg.GetRoot();
                if (rootArgs.AreAllComplete())
                {
                    // NoError stays NoError, InvalidName becomes CA_ERR_QBE_BAD, ParseFailure
                    // CA_ERR_ALARM_VIEW_INVALID and anything else CA_ERR_SYSTEM; the code is sent
                    // as both result and error.
                    switch (rootArgs.Value)
                    {
                        case AlarmError.NoError:
                            result = (Int16)AlarmError.NoError;
                            break;
                        case AlarmError.InvalidName:
                            result = (Int16)AlarmError.CA_ERR_QBE_BAD;
                            break;
                        case AlarmError.ParseFailure:
                            result = (Int16)AlarmError.CA_ERR_ALARM_VIEW_INVALID;
                            break;
                        default:
                            result = (Int16)AlarmError.CA_ERR_SYSTEM;
                            break;
                    }
                    UnblockCicode(rootArgs.BlockedCicodeHandle(), result, (Int16)result, false);
                }
            }
            GC.KeepAlive(this);
        }

        private void NamedAlarmFilterLinkCallback(ITask task)
        {
            if (m_isValid)
            {
                if (task as ITask<bool> != null)
                {
                    ITask<bool> result = (task as ITask<bool>);
                    LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                          new FormatHelper[] { 
                              FormattedMethodName("LegacyAdaptor::NamedAlarmFilterLinkCallback"),
                              FormatHelper.Create(" result={0}", result.Prop1)
                          });
    
                    // false maps to CA_ERR_ALARM_VIEW_INVALID and true to NoError; the script
                    // recorded for this task in m_blockedCicodeTasks is unblocked with that code.
                    Int16 cicodeCmpErr = (Int16)((!result.Prop1) ?  AlarmError.CA_ERR_ALARM_VIEW_INVALID : AlarmError.NoError);
    
                    UnblockCicode(task, cicodeCmpErr, cicodeCmpErr, false);
                }
                else
                {
                    LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmServerAdaptor"),
                        new FormatHelper[] {  
                            FormattedMethodName("LegacyAdaptor::NamedAlarmFilterLinkCallback"),
                            FormatHelper.Create(" Task {0} returned was not of correct type", task)
                       });
                }
                GC.KeepAlive(this);
            }
        }

        private void ClearFilterNameInALMCB(string alarmFilterName)
        {
            Int16 cicodeHnd;
            if (null != m_linkedNamedFilters)
            {
                // The link is removed only when a listener is registered; with none the entry
                // stays in m_linkedNamedFilters.
                if (m_clearAlarmFilterName.HasRegisteredCallbacks)
                {
                    if( m_linkedNamedFilters.TryGetValue(alarmFilterName, out cicodeHnd) )
                    {
                        m_linkedNamedFilters.Remove(alarmFilterName);
                        LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmServerAdaptor"),
                            new FormatHelper[] {  
                                FormattedMethodName("LegacyAdaptor::ClearFilterNameInALMCB"),
                                FormatHelper.Create(" alarmFilterName={0} hCntl={1}", alarmFilterName, cicodeHnd)
                           });
                        m_clearAlarmFilterName.EnqueueCallbackTasks(new ClearAlarmFilterNameArgs(cicodeHnd));
                    }
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Used as a broadcast callback for different systems. Executes an unblock of Cicode such that the
        /// scripts can continue to an alarm command completion (i.e. DisableRows as part of a system trigger).
        /// </summary>
        /// <param name="task">The task associated with a cicode command.</param>
        /// <param name="result">The success or failure of the command.</param>
        /// <param name="error"></param>
        /// <param name="halt"></param>
        private void UnblockCicode(ITask task, Int16 result, Int16 error, [MarshalAs(UnmanagedType.U1)]bool halt)
        {
            if (m_isValid)
            {
                Int16 hCode = -1;
                // The script handle is looked up by task and removed, so each task unblocks its
                // script at most once; unknown tasks are only logged.
                if (m_blockedCicodeTasks.TryGetValue(task, out hCode))
                {
                    m_blockedCicodeTasks.Remove(task);
                    UnblockCicode(hCode, result, error, halt);
                }
                else
                {
                    LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmServerAdaptor"),
                        new FormatHelper[] {  
                            FormattedMethodName("LegacyAdaptor::UnblockCicode"),
                            FormatHelper.Create(" Task {0} was not found (result={1}, error={2})", task, result, error)
                       });
                }
                GC.KeepAlive(this);
            }
         }

        /// <summary>
        /// Used as a broadcast callback for different methods. Executes an unblock of Cicode such that the
        /// scripts can continue to an alarm command completion (i.e. DisableRows as part of a system trigger).
        /// </summary>
        /// <param name="hCode">The task associated with a cicode command.</param>
        /// <param name="result">The success or failure of the command.</param>
        /// <param name="error"></param>
        /// <param name="halt"></param>
        private void UnblockCicode(Int16 hCode, Int16 result, Int16 error, [MarshalAs(UnmanagedType.U1)]bool halt)
        {
            if (m_isValid)
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                      new FormatHelper[] { 
                          FormattedMethodName("LegacyAdaptor::UnblockCicode"),
                          FormatHelper.Create(" hCode={0} hCode={1} error={2} halt={3}", hCode, result, error, halt)
                      });
    
                // With no listener the unblock is dropped.
                if (m_blockedCicodeCompleted.HasRegisteredCallbacks)
                {
                    m_blockedCicodeCompleted.EnqueueCallbackTasks(new UnblockCicodeArgs(hCode, result, error, halt));
                }
                GC.KeepAlive(this);
            }
        }
        
        private void AddFilterSessionCallback(ITask task)
        {
            if (m_isValid)
            {
                ITask<IRowFilterSessionCreateArgs> taskResult = task as ITask<IRowFilterSessionCreateArgs>;
                if (taskResult != null)
                {
                    CreateFilterSessionArgs myArg = (taskResult.Prop1 as CreateFilterSessionArgs);
                    // The new session is stored and its handle saved as this args' value.
                    myArg.Value = StoreFilterSession(myArg.RowFilterSession);
                    DependentTaskArgs<Int16> rootArgs = myArg.GetRoot();

                    // Once the whole tree reports complete, the root's dependent handles are
                    // recorded and the script is unblocked with the root's session handle as the
                    // result.
                    if (rootArgs.AreAllComplete())
                    {
                        List<short> dependantHandle = rootArgs.GetDependentArgs();
                        if (0 < dependantHandle.Count)
                        {
                            // Only roots with dependents get an entry in
                            // m_editSessionDependantHandles.
                            m_editSessionDependantHandles.Add(rootArgs.Value, dependantHandle);
                        }
                        UnblockCicode(rootArgs.BlockedCicodeHandle(), rootArgs.Value, (Int16)AlarmError.NoError, false);
                    }
                }
                else
                {
                    LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmServerAdaptor"),
                        new FormatHelper[] {  
                            FormattedMethodName("LegacyAdaptor::AddFilterSessionCallback"),
                            FormatHelper.Create(" Task {0} returned was not of correct type", task)
                       });
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Adds the given IRowFilterSession instance to the handle list and returns its handle.
        /// </summary>
        /// <param name="instance"></param>
        /// <returns></returns>
        private Int16 StoreFilterSession(IRowFilterSession instance)
        {
            // The manager's int handle is narrowed to Int16 for the caller.
            Int16 newHandle = (Int16)m_filterSessions.Add(instance);
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                      new FormatHelper[] { 
                          FormattedMethodName("LegacyAdaptor::StoreFilterSession"),
                          FormatHelper.Create(" newHandle={0}", newHandle)
                      });
            GC.KeepAlive(this);
           return newHandle;
        }

        private void OnViewReadyTask(Task<AlarmViewReadyEventHandler, AlarmViewReadyEventArgs> task)
        {
            // Invokes the handler carried in Prop1 with the args in Prop2.
            task.Prop1(task.Prop2);
            GC.KeepAlive(this);
        }

        private static FilterType DisplayTypeToFilterType(AlarmDisplayType displayType)
        {
            // Each listed display type maps to the like-named filter type; any other value gives
            // (FilterType)(-1), which AlarmCreateFilter turns into Query but CreateFilterHnd
            // passes to the model as it is.
            switch (displayType)
            {
                case AlarmDisplayType.AlarmSummaryWindow: return FilterType.AlarmSummaryWindow;
                case AlarmDisplayType.Current: return FilterType.Alarm;
                case AlarmDisplayType.History: return FilterType.Journal;
                case AlarmDisplayType.AlarmAcknowledge: return FilterType.AlarmAcknowledge;
                case AlarmDisplayType.Disabled: return FilterType.Disabled;
                case AlarmDisplayType.EventQuery: return FilterType.Query;
                case AlarmDisplayType.AlarmSummary: return FilterType.AlarmSummary;
                case AlarmDisplayType.JournalAcknowledge: return FilterType.JournalAcknowledge;
                case AlarmDisplayType.DCMHistory: return FilterType.DCMHistory;
                case AlarmDisplayType.AlarmWindow: return FilterType.AlarmWindow;
                case AlarmDisplayType.AllAlarm: return FilterType.AllAlarm;
            }
            return unchecked((FilterType)(-1));
        }

        /// <summary>
        /// Given a list of categories or priorities, construct a string filter for a filter manager.
        /// </summary>
        /// <param name="field">Column to specify the list of values in the value list</param>
        /// <param name="values">List of values</param>
        /// <returns></returns>
        private string ListToFilterString(String field, List<Int32> values)
        {
            // Builds FIELD=v joined by " OR " with no spaces around =. Example: CATEGORY with [1,
            // 2] gives CATEGORY=1 OR CATEGORY=2; an empty list gives null.
            string result = null;
            string or = null;
            bool first = true;
            foreach (Int32 value in values)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    or = " " + "OR" + " ";
                    result += or;
                }

                result += field + "=" + value;
            }

            GC.KeepAlive(this);
            return result;
        }

        private void NamedAlarmFilterDestroyCallback(ITask task)
        {
            if (m_isValid)
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"),
                       new FormatHelper[] { FormattedMethodName("LegacyAdaptor::NamedAlarmFilterDestroyCallback") });
    
                // we should not return an error as the user won't know what to do
                UnblockCicode(task, (Int16)AlarmError.NoError, (Int16)AlarmError.NoError, false);
            }
        }

        /// <summary>
        /// Creates a new user session given the supplied parameters.
        /// </summary>
        /// <param name="proxy">The session proxy for the session that the user is currently logged into.</param>
        /// <param name="user">The TorlerenUser object passed from the alarm client with user information. This is used
        /// primarily for enabling/disabling or unlatching alarms for a particular user.</param>
        private IUserConnectionSessionProxy CreateUserSession(PlatformSessionProxy proxy, TorlerenUser user, 
            System.Collections.BitArray areaBitArray, IDBCredential credential, 
            [MarshalAs(UnmanagedType.U1)]bool isClient, string sUserLocation)
        {
            // A null proxy or user throws ArgumentNullException.
            if (null == proxy)
            {
                throw new ArgumentNullException("proxy");
            }

            if (null == user)
            {
                throw new ArgumentNullException("user");
            }

            IUserConnectionSessionProxy result = null;
            // null when the map or the model is missing.
            if ((m_userSessions != null) && (m_alarmModel != null))
            {
                result = m_alarmModel.CreateUserSession(proxy, user, areaBitArray, credential, isClient, sUserLocation);

                // Add to existing dictionary
                List<IUserConnectionSessionProxy> list = null;
                // Each call appends a session, so a second login of the same user on the same
                // proxy adds another entry and FindUserSession keeps returning the earlier one.
                if (!m_userSessions.TryGetValue(proxy, out list))
                {
                    list = new List<IUserConnectionSessionProxy>();
                }

                list.Add(result);
                m_userSessions[proxy] = list;

                // DestroyUserSession, DestroyUserSessions and ReleaseTask unregister this handler.
                result.ConnectionStatusChanged.Register(m_callbackTaskQueue, OnConnectionStatusEvent);
            }
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Destroys an existing user session given the supplied parameters.
        /// </summary>
        /// <param name="proxy">The session proxy for the session that the user is currently logged into.</param>
        /// <param name="user">The TorlerenUser object passed from the alarm client with user information. This is used
        /// primarily for enabling/disabling or unlatching alarms for a particular user.</param>
        private void DestroyUserSession(PlatformSessionProxy proxy, TorlerenUser user)
        {
            if (null == proxy)
            {
                throw new ArgumentNullException("proxy");
            }

            if ((m_userSessions != null) && (m_alarmModel != null))
            {
                List<IUserConnectionSessionProxy> list = null;
                // Only the first session for this user is released; the proxy's entry is removed
                // once its list is empty.
                IUserConnectionSessionProxy session = FindUserSession(proxy, user);
                if (session != null)
                {
                    session.ConnectionStatusChanged.Unregister(OnConnectionStatusEvent);
                    session.Release().Enqueue();

                    if (m_userSessions != null)
                    {
                        list = null;
                        m_userSessions.TryGetValue(proxy, out list);
                        if (list != null)
                        {
                            list.Remove(session);
                            if (list.Count == 0)
                            {
                                m_userSessions.Remove(proxy);
                            }
                        }
                    }
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Destroys all existing user sessions of the supplied session proxy.
        /// </summary>
        /// <param name="proxy">The session proxy for the session that the user is currently logged into.</param>
        private void DestroyUserSessions(PlatformSessionProxy proxy)
        {
            if (null == proxy)
            {
                throw new ArgumentNullException("proxy");
            }

            List<IUserConnectionSessionProxy> list = null;
            if (m_userSessions != null)
            {
                m_userSessions.TryGetValue(proxy, out list);
            }

            if (list == null)
            {
                GC.KeepAlive(this);
                return;
            }

            // Every session on the proxy is unregistered and released, then the entry is removed.
            foreach (IUserConnectionSessionProxy session in list)
            {
                if (session != null)
                {
                    session.ConnectionStatusChanged.Unregister(OnConnectionStatusEvent);
                    session.Release().Enqueue();
                }
            }

            m_userSessions.Remove(proxy);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private bool IsDefaultServerUserSession(IUserConnectionSession userSession)
        {
            if (null == userSession)
            {
                return false;
            }
            // Case-insensitive comparison of the session's credential user name with a fixed name.
            bool result = String.Equals(userSession.UserCredential.UserName, @"\Default server user", StringComparison.InvariantCultureIgnoreCase);
            GC.KeepAlive(this);
            return result;
        }

        private void OnConnectionStatusEvent(ConnectionStatusChangedEventArgs args)
        {
            if (m_isValid )
            {
                // On a broken connection the message goes to every proxy with user sessions, not
                // only the one owning this session.
                if (args.State == System.Data.ConnectionState.Broken)
                {
                    AlarmServerConnectionBrokenMessage msg =
                        new AlarmServerConnectionBrokenMessage(args.ClusterName, args.ServerName);
                    foreach (PlatformSessionProxy proxy in m_userSessions.Keys)
                    {
                        proxy.Send(msg);
                    }
                }

                // Then the public handler, if set, gets the same args.
                if (null != this.UserSessionConnectionStatusEventHandler)
                {
                    this.UserSessionConnectionStatusEventHandler(args);
                }
                GC.KeepAlive(this);
            }
        }

        private Boolean[] GetDefaultUserAreaArray()
        {
            // null when no callback has been set.
            if (m_AlarmClientGetDefaultUserArea != null)
            {
                bool[] res = m_AlarmClientGetDefaultUserArea();
                GC.KeepAlive(this);
                return res;
            }
            GC.KeepAlive(this);
            return null;
        }

        private String GetDefaultUserAreaFilterString()
        {
            // Gives an empty string when no area callback is set.
            return TranslateArrayToFilterString(GetDefaultUserAreaArray(), "AREA");
        }

        private String TranslateArrayToFilterString(Boolean[] boolArray, String fieldName)
        {
            Int32 start, end, conditionCount, i;

            StringBuilder resultStr = new StringBuilder();
            // A null array gives an empty string.
            if (null != boolArray)
            {
                // conditionCount counts conditions: 1 for a single index and 2 for a range.
                conditionCount = 0;        // default number of OR statements
                start = 0;      // start index of alarm area array
                end = -1;       // end of alarm area array with continues bool true values

                // Walks runs of true values; each run becomes one condition from
                // AddRangeToFilterString.
                for (i = 0; i < boolArray.Length; ++i)
                {
                    if (boolArray[i])
                    {
                        // A new run starts when the previous run was closed (end < start).
                        // Example: [T,T,F,T] gives "AREA>=0 AND AREA<=1 OR AREA=3", with conditionCount 3.
                        start = (end < start) ? i : start;
                        end = i;
                    }
                    else if (start <= end)
                    {
                        AddRangeToFilterString(resultStr, start, end, fieldName);
                        // Update number of OR statements;
                        conditionCount += (end > start) ? 2 : 1;
                        end = -1;
                    }
                }
                // Closes a run that reaches the end of the array.
                if (start <= end)
                {
                    AddRangeToFilterString(resultStr, start, end, fieldName);
                    // Update number of OR statements
                    conditionCount += (end > start) ? 2 : 1;
                }

                // More than 1000 conditions are logged as an error and the string is cleared, so
                // the caller gets an empty string.
                if (conditionCount > 1000)
                {
                    LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Error, "AlarmServerAdaptor"),
                        new FormatHelper[] {  
                            FormattedMethodName("LegacyAdaptor::TranslateArrayToFilterString"),
                            FormatHelper.Create("Too many filter conditions; limit = 1000. Filter={0}", resultStr.ToString())
                       });
                    resultStr.Clear();
                }
            }

            string result = resultStr.ToString();
            GC.KeepAlive(this);
            return result;
        }

        private static void AddRangeToFilterString(StringBuilder sb, Int32 start, Int32 end, String fieldName)
        {

            // Nothing is written for a null builder or an end below start.
            if ((null != sb) && (end >= start))
            {
                // " OR " goes only between conditions, never before the first.
                if (sb.Length > 0)
                {
                    sb.Append(" OR ");
                }

                // Example: 2..5 gives AREA>=2 AND AREA<=5, and 4..4 gives AREA=4.
                if (end > start)
                {
                    sb.AppendFormat("{0}>={1} AND {0}<={2}", fieldName, start, end);
                }
                else
                {
                    sb.AppendFormat("{0}={1}", fieldName, start);
                }
            }
        }

        /// <summary>
        /// This method creates an alarm filter of the given filter type.
        /// </summary>
        /// <param name="filterType">The filter schema type.</param>
        /// <param name="filterString">The string that represents the filter.</param>
        /// <param name="fields">The fields to include in the filter.</param>
        /// <param name="orderKeys">The order that the fields are presented in.</param>
        /// <param name="clusterNames">The clusters associated with the filter.</param>
        /// <param name="bUseDefaultParser"></param>
        /// <returns></returns>
        private IAlarmFilter AlarmCreateFilter(FilterType filterType, String filterString, String fields, String orderKeys,
                                       String clusterNames, [MarshalAs(UnmanagedType.U1)]bool bUseDefaultParser)
        {

            FormatHelper[] messages = new FormatHelper[2];
            messages[0] = FormattedMethodName("LegacyAdaptor::AlarmCreateFilter");
            messages[1] = FormatHelper.Create(" filterType={0} filterString={1} fields={2} orderKeys={3} clusterNames={4} bUseDefaultParser={5}",
                filterType, (filterString != null) ? filterString : "<nullptr>", (fields != null) ? fields : "<nullptr>",
                (orderKeys != null) ? orderKeys : "<nullptr>", (clusterNames != null) ? clusterNames : "<nullptr>", bUseDefaultParser);
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerAdaptor"), messages);

            // (FilterType)(-1) stands for no type and is replaced with Query.
            filterType = (((FilterType)(-1)) != filterType) ? filterType : FilterType.Query;

            IAlarmFilter filterDefinition = null;

            string parsedFilterStr = null;
            // bUseDefaultParser picks AlarmFilter's default row filter parsing; otherwise the
            // client parser is used.
            if (bUseDefaultParser)
            {
                // A parse failure returns null without creating a filter.
                if (AlarmError.NoError == AlarmFilter.ParseRowFilters(filterString, ref parsedFilterStr))
                {
                    filterDefinition = m_alarmModel.CreateFilter(filterType, parsedFilterStr, fields, orderKeys, clusterNames);
                }
            }
            else
            {
                // The client parser is built once; while TranslationDictionary is null it stays
                // null and null is passed to ParseRowFilters.
                if ((null == m_filterParser) && (null != AlarmFilter.TranslationDictionary))
                {
                    m_filterParser = new AlarmClientFilterParser(AlarmFilter.TranslationDictionary, AlarmFields.Tag);
                }
                if (AlarmError.NoError == AlarmFilter.ParseRowFilters(filterString, ref parsedFilterStr, m_filterParser))
                {
                    filterDefinition = m_alarmModel.CreateFilter(filterType, parsedFilterStr, fields, orderKeys, clusterNames);
                }
            }

            GC.KeepAlive(this);
            return filterDefinition;
        }

        private long GetTimeRoundedUp(long time, long period, long syncedTime)
        {
            long resultTime;
            // Rounds time up to the nearest point syncedTime + k × period. Example with syncedTime
            // 1000 and period 100: 1250 gives 1300, 1200 stays 1200, and 850 gives 1000 - 100 =
            // 900. GetAlarmSamples calls it only with period above 100000, so the division never
            // sees zero.
            if (syncedTime <= time)
            {
                resultTime = ((time - syncedTime) / period) * period + syncedTime;
                if (resultTime < time)
                {
                    resultTime += period;
                }
            }
            else
            {
                resultTime = syncedTime - ((syncedTime - time) / period) * period;
            }
            return resultTime;
        }

        private Int16 CalculateSampleForPeriod(IAlarmView alarmView, Int32 pos, Int32 size, Int64 roundedTime, List<AlarmSample> samples, ref Int32 outPos)
        {
            AlarmValue value;
            IAlarmRow prevAlarm;
            IAlarmRow prowAlarm;

            Int64 ftlastTime;
            // Merges rows from pos downwards whose times are at or before roundedTime into one
            // sample. Its time is the first row's time plus the mean offset of the merged rows;
            // value and comment come from the lowest-index merged row, and Multiple is set when
            // more than one row merged. Example: rows 5, 4, 3 at 1000, 1040, 1080, row 2 at 1200,
            // roundedTime 1100: offsets 0 + 40 + 80 = 120 over 3 rows give 1040, state from row 3,
            // outPos 2.
            Int64 lastTime = ToFileTimeUtc(alarmView[pos].RecordTime);

            Int64 ftsumValue = 0;
            Int32 samplesInPeriod = 1;
            pos--;

            #region Calculate sample for each time interval
            //
            // Loop while the start of the rows has not been reached
            //
            while (pos >= 0)
            {
                //
                // Get the next alarm and setup a sample record to send to the client
                //
                prevAlarm = alarmView[pos];
                ftlastTime = ToFileTimeUtc(prevAlarm.RecordTime);

                //
                // If the alarm occurs after the sampling time then the sample is filled in.
                //
                if (ftlastTime > roundedTime)
                {
                    break;
                }

                ftsumValue += ftlastTime - lastTime;
                ++samplesInPeriod;
                pos--;
            }
            #endregion
            // The loop leaves pos one below the last merged row, so it is stepped back up.
            pos++;
            prowAlarm = alarmView[pos];

            AlarmSample sample = new AlarmSample();
            sample.Time = ftsumValue / samplesInPeriod + lastTime;
            value = new AlarmValue(prowAlarm.StateNumeric);
            value.Good = true;
            if (samplesInPeriod > 1)
                value.Multiple = true;
            sample.Value = value;
            //
            // Set up comment for sample if any
            //
            if (!String.IsNullOrEmpty(prowAlarm.AlarmComment))
            {
                sample.Comment = prowAlarm.AlarmComment;
            }

            // outPos is the next row below the merged group.
            outPos = pos - 1;
            samples.Add(sample);

            GC.KeepAlive(this);
            return 0;
        }
        private long ToFileTimeUtc(DateTime dt)
        {
            long result;
            // A zero-tick time maps to 0 rather than being converted; ToFileTimeUtc throws for
            // times before the file-time origin.
            if (dt.Ticks > 0)
            {
                result = dt.ToFileTimeUtc();
            }
            else
            {
                result = 0L;
            }
            GC.KeepAlive(this);
            return result;
        }
        private string GetShowSummaryCategoryFilterString()
        {
            // We want to transpose the server properties into a string "CATEGORY=xx OR ..." so we can reuse the
            // filter logic.
            if (m_showSummaryCategoryFilterString == null)
            {
                // Example: [false, true, true] gives CATEGORY>=1 AND CATEGORY<=2; the string is
                // computed once and kept for the instance.
                string categories = TranslateArrayToFilterString(GetShowSummaryCategories(), "CATEGORY");
                if (string.IsNullOrEmpty(categories))
                {
                    // It is dangerous to return null since this is treated as unset
                    m_showSummaryCategoryFilterString = string.Empty;
                }
                else
                {
                    m_showSummaryCategoryFilterString = categories;
                }
            }
            return m_showSummaryCategoryFilterString;
        }

        /// <summary>
        /// Get an array representing the alarm summary categories that are set up by the alarm client as visible.
        /// </summary>
        private Boolean[] GetShowSummaryCategories()
        {
            // null when no callback has been set.
            if (m_AlarmClientGetShowSummaryCategories != null)
            {
                bool[] res = m_AlarmClientGetShowSummaryCategories();
                GC.KeepAlive(this);
                return res;
            }
            GC.KeepAlive(this);
            return null;
        }


        // This is supplied for AlarmSum when the alarm view is OK. It calls for the data to be loaded.
        private void AlarmSumViewReady(ViewReadyEventArgs e)
        {
            // Events count only while a summary session exists and only from its current view;
            // others are ignored.
            if (m_alarmSumWindowViewHandle != -1)
            {
                IWindowView windowView = (IWindowView)e.Sender;
                if ((IWindowView)GetView(m_alarmSumWindowViewHandle) == windowView)
                {
                    // The state is copied on every accepted event.
                    m_alarmSumState = ((IAlarmView)windowView).State;
                    // Cleared and Snapshot don't load a row and are logged at error level; every
                    // other status reloads the cached window row.
                    if (e.Status != DataReadyType.Cleared && e.Status != DataReadyType.Snapshot)
                    {
                        LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose, "AlarmServerAdaptor"),
                            new FormatHelper[] { 
                                FormattedMethodName("LegacyAdaptor::AlarmSumViewReady"),
                                FormatHelper.Create(" Loading row. Status = {0}", e.Status)
                            });
                        LoadCurrentWindowViewRow(windowView, m_alarmSumWindowViewHandle);
                    }
                    else
                    {
                        LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Error, "AlarmServerAdaptor"),
                        new FormatHelper[] {  
                            FormattedMethodName("LegacyAdaptor::AlarmSumViewReady"),
                            FormatHelper.Create(" Status = {0}", e.Status)
                            });

                    }

                    // Every status except SnapshotFinished, Cleared and Snapshot included, is
                    // forwarded through AlarmSumWindowViewReady.
                    if (e.Status != DataReadyType.SnapshotFinished)
                    {
                        if (m_AlarmSumWindowViewReady.HasRegisteredCallbacks)
                        {
                            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose, "AlarmServerAdaptor"),
                                new FormatHelper[] { 
                                    FormattedMethodName("LegacyAdaptor::AlarmSumViewReady"),
                                    FormatHelper.Create(" Issuing view ready")
                                });
                            m_AlarmSumWindowViewReady.EnqueueCallbackTasks(new AlarmViewReadyEventArgs(m_alarmSumWindowViewHandle, e.Status));
                        }
                    }
                    GC.KeepAlive(this);
                }
            }
        }

        private void ReleaseTask(Task task)
        {
            // Cleared first so callbacks that run after this point do nothing.
            m_isValid = false;
            foreach(List<IUserConnectionSessionProxy> ucl in m_userSessions.Values)
            {
                foreach (IUserConnectionSessionProxy ucs in ucl)
                {
                    ucs.ConnectionStatusChanged.Unregister(OnConnectionStatusEvent);
                }
            }
            // The lists are copied before the map is cleared, so lookups find no sessions while
            // the model still gets every session to release.
            List<List<IUserConnectionSessionProxy>> sesListList = new List<List<IUserConnectionSessionProxy>>(m_userSessions.Values);
            m_userSessions.Clear();
            // Need to listen to the release complete event - otherwise if we are released too soon the response
            // will come back as attempt to send data to disconnected session
            ITask itask = AlarmModel.ReleaseAllSessions(m_callbackTaskQueue, sesListList);
            // When the model gives a fork-join task, the release task is switched to manual
            // completion and stored in Prop1 so OnReleaseCompleted can finish it; otherwise
            // CompleteManually is left as it is.
            ForkJoinTask<Task> forkJoinTask = itask as ForkJoinTask<Task>;
            if ( null != forkJoinTask )
            {
                task.CompleteManually = true;
                forkJoinTask.Prop1 = task;
                forkJoinTask.Completed.Register(m_callbackTaskQueue, OnReleaseCompleted, true);
                forkJoinTask.Enqueue();
            }
            GC.KeepAlive(this);
        }

        private void OnReleaseCompleted(ITask task)
        {
            // Completes the Release task only once every session release has finished.
            ITask<Task> t = task as ITask<Task>;
            if( null != t && null != t.Prop1 )
            {
                (t.Prop1 as BaseManualCompletionTask).Complete();
            }
            GC.KeepAlive(this);
        }
        #endregion private methods

        #region Delegate_Declaretions
        /// <summary>
        /// A handle-taking callback whose bool result is marshalled as one byte, like the U1
        /// returns in this class.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public delegate bool AlarmSumFunc(Int16 hnd);
        #endregion Delegate_Declaretions

    }
}
