using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Torleren.PelnoVik.Alarm.Client.Interfaces.Old;
using Torleren.PelnoVik.User;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport.Interfaces;
using MELTALIX.AlarmControlInterface;
using MELTALIX.ManagedUtilCommon;
using JaldeMex.Alarm.Client.Model;
using JaldeMex.Alarm.Client.Model.Interfaces;
using JaldeMex.AlmCommon;
using IAlarmRow = JaldeMex.AlmCommon.IAlarmRow;

namespace JaldeMex.Alarm.Client.Adaptor
{
    /// <summary>
    /// Class to provider a legacy adaptor to the denet interface.
    /// </summary>
    public partial class LegacyAdaptor : IDisposable
    {
        #region Public Event Handlers

        /// <summary>
        /// Event occurs when the webblock have been unblocked.
        /// </summary>
        public AlarmCountUnblockEventHandler AlarmCountUnblockedEvent;

        /// <summary>
        /// Event occurs when the EcReset had been been issused
        /// for connections established outside cicode.
        /// </summary>
        public ConnectionStatusEventHandler UserSessionConnectionStatusEventHandler;
        #endregion Public Event Handlers

        #region Private Event Handler Callbacks
        
        /// <summary>
        /// Delegate called when all references to a client
        /// session for a newly created alarm browse session on 
        /// this server are destroyed.
        /// </summary>
        private CloseAlarmBrowseSessionCallback m_closeAlarmBrowseSessionCallback;
        #endregion Private Event Handler Callbacks

        #region Private Fields
        private IAlarmModel m_alarmModel;
        /// <summary>
        /// The dictionary of alarm state values (mapping state names to state values).
        /// </summary>
        private SortedDictionary<string, int> m_StateDictionary;
        /// <summary>
        /// Alarm Filter manager for filters created by clients.
        /// </summary>
        private HandleManager<IAlarmFilter> m_alarmFilters;
        /// <summary>
        /// Alarm View manager for views created by clients.
        /// </summary>
        private HandleManager<IAlarmView> m_alarmViews;
        /// <summary>
        /// Alarm Control Block to alarm view map
        /// </summary>
        private Dictionary<IAlarmView, short> m_alarmControlBlocks;
        /// <summary>
        /// Alarm View position map.
        /// </summary>
        private Dictionary<short, int> m_alarmViewPositions;

        /// <summary>
        /// Map containing alarmViewExData instances that are used in the new callback methods.
        /// </summary>
        private Dictionary<short, AlarmData> m_alarmViewData;
        
        /// <summary>
        /// Alarm Filter Session manager for sessions created by clients.
        /// </summary>
        private HandleManager<IRowFilterSession> m_filterSessions;
        /// <summary>
        /// A map of executing tasks to cicode callback handles (for tasks that result from a cicode command).
        /// </summary>
        private Dictionary<ITask, short> m_commands;
        /// <summary>
        /// Map containing the async get queries in progress, for
        /// AlarmClientGetTagByRecordNumberAsync(...).
        /// </summary>
        private Dictionary<ITask<IAlarmRow>, object> m_getTagByRecordNumberTasks;
        /// <summary>
        /// Map to all defined named alarm filters.
        /// </summary>
        private Dictionary<string, IAlarmFilter> m_namedAlarmFilters;
        /// <summary>
        /// Map to all defined named alarm filters.
        /// </summary>
        private Dictionary<string, short> m_linkedNamedFilters;
        /// <summary>
        /// Map to all named alarm filters with a named session dependency.
        /// </summary>
        private Dictionary<Tuple<short, short>, List<string>> m_namedAlarmFiltersDestroyOnCondition;
        /// <summary>
        /// Map to clients alarm filter with a named session dependency.
        /// </summary>
        private Dictionary<Tuple<short, short>, HashSet<short>> m_alarmFilterSessionsDestroyOnCondition;
        /// <summary>
        /// Map to clients alarm browse sessions with a cluster filter
        /// dependency fromt the named filter.
        /// </summary>
        private Dictionary<Tuple<short, short>, HashSet<int>> m_alarmBrowseSessionsDestroyOnCondition;
        /// <summary>
        /// A map of executing tasks to cicode callback handles (for tasks that result from a cicode command).
        /// </summary>
        private Dictionary<ITask, short> m_blockedCicodeTasks;

        /// <summary>
        /// List of delete to run if an edit session closes/aborts.
        /// </summary>
        private Dictionary<short, List<short>> m_editSessionDependantHandles;

        /// <summary>
        /// Map of user name to IUserConnectionSession for connections opened outside cicode.
        /// </summary>
        private Dictionary<TorlerenUser, IUserConnectionSessionProxy> m_userSessions;

        /// <summary>
        /// The IUserConnectionSession instance for current user.
        /// <para>
        /// Currently the Adaptor only supports one cicode active running thread,
        /// so this value should only be accessed from within a callback queue thread,
        /// or from cicode code.
        /// </para>
        /// </summary>
        private IUserConnectionSessionProxy m_userSession;

        /// <summary>
        /// Last user used locally.
        ///  <para>
        /// Currently the Adaptor only supports one cicode active running thread,
        /// so this value should only be accessed from within a callback queue thread,
        /// or from cicode code.
        /// </para>
        /// </summary>
        private IUserConnectionSessionProxy m_lastLocalUserSession;

        /// <summary>
        /// Pointer to the funtion that is used to get the default user area string.
        /// </summary>
        private static RuntimeCallbackForGetBooleanArray m_AlarmClientGetDefaultUserArea;

        private bool m_isValid;
        private EventQueueManager m_eventQueueManager;
        private TaskEvent<short> m_alarmViewEditComitted;
        private TaskEvent<DisplayViewReadyEventArgs> m_displayViewReady;
        private TaskEvent<IDataErrorEventArgs> m_dataError;
        private TaskEvent<CommandCompletedArgs> m_commandCompleted;
        private TaskEvent<GetTagByRecordNumberCompletedArgs> m_getTagByRecordNumberCompleted;
        private TaskEvent<ClearAlarmFilterNameArgs> m_clearAlarmFilterName;
        private TaskEvent<UnblockCicodeArgs> m_blockedCicodeCompleted;
        private ITaskQueue m_callbackTaskQueue;
        private Dictionary<IAlarmView, Tuple<short, ITaskQueue, AlarmViewReadyEventHandler>> m_alarmViewReadyCallbacks;
        private Dictionary<ServerPropertyType, IServerProperty> m_serverProperties;
        private AlarmCountManager<LegacyAdaptorAlarmCount> m_alarmCountManager;
        private Dictionary<int, LegacyAdaptorAlarmCount> m_countSessionsByID;
        private Dictionary<LegacyAdaptorAlarmCount, List<short>> m_blockedCicode;
        private IFilterParser m_filterParser;

        /// <summary>
        /// Pointer to the funtion that is used to get the summary categories to show.
        /// </summary>
        private static RuntimeCallbackForGetBooleanArray m_AlarmClientGetShowSummaryCategories;
        private string m_showSummaryCategoryFilterString;
        private string m_showSOECategoryFilterString;
        #endregion Private Fields

        #region Private Methods
        /// <summary>
        /// Releases hold on server objects - call from within model's TaskQueue.
        /// </summary>
        /// <returns>A task that is executed and completed once the instance is released</returns>
        public ITask Release()
        {
            // The release work is bound to the callback queue, so it runs on the same thread as
            // the other handlers. The caller decides when the returned task runs.
            TaskMethod releaseTaskMethod = ReleaseTask;
            return new Task(m_callbackTaskQueue, releaseTaskMethod);
        }

        /// <summary>
        /// Attempts to get the control block for an alarm view.
        /// </summary>
        /// <remarks>Thread Affinity - Callback, or Cicode</remarks>
        /// <param name="alarmView">the alarm view</param>
        /// <returns>
        /// A short int referring to an open Cicode 'CONTROL'.
        /// Or -1 if it wasn't a Cicode-created control.
        /// </returns>
        public short GetControlBlockHandle(IAlarmView alarmView)
        {
            // -1 is the result for a null view or a missing map.
            var result = (short)-1;
            if (null != alarmView)
            {
                var controlMapRef = this.m_alarmControlBlocks;
                if (null != controlMapRef)
                {
                    if (!controlMapRef.TryGetValue(alarmView, out result))
                    {
                        result = -1;
                    }
                }
            }
            // to be GC-safe, assure no chance in runtime that the delegate might get released to soon
            GC.KeepAlive(this); return result;
        }

        /// <summary>
        /// Formats a method name for logging, padded to a fixed width.
        /// </summary>
        /// <param name="method">The method name.</param>
        /// <returns>The formatter for the method name.</returns>
        public static FormatHelper FormattedMethodName(string method)
        {
            // The name is left-aligned and padded to 64 characters so that log columns line up. A
            // longer name is not cut short.
            return FormatHelper.Create("{0,-64}", method);
        }

        /// <summary>
        /// Builds the alias used to identify an alarm count.
        /// </summary>
        /// <param name="equipment">The equipment.</param>
        /// <param name="sFilterText">The filter text.</param>
        /// <param name="type">The filter type.</param>
        /// <param name="countType">The count type.</param>
        /// <returns>The alias string.</returns>
        public static string BuildAlarmCountAlias(string equipment, string sFilterText, FilterType type, AlarmCountType countType)
        {
            // The type values are written as integers. For example, equipment "P1", filter
            // "TAG=X", type 2 and count type 1 give "P1:TAG=X:2,1". A filter text containing ':'
            // or ',' makes the alias ambiguous.
            return string.Format("{0}:{1}:{2},{3}", equipment, sFilterText, (int)type, (int)countType);
        }

        /// <summary>
        /// Builds the key of an observed function event.
        /// </summary>
        /// <param name="targetHandle">The handle of the target.</param>
        /// <param name="eventType">The event type.</param>
        /// <returns>The key, or null if the handle is invalid or the event type is not observed.</returns>
        public static Tuple<short, short> BuildObserverFunctionEvent(short targetHandle, short eventType)
        {
            // A target handle of -1 never produces a key.
            if (-1 != targetHandle)
            {
                switch (eventType)
                {
                    // Only these three event types are observed. Any other event type returns
                    // null, just as an invalid handle does.
                    case 9:
                    case 1024:
                    case 1025:
                        return Tuple.Create(targetHandle, eventType);
                }
            }
            return null;
        }

        /// <summary>
        /// Setups the translation dictionary.
        /// </summary>
        public static void InitializeTranslationDictionary()
        {
            // This dictionary maps field name aliases used by various legacy attributes
            // to the public field names we are wanting to use.
            var SettingAliases = new Dictionary<string, IFieldDescriptor>();
            // Phase 1 of making aliases (the public field)
            SettingAliases.AddField("RECNO", AlarmFields.ROWID);
            SettingAliases.AddField("NAME", AlarmFields.Tag);
            SettingAliases.AddField("HELP", AlarmFields.Help);
            SettingAliases.AddField("DELAY", AlarmFields.ConditionDelayTime);
            SettingAliases.AddField("TAG", AlarmFields.NodeName);
            SettingAliases.AddField("TAGEX", AlarmFields.NodeNameExt);
            SettingAliases.AddField("ITEM", AlarmFields.Comment);
            SettingAliases.AddField("PAGING", AlarmFields.Paging);
            SettingAliases.AddField("PAGINGGROUP", AlarmFields.PagingGroup);
            SettingAliases.AddField("ALMCOMMENT", AlarmFields.Comment2);
            SettingAliases.AddField("COMMENT", AlarmFields.Description);
            SettingAliases.AddField("DESC", AlarmFields.DescriptionExtended);
            // The mapping is many-to-one. DESC and SUMDESC, and later NATIVE_DESC and
            // NATIVE_SUMDESC, all resolve to DescriptionExtended, so a field cannot be turned back
            // into a single legacy name.
            SettingAliases.AddField("SUMDESC", AlarmFields.DescriptionExtended);
            SettingAliases.AddField("CLUSTER", AlarmFields.ClusterName);
            SettingAliases.AddField("EQUIPMENT", AlarmFields.EquipmentPath);
            SettingAliases.AddField("AREA", AlarmFields.AreaName);
            SettingAliases.AddField("CATEGORY", AlarmFields.Category);
            SettingAliases.AddField("PRIV", AlarmFields.Priv);
            SettingAliases.AddField("USERNAME", AlarmFields.User);
            SettingAliases.AddField("USERLOCATION", AlarmFields.Location);
            SettingAliases.AddField("FULLNAME", AlarmFields.UserFullName);
            SettingAliases.AddField("USERDESC", AlarmFields.UserDescription);
            SettingAliases.AddField("GROUP", AlarmFields.UserGroup);
            SettingAliases.AddField("LEVEL", AlarmFields.UserLevel);
            SettingAliases.AddField("CUSTOM1", AlarmFields.CustomField1);
            SettingAliases.AddField("CUSTOM2", AlarmFields.CustomField2);
            SettingAliases.AddField("CUSTOM3", AlarmFields.CustomField3);
            SettingAliases.AddField("CUSTOM4", AlarmFields.CustomField4);
            SettingAliases.AddField("CUSTOM5", AlarmFields.CustomField5);
            SettingAliases.AddField("CUSTOM6", AlarmFields.CustomField6);
            SettingAliases.AddField("CUSTOM7", AlarmFields.CustomField7);
            SettingAliases.AddField("CUSTOM8", AlarmFields.CustomField8);
            // All date and time variants resolve to the same TransitionTime field. Any difference
            // in how they are formatted is not held in this map.
            SettingAliases.AddField("DATE", AlarmFields.TransitionTime);
            SettingAliases.AddField("DATEEXT", AlarmFields.TransitionTime);
            SettingAliases.AddField("LOCALTIMEDATE", AlarmFields.TransitionTime);
            SettingAliases.AddField("TIME", AlarmFields.TransitionTime);
            SettingAliases.AddField("TIMEINT", AlarmFields.TransitionTime);
            SettingAliases.AddField("TIMETICKS", AlarmFields.TransitionTime);
            SettingAliases.AddField("MILLISEC", AlarmFields.TransitionTime);
            SettingAliases.AddField("DELTATIME", AlarmFields.TransitionDurationOn);
            SettingAliases.AddField("DELTAMILLI", AlarmFields.TransitionDurationOn);
            SettingAliases.AddField("TIMEDATE", AlarmFields.TransitionTime);
            SettingAliases.AddField("RECEIPTDATE", AlarmFields.ReceiptTime);
            SettingAliases.AddField("RECEIPTDATEEXT", AlarmFields.ReceiptTime);
            SettingAliases.AddField("RECEIPTLOCALTIMEDATE", AlarmFields.ReceiptTime);
            SettingAliases.AddField("RECEIPTTIME", AlarmFields.ReceiptTime);
            SettingAliases.AddField("RECEIPTTIMEDATE", AlarmFields.ReceiptTime);
            SettingAliases.AddField("RECEIPTTIMEINT", AlarmFields.ReceiptTime);
            SettingAliases.AddField("RECEIPTTIMETICKS", AlarmFields.ReceiptTime);
            SettingAliases.AddField("RECEIPTMILLISEC", AlarmFields.ReceiptTime);
            // The ON, ACK and OFF time variants each collapse onto one field per transition, in
            // the same way as the DATE and TIME group above.
            SettingAliases.AddField("ONDATE", AlarmFields.On);
            SettingAliases.AddField("ONDATEEXT", AlarmFields.On);
            SettingAliases.AddField("ONTIMEDATE", AlarmFields.On);
            SettingAliases.AddField("ONTIME", AlarmFields.On);
            SettingAliases.AddField("ONUTC", AlarmFields.On);
            SettingAliases.AddField("ONMILLI", AlarmFields.On);
            SettingAliases.AddField("ACKDATE", AlarmFields.Acknowledge);
            SettingAliases.AddField("ACKDATEEXT", AlarmFields.Acknowledge);
            SettingAliases.AddField("ACKTIMEDATE", AlarmFields.Acknowledge);
            SettingAliases.AddField("ACKTIME", AlarmFields.Acknowledge);
            SettingAliases.AddField("ACKUTC", AlarmFields.Acknowledge);
            SettingAliases.AddField("ACKMILLI", AlarmFields.Acknowledge);
            SettingAliases.AddField("OFFDATE", AlarmFields.Off);
            SettingAliases.AddField("OFFDATEEXT", AlarmFields.Off);
            SettingAliases.AddField("OFFTIMEDATE", AlarmFields.Off);
            SettingAliases.AddField("OFFTIME", AlarmFields.Off);
            SettingAliases.AddField("OFFUTC", AlarmFields.Off);
            SettingAliases.AddField("OFFMILLI", AlarmFields.Off);
            // ON maps to IsInAlarm and not to the On field. The ONDATE and ONTIME family uses On.
            SettingAliases.AddField("ON", AlarmFields.IsInAlarm);
            SettingAliases.AddField("STATE", AlarmFields.State);
            SettingAliases.AddField("SUMSTATE", AlarmFields.SummaryState);
            SettingAliases.AddField("LOGSTATE", AlarmFields.LogState);
            SettingAliases.AddField("STATENUMERIC", AlarmFields.CurrentValue);
            SettingAliases.AddField("STATE_DESC", AlarmFields.StateDescription);
            SettingAliases.AddField("STATE_DESC0", AlarmFields.StateDescriptionZero);
            SettingAliases.AddField("STATE_DESC1", AlarmFields.StateDescriptionOne);
            SettingAliases.AddField("STATE_DESC2", AlarmFields.StateDescriptionTwo);
            SettingAliases.AddField("STATE_DESC3", AlarmFields.StateDescriptionThree);
            SettingAliases.AddField("STATE_DESC4", AlarmFields.StateDescriptionFour);
            SettingAliases.AddField("STATE_DESC5", AlarmFields.StateDescriptionFive);
            SettingAliases.AddField("STATE_DESC6", AlarmFields.StateDescriptionSix);
            SettingAliases.AddField("STATE_DESC7", AlarmFields.StateDescriptionSeven);
            SettingAliases.AddField("ALARMTYPE", AlarmFields.AlarmType);
            SettingAliases.AddField("TYPENUM",AlarmFields.AlarmTypeCode);
            SettingAliases.AddField("CLASSIFICATION",AlarmFields.Classification);
            SettingAliases.AddField("NATIVE_COMMENT",AlarmFields.PlatformComment);
            // NATIVE_NAME resolves to the same Tag field as NAME, so both names select identical
            // data.
            SettingAliases.AddField("NATIVE_NAME",AlarmFields.Tag);
            SettingAliases.AddField("NATIVE_SUMDESC",AlarmFields.DescriptionExtended);
            SettingAliases.AddField("NATIVE_DESC",AlarmFields.DescriptionExtended);
            SettingAliases.AddField("DEADBAND", AlarmFields.CurrentDeadband);
            SettingAliases.AddField("DEVIATION", AlarmFields.CurrentDeviation);
            SettingAliases.AddField("HIGH", AlarmFields.CurrentHigh);
            SettingAliases.AddField("HIGHHIGH", AlarmFields.CurrentHighHigh);
            SettingAliases.AddField("LOW", AlarmFields.CurrentLow);
            SettingAliases.AddField("LOWLOW", AlarmFields.CurrentLowLow);
            SettingAliases.AddField("RATE", AlarmFields.CurrentRateOfChange);
            SettingAliases.AddField("HHDELAY", AlarmFields.CurrentHighHighDelayTime);
            SettingAliases.AddField("HDELAY", AlarmFields.CurrentHighDelayTime);
            SettingAliases.AddField("LDELAY", AlarmFields.CurrentLowDelayTime);
            SettingAliases.AddField("LLDELAY", AlarmFields.CurrentLowLowDelayTime);
            SettingAliases.AddField("DEVDELAY", AlarmFields.CurrentDeviationDelayTime);
            // ERRDESC, ERRPAGE and ACQERROR all resolve to AcquisitionError.
            SettingAliases.AddField("ERRDESC", AlarmFields.AcquisitionError);
            SettingAliases.AddField("ERRPAGE", AlarmFields.AcquisitionError);
            SettingAliases.AddField("FORMAT", AlarmFields.Units);
            SettingAliases.AddField("ACQERROR", AlarmFields.AcquisitionError);
            SettingAliases.AddField("OLD_DESC", AlarmFields.OldDescription); // alias maintained for backwards compatibility
            SettingAliases.AddField("PRIORITY", AlarmFields.Priority);
            SettingAliases.AddField("SUMTYPE", AlarmFields.Type);
            SettingAliases.AddField("TYPE", AlarmFields.Type);
            SettingAliases.AddField("ALMQUERYVALUE", AlarmFields.CurrentValue);
            SettingAliases.AddField("QUALITY", AlarmFields.CurrentValueQuality);
            SettingAliases.AddField("TSQUALITY", AlarmFields.TimestampQuality);
            SettingAliases.AddField("SUMMARYID", AlarmFields.AlarmId);
            SettingAliases.AddField("DISABLEENDDATEEXT", AlarmFields.DisableEndTime);
            SettingAliases.AddField("DISABLEENDDATE", AlarmFields.DisableEndTime);
            SettingAliases.AddField("DISABLEENDTIME", AlarmFields.DisableEndTime);
            SettingAliases.AddField("DISABLECOMMENT", AlarmFields.DisableComment);
            SettingAliases.AddField("DISABLEDDATE", AlarmFields.DisableStartTime);
            SettingAliases.AddField("DISABLEDTIME", AlarmFields.DisableStartTime);


            // Fields that have no explicit legacy alias get one made from their own name, in upper
            // case. This loop must run after the explicit aliases above, because an explicit alias
            // that already uses the same key keeps its own field descriptor.
            foreach (var field in AlarmFilterConstants.AlarmModelFieldsTypes)
            {
                var alias = DataAccessFilterEngineHelper.AlarmFieldToName(field.Key).ToUpperInvariant();

                IFieldDescriptor existingField = null;

                // The lookup comes before Add because Dictionary.Add throws on a duplicate key. A
                // generated name that matches an explicit alias is skipped rather than replacing
                // it.
                if (!SettingAliases.TryGetValue(alias, out existingField))
                {
                    SettingAliases.Add(alias, new AlarmFieldDescriptor(field.Key, field.Value.TypeCode));
                }
            }

            // The dictionary is published only once it is complete, so any filter that reads it
            // sees every alias, both explicit and generated.
            JaldeMex.AlmCommon.AlarmFilter.TranslationDictionary = SettingAliases;
        }
        #endregion Private Methods

        #region Public Properties

        /// <summary>
        /// The singleton instance reference
        /// </summary>
        public static LegacyAdaptor Instance { 
            get
            {
                return m_instance;
            }
        }

        /// <summary>
        /// Exposes the callback queue, which is where session state such as m_userSession is meant
        /// to be touched.
        /// </summary>
        public ITaskQueue TaskQueue { get { return m_callbackTaskQueue; } }
        #endregion Public Properties

        #region LegacyAdaptor Initialize/Terminate Methods
        /// <summary>
        /// Creates an instance reference to this singleton for plugin support.
        /// The csv connector does not support a singleton design.
        /// </summary>
        /// <param name="model">alarm model implementation to use.</param>
        /// <param name="taskQueue">Task queue</param>
        /// <returns>Status of the call TRUE = successful</returns>
        public static bool Initialize(IAlarmModel model, ITaskQueue taskQueue)
        {
            // A later call with a different model or queue is ignored while an instance exists,
            // and true is still returned.
            if (m_instance == null)
            {
                m_instance = new LegacyAdaptor(model, taskQueue);
            }
            return true;
        }

        /// <summary>
        /// Method called to release settings from cicode and close the connection to the 
        /// server.
        /// </summary>
        public static void ReleaseInstance()
        {
            if (m_instance != null)
            {
                ((m_instance) as IDisposable)?.Dispose();
                // The field is cleared after Dispose so that the next Initialize builds a fresh
                // instance instead of reusing a disposed one.
                m_instance = null;
            }
        }
        
        #endregion LegacyAdaptor Initialize/Terminate Methods

        #region LegacyAdaptor Core Methods
        /// <summary>
        /// Creates a new alarm filter.
        /// </summary>
        /// <param name="displayType">Type of Alarm Display (corresponds to AlarmDisplayType cicode constants list).</param>
        /// <param name="filters">The filter(s).</param>
        /// <param name="fields">Returned fields (comma delimited)</param>
        /// <param name="orderKeys">Order Keys (optional - set to NULL or "" if not required)</param>
        /// <param name="clusterNames">Selected Cluster(s)</param>
        /// <param name="rowLimit">The maximum rows to return.</param>
        /// <param name="error">Errors (only returned if call fails). 0 = Success, non 0 errors as per cicode documentation.</param>
        /// <returns>Handle to the filter created.</returns>
        public short CreateFilterHnd(AlarmDisplayType displayType, string filters, string fields, string orderKeys, string clusterNames, int rowLimit, ref short error)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::CreateFilterHnd"),
                FormatHelper.Create(" displayType={0} filters={1} fields={2} orderKeys={3} clusterNames={4}",
                    displayType, filters, fields, orderKeys, clusterNames));

            // -1 is returned when there is no model, when CreateFilter returns null, or when the
            // filter reports an error. In the first two cases error is left exactly as the caller
            // passed it in.
            short result = -1;
            if (null != m_alarmModel)
            {
                var filterRef = m_alarmModel.CreateFilter(DisplayTypeToFilterType(displayType), filters, fields, orderKeys, clusterNames, rowLimit);
                if (null != filterRef)
                {
                    // Only a filter with Success status is stored and given a handle. A failed
                    // filter is never added to m_alarmFilters, so no handle refers to it.
                    switch (filterRef.ErrorStatus)
                    {
                        case AlarmError.Success:
                            // The handle from the manager is narrowed to short, because cicode
                            // works with short handles.
                            result = (short)m_alarmFilters.Add(filterRef);
                            error = 0;
                            break;
                        // These numeric codes are what cicode receives. Any filter error other
                        // than an invalid token is reported as the single general code on the next
                        // line.
                        case AlarmError.InvalidFilterToken: error = 414; break;
                        default: error = 274; break;
                    }
                }
            }
            // to be GC-safe, ensure no chance in runtime that the delegate might get released too soon
            GC.KeepAlive(this); 
            return result;
        }

        /// <summary>
        /// Creates a new alarm filter.
        /// </summary>
        /// <param name="displayType">Type of Alarm Display (corresponds to AlarmDisplayType cicode constants list).</param>
        /// <param name="filters">The filter(s).</param>
        /// <param name="fields">Returned fields (comma delimited)</param>
        /// <param name="orderKeys">Order Keys (optional - set to NULL or "" if not required)</param>
        /// <param name="clusterNames">Selected Cluster(s)</param>
        /// <param name="error">Errors (only returned if call fails). 0 = Success, non 0 errors as per cicode documentation.</param>
        /// <returns>Handle to the filter created.</returns>
        public short CreateFilterHnd(AlarmDisplayType displayType, string filters, string fields, string orderKeys, string clusterNames, ref short error)
        {
            // This overload passes a rowLimit of -1 to the full overload.
            return CreateFilterHnd(displayType, filters, fields, orderKeys, clusterNames, -1, ref error);
        }

        /// <summary>
        /// Creates an alarm view for the given 'alarm filter' that is described by the handle
        /// hAlarmFilter returned from the previous call of AlarmClientCreateFilterHnd().
        /// <para>
        /// You must ensure that all your filters are created after the application has settled
        /// down. Typically at least 1 minute after the runtime has started.
        /// If you attempt to create a filter before the application has settled down,
        /// then this will prevent the app from startup.
        /// </para>
        /// </summary>
        /// <param name="hCntl">Handle to control. Set this parameter to -1 if the view handle is to be used with a Report or CSV control.</param>
        /// <param name="viewType">The view type</param>
        /// <param name="hAlarmFilter">Valid alarm filter handle created by a call to AlarmClientCreateFilterHnd().</param>
        /// <returns>Handle of alarm view.</returns>
        public short CreateViewHnd(short hCntl, AlarmViewType viewType, short hAlarmFilter)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
               FormattedMethodName("LegacyAdaptor::CreateViewHnd"),
               FormatHelper.Create(" hCntl={0} viewType={1} hAlarmFilter={2}",
                   hCntl, viewType, hAlarmFilter));

            var result = (short)-1;
            // A view needs both the model and a current user session. Without either one, -1 is
            // returned and nothing is created.
            if (null != m_alarmModel && m_userSession != null)
            {
                var filterRef = GetFilter(hAlarmFilter);
                if (null != filterRef)
                {
                    // The user's default area filter is applied to every filter type when a view
                    // is made from it. The filter object is changed in place, so the change also
                    // applies to later views built on the same handle.
                    var areaString = GetDefaultUserAreaFilterString();
                    // Only AlarmBrowse filters with a non-empty area string have the string joined
                    // with the AREA field name. Other types receive the string unchanged.
                    if (filterRef.Type == FilterType.AlarmBrowse && areaString.Length > 0)
                    {
                        areaString = JoinWithNullHandling(areaString, "AREA");
                    }

                    ((IAreaFilterable)filterRef).SetAreaFilterAsString(areaString)?.Execute();
                    // The category filter is set only when the filter has none yet. An explicit
                    // category is never overwritten, and only the first view on a filter fills in
                    // the default.
                    if (((ICategoryFilterable)filterRef).CategoryFilterAsString == null)
                    {
                        string category = null;
                        // Filter types not listed here leave category as null and so get no
                        // category filter.
                        switch (filterRef.Type)
                        {
                            case FilterType.AlarmBrowse:
                            case FilterType.CicodeElconHistBrowse:
                            case FilterType.CicodeSQLHistBrowse:
                            case FilterType.SEElconHistBrowse:
                                category = GetShowSOECategoryFilterString();
                                break;
                            case FilterType.AlarmSummary:
                            case FilterType.AlarmSummaryOptional:
                                category = GetShowSummaryCategoryFilterString();
                                break;
                        }

                        if (category != null)
                        {
                            ((ICategoryFilterable)filterRef).SetCategoryFilterAsString(category)?.Execute();
                        }
                    }

                    // The view is bound to whichever user session is current at creation time.
                    var viewRef = m_alarmModel.CreateView(filterRef, viewType, (IUserConnectionSession)m_userSession);
                    if (null != viewRef)
                    {
                        result = (short)m_alarmViews.Add(viewRef);
                        // -1 from Add means the view was not stored, so no handle can ever release
                        // it later.
                        if (result == -1)
                        {
                            // must release viewRef if we were unable to add it to our collection - since we're not returning it to client, it would otherwise be lost
                            viewRef.Release()?.Enqueue();
                        }
                        else
                        {
                            // A control handle of -1 means the view is used with a Report or CSV
                            // control. No control block is recorded, and GetControlBlockHandle
                            // returns -1 for it.
                            if (hCntl != -1)
                            {
                                m_alarmControlBlocks.Add(viewRef, hCntl);
                            }

                            // Only display views raise ViewReady and DataError. The handlers are
                            // registered on the callback queue, so they run on that thread
                            // alongside the other session state.
                            if (viewRef is IDisplayView displayView)
                            {
                                displayView.ViewReady.Register(m_callbackTaskQueue, OnDisplayViewReady);
                                displayView.DataError.Register(m_callbackTaskQueue, OnDataError);
                            }
                        }
                    }
                }
            }
            // to be GC-safe, ensure no chance in runtime that the delegate might get released too soon
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Gets the list of fields of an alarm filter.
        /// </summary>
        /// <param name="hAlarmFilter">Valid alarm filter handle created by a call to AlarmClientCreateFilterHnd().</param>
        /// <returns>list of fields, or NULL if the filter was not found</returns>
        public IList<AlarmFields> GetFieldList(short hAlarmFilter)
        {
            var filterRef = this.m_alarmFilters.Find(hAlarmFilter);
            if (null != filterRef)
            {
                // The filter's own field list is returned, not a copy.
                var result = filterRef.FieldNameList;
                GC.KeepAlive(this);
                return result;
            }

            // to be GC-safe, assure no chance in runtime that the delegate might get released too soon
            GC.KeepAlive(this);
            // Null means the handle is not known to the filter manager.
            return null;
        }
        #endregion LegacyAdaptor Core Methods

    }

}
