using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport.Interfaces;
using JaldeMex.Alarm.Client.ConnectionManager;
using JaldeMex.Alarm.Client.ConnectionManager.Interfaces;
using JaldeMex.Alarm.Client.Data;
using JaldeMex.Alarm.Client.Model;
using JaldeMex.Alarm.Client.Model.Interfaces;
using JaldeMex.AlmCommon;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace JaldeMex.Alarm.Client.Adaptor
{
    /// <summary>
    /// LegacyAdaptor wraps all required functionality presented via the Alarm Client API. It will create a data access layer,
    /// enabling access to data streams.
    /// </summary>
    public partial class LegacyAdaptor : IDisposable
    {
        /// <summary>
        /// Will update the filter and view created with the specified display type
        /// </summary>
        /// <remarks>
        /// Lets the developer modify the structure of predefined filters and views after they have been
        /// created, avoiding the need to delete and recreate a new filter and view.
        /// </remarks>
        /// <param name="filterHandle">filter request to be updated</param>
        /// <param name="viewHandle">view request to be updated</param>
        /// <param name="displayType">the display type that this filter and request will represent</param>
        /// <param name="filters">the filters to apply to the request</param>
        /// <param name="fields">the fields to apply to the request</param>
        /// <param name="orderKeys">the order by criteria to be applied to the request</param>
        /// <param name="clusterNames">the PelnoVik clusters for which records should be returned (not applicable to Alarm Client application)</param>
        /// <returns>true if filter and view were successfully updated, false otherwise</returns>
        public bool UpdateFilterAndView(Int16 filterHandle, Int16 viewHandle, AlarmDisplayType displayType,
            string filters, string fields, string orderKeys, string clusterNames)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingMask.LegacyAPI, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::UpdateFilterAndView"),
                FormatHelper.Create(" filterHandle={0} viewHandle={1} displayType={2} filters={3} fields={4} orderKeys={5} clusterNames={6}",
                filterHandle, viewHandle, displayType, filters, fields, orderKeys, clusterNames));

            // A negative handle, or a missing alarm model, makes the lookup fail and the method
            // returns false.
            var alarmFilter = m_alarmModel != null && 0 <= filterHandle ? m_alarmFilters.Find(filterHandle) : null;
            if (alarmFilter != null)
            {
                // Each CheckDefault step takes the supplied value or leaves the filter's current
                // setting, so only the parameters actually given change the filter.
                var eventArgs = FilterModifiedEventArgs.CreateBuilder(alarmFilter)
                        .TypeCheckDefault(DisplayTypeToFilterType(displayType))
                        .RowFiltersCheckDefault(filters)
                        .FieldNamesCheckDefault(fields)
                        .OrderbyKeysCheckDefault(orderKeys)
                        .ClusterNamesCheckDefault(clusterNames)
                        .Args;

                ITask<AlarmError> task = alarmFilter.UpdateProperties(eventArgs);
                // The update runs synchronously. The return value reflects the finished task's
                // result, not just that the request was queued.
                task.Execute();
                // GC.KeepAlive keeps this adaptor reachable until the call finishes, so a
                // finalizer cannot run while its members are still in use. The same pattern is
                // used throughout.
                GC.KeepAlive(this);
                return (task.Prop1 == AlarmError.Ok);
            }
            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// Will delete the specified filter
        /// </summary>
        /// <param name="handle">handle to the filter to be deleted</param>
        /// <returns>true if the filter was delete, otherwise false</returns>
        public bool DeleteFilterHnd(Int16 handle)
        {
            bool success;

            LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingMask.LegacyAPI, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::DeleteFilterHnd"), FormatHelper.Create(" handle={0}", handle));

            success = false;
            if (0 <= handle && null != GetFilter(handle))
            {
                // Only the filter's entry is removed here. Views built on the filter are not
                // touched.
                m_alarmFilters.Remove(handle);
                success = true;
            }
            GC.KeepAlive(this);
            return success;
        }

        /// <summary>
        /// Will delete the specified view
        /// </summary>
        /// <param name="handle">handle to the view to be deleted</param>
        /// <returns>true if the view was delete, otherwise false</returns>
        public bool DeleteViewHnd(Int16 handle)
        {
            bool success;
            IAlarmView view;

            LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingMask.LegacyAPI, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::DeleteViewHnd"), FormatHelper.Create(" handle={0}", handle));

            success = false;
            if (0 <= handle && null != m_alarmViews)
            {
                view = GetView(handle);
                if (null != view)
                {
                    // Every per-handle record is cleared before the view is released, so no lookup
                    // can return a view that is being torn down.
                    m_alarmViews.Remove(handle);
                    m_alarmControlBlocks.Remove(view);
                    m_alarmViewData.Remove(handle);
                    m_alarmViewPositions.Remove(handle);

                    var displayView = view as IDisplayView;
                    if (null != displayView)
                    {
                        displayView.ViewReady.Unregister(OnDisplayViewReady);
                        displayView.DataError.Unregister(OnDataError);
                    }

                    ITask releaseTask = view.Release();
                    if (null != releaseTask)
                    {
                        // Release is queued, not executed, so the call returns without waiting for
                        // the view to finish tearing down.
                        releaseTask.Enqueue();
                    }

                    success = true;
                }
            }
            GC.KeepAlive(this);
            return success;
        }

        /// <summary>
        /// This will set the specified view to fetch the number of rows specified by the rowCount parameter
        /// Views which have an associated filter that has an AreaFilter attribute will honour
        /// the value set
        /// </summary>
        /// <param name="handle">view to which the row count should apply to</param>
        /// <param name="rowCount">the number of rows the view should fetch</param>
        /// <returns>true if the view could be found, false otherwise</returns>
        public bool SetDisplayViewRowCount(Int16 handle, int rowCount)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingMask.LegacyAPI, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::SetDisplayViewRowCount"), FormatHelper.Create(" handle={0} rowCount={1}",
                handle, rowCount));

            IAlarmView view = GetView(handle);
            if (null != view)
            {
                // The direct cast throws InvalidCastException when the view is not an
                // IDisplayView. The null check after it only catches a null view, which has
                // already been excluded.
                var displayView = (IDisplayView)view;
                if (null != displayView)
                {
                    displayView.RowCount = rowCount;
                    GC.KeepAlive(this);
                    return true;
                }
            }
            // The not-found paths here and in the other setters return without GC.KeepAlive.
            return false;
        }

        /// <summary>
        /// Obtains the row count for the specified view handle
        /// </summary>
        /// <remarks>
        /// <para>This is the size of the page that will be fetched by each view. This size is used
        /// when calls to MoveFirst are made, and the view is ready. Any other calls to move the view's
        /// row offset through the underlying data set will automatically increment the size of the
        /// row count, through inflating the view's cache, minimising need to fetch records over the
        /// network, btu also keeping a net increase of records at the size of the page dictated by
        /// row count</para>
        /// <para>If the RowCount has not been set at creation, a default is supplied, and will
        /// be 25 rows</para>
        /// <para>The RowCount can be dynamically set by using SetDisplayViewRowCount, and supplying
        /// the view handle</para>
        /// </remarks>
        /// <param name="handle">the view handle</param>
        /// <returns>the row count of the specified view</returns>
        public int GetDisplayViewRowCount(Int16 handle)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingMask.LegacyAPI, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::GetDisplayViewRowCount"), FormatHelper.Create(" handle={0}", handle));

            // -1 means the handle did not resolve to a view; it is not a real row count.
            int rowCount = -1;
            IAlarmView view = GetView(handle);
            if (null != view)
            {
                rowCount = ((IDisplayView)view).RowCount;
            }
            GC.KeepAlive(this);
            return rowCount;
        }

        /// <summary>
        /// This will set the specified view to fetch the trated as offset specified by the rowCount parameter within the data set whenever
        /// a view request is made
        /// Views which have an associated filter that has an AreaFilter attribute will honour
        /// the value set
        /// </summary>
        /// <param name="handle">view to which the row count should apply to</param>
        /// <param name="rowOffset">the offset the view should move it's fetch to in the associated data set</param>
        /// <returns>true if the view could be found, false otherwise</returns>
        public bool SetDisplayViewRowOffset(Int16 handle, int rowOffset)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingMask.LegacyAPI, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::SetDisplayViewRowOffset"), FormatHelper.Create(" handle={0} rowOffset={1}",
                handle, rowOffset));

            IAlarmView view = GetView(handle);
            if (null != view)
            {
                ((IDisplayView)view).RowOffset = rowOffset;
                GC.KeepAlive(this);
                return true;
            }
            return false;
        }

        /// <summary>
        /// This will set the auto refresh amount for the specified view
        /// </summary>
        /// <param name="handle">view to which the row count should apply to</param>
        /// <param name="autoRefreshPageCount">the number of pages to automatically refresh, before a new request is performed</param>
        /// <returns>true if the view could be found, false otherwise</returns>
        public bool SetDisplayViewAutoRefreshCount(Int16 handle, int autoRefreshPageCount)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingMask.LegacyAPI, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::SetDisplayViewAutoRefreshCount"), FormatHelper.Create(" handle={0} autoRefreshPageCount={1}",
                handle, autoRefreshPageCount));

            IAlarmView view = GetView(handle);
            if (null != view)
            {
                ((IDisplayView)view).AutoRefreshPageCount = autoRefreshPageCount;
                GC.KeepAlive(this);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Obtains the row offset within the data set for the specified view
        /// </summary>
        /// <remarks>
        /// Views have a non-zero default in rowOffset I.E the initial fetch to be performed by the view initially is performed at
        /// a row offset within the data set. This is done for performance reasons, as filters will have cached results, and so retrieving result 1-32
        /// after a history tail request, means that the cached record results do not expire over the 10 second default
        /// </remarks>
        public int GetDisplayViewRowOffset(Int16 handle)
        {
            // -1 means no view was found. The log records 0 in place of a view hash code in that
            // case.
            int rowOffset = -1;
            IAlarmView view = GetView(handle);
            if (null != view)
            {
                rowOffset = ((IDisplayView)view).RowOffset;
            }

            LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingMask.LegacyAPI, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::GetDisplayViewRowOffset"), FormatHelper.Create(" handle={0} view={1} rowOffset={2}",
                handle, view == null ? 0 : view.GetHashCode(), rowOffset));

            GC.KeepAlive(this);
            return rowOffset;
        }

        /// <summary>
        /// Will refresh the specified view
        /// </summary>
        /// <param name="handle">view to be refreshed</param>
        public void RefreshView(Int16 handle)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingMask.LegacyAPI, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::RefreshView"), FormatHelper.Create(" handle={0}", handle));

            IAlarmView view = GetView(handle);
            if (null != view)
            {
                ITask<RefreshCompletedArgs> refreshTask = view.Refresh();
                if (null != refreshTask)
                {
                    // The refresh is queued and this method returns at once. Readiness is
                    // signalled later through the view's events.
                    refreshTask.Enqueue();
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Will unregister the view's ViewReady event. This is used by legacy operations, for example a legacy delete or purge, that doesn't expect this event
        /// </summary>
        /// <param name="handle">view to be refreshed</param>
        public void UnregisterViewCallBack(Int16 handle)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingMask.LegacyAPI, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::UnregisterViewCallBack"), FormatHelper.Create(" handle={0}", handle));

            if (0 <= handle && null != m_alarmViews)
            {
                IAlarmView view = GetView(handle);
                // Only views registered in m_alarmViewReadyCallbacks are unregistered. A second
                // call for the same handle does nothing.
                if (null != view && m_alarmViewReadyCallbacks.ContainsKey(view))
                {
                    view.ViewReady.Unregister(OnViewReady);
                    m_alarmViewReadyCallbacks.Remove(view);
                }
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// isClusterReady() method - for the supplied view, and for the supplied cluster
        /// provide a pulse that can allow the UI to perform redraws
        /// </summary>
        public bool IsClusterReady(Int16 handle, string clusterName)
        {
            bool success;

            IAlarmView view = GetView(handle);
            if (null != view)
            {
                // Cluster names are compared ignoring case, using the invariant culture.
                success = view.GetDataReadyClusters().Contains(clusterName, StringComparer.InvariantCultureIgnoreCase);
            }
            else
            {
                success = false;
            }

            GC.KeepAlive(this);
            return success;
        }

        /// <summary>
        /// This method checks the view for rows, until rows exist or a timeout occurs
        /// Will set the internal row offset to zero and fetch record data into the internal data record set
        /// </summary>
        /// <param name="handle">the view to check for records</param>
        /// <returns>true if records were retrieved</returns>
        public bool MoveFirst(Int16 handle)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingMask.LegacyAPI, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::MoveFirst"), FormatHelper.Create(" handle={0}", handle));

            // Position 0 goes through MoveTo, so an empty or not-ready view makes this return
            // false.
            GC.KeepAlive(this);
            return MoveTo(handle, 0);
        }

        /// <summary>
        /// This method sets the internal data record set to to the specified row within the result set of the view
        /// </summary>
        /// <param name="handle">the view to check for records</param>
        /// <param name="rowNo">the rownumber to set the internal record set to</param>
        /// <returns>true if the internal data record set was retrieved</returns>
        public bool MoveTo(Int16 handle, int rowNo)
        {
            bool success;
            IAlarmView view;

            success = false;
            // GetNoRecords returns 0 unless the view is in the Ready state, so no move succeeds
            // before the view is ready. rowNo must lie in the range 0 to count minus 1.
            if (0 <= rowNo && rowNo < GetNoRecords(handle))
            {
                view = m_alarmViews.Find(handle);
                if (null != view)
                {
                    AlarmData alarmData = AlarmData.GetAlarmDataFromRow(view[rowNo]);
                    // The previous row data for this handle is disposed before being replaced, so
                    // only one AlarmData per handle is kept alive.
                    if (m_alarmViewData.ContainsKey(handle))
                    {
                        var disposable = m_alarmViewData[handle] as IDisposable;
                        if (disposable != null)
                        {
                            disposable.Dispose();
                        }
                    }

                    m_alarmViewData[handle] = alarmData;
                    m_alarmViewPositions[handle] = rowNo;

                    success = true;
                }
            }
            GC.KeepAlive(this);
            return success;
        }

        /// <summary>
        /// Set the next internal data record set according to the associated view
        /// The internal next pointer data record is 0 until the UpdateFilterAndView method is called. On this call
        /// a data chunk is retrieved from the data source (based on the filter and its attributes) and stored
        /// in the internal array
        /// </summary>
        /// <param name="handle">the view to check for records</param>
        /// <returns>true if the internal data record set was retrieved</returns>
        public bool MoveNext(Int16 handle)
        {
            bool success = false;
            if (m_alarmViewPositions.ContainsKey(handle))
            {
                // Without a prior successful MoveFirst or MoveTo, there is no stored position and
                // this returns false. Moving past the last row also fails and leaves the current
                // row unchanged.
                success = MoveTo(handle, m_alarmViewPositions[handle] + 1);
            }
            GC.KeepAlive(this);
            return success;
        }

        public AlarmData GetCurrentRow(Int16 handle)
        {
            AlarmData alarmData = null;
            m_alarmViewData.TryGetValue(handle, out alarmData);
            if (null == alarmData)
            {
                // When there is no current row, an empty AlarmData is returned instead of null, so
                // callers never receive null.
                Logger.Write("Exception", "Could not find requested alarm data - returning empty record", 0, TraceEventType.Warning,
                    LoggingCategory);
                alarmData = new AlarmData(null);
            }
            GC.KeepAlive(this);
            return alarmData;
        }

        public int GetNoRecords(Int16 handle)
        {
            IAlarmView view;
            int noRecords = 0;

            view = m_alarmViews.Find(handle);
            // The count is 0 for an unknown handle, a view that is not ready, or a view with no
            // rows.
            if (null != view && AlarmViewState.Ready == view.State && null != view.Rows)
            {
                noRecords = view.Rows.Count;
            }
            GC.KeepAlive(this);
            return noRecords;
        }

        public int GetAvailableRecords(Int16 handle)
        {
            IAlarmView view;
            int noRecords = 0;

            view = m_alarmViews.Find(handle);
            if (null != view && AlarmViewState.Ready == view.State && null != view.Rows)
            {
                bool dataReady = false;
                // The readiness flag is discarded. Callers that need to know whether data is ready
                // should use AlarmCountReadAn.
                noRecords = view.GetAvailableRecords(ref dataReady);
            }
            GC.KeepAlive(this);
            return noRecords;
        }

        /// <summary>
        /// Gets the current data count associated with the filter.
        /// </summary>
        /// <param name="filter">The filter for data count.</param>
        /// <returns>Contains the acquire data count task object.</returns>
        public ITask<IDataCount> CreateDataCount(IAlarmFilter filter,
                                                 AlarmCountType countType,
                                                 string equipment)
        {
            ITask<IDataCount> dataCount = null;
            var userSession = m_userSession as IUserConnectionSessionProxy;
            // Until the user session is available as a connection-session proxy, this returns
            // null. Callers must handle a null task.
            if (userSession == null)
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingMask.Warning, TraceEventType.Warning,
                "AlarmClientAdaptor"), FormattedMethodName("LegacyAdaptor::CreateDataCount"),
                    FormatHelper.Create(" Attempted to create data count before session fully created"));
            }
            else
            {
                dataCount = userSession.CreateDataCount(filter, countType, equipment);
            }
            GC.KeepAlive(this);
            return dataCount;
        }

        public LegacyAdaptorAlarmCount AlarmCountFactoryCreate(string equipment,
                                                               IAlarmFilter filter,
                                                               string identity,
                                                               AlarmCountType countType)
        {
            if (filter != null && identity != null)
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingMask.LegacyAPI,
                    TraceEventType.Information, "AlarmClientAdaptor"),
                    FormattedMethodName("LegacyAdaptor::AlarmCountFactoryCreate"),
                    FormatHelper.Create(" filter=({0}:{1}) identity={2}, equipment={3}",
                        filter.Type, filter.RowFiltersAsString, identity, equipment));

                // Cannot add duplicates, they just haven't been tested and perhaps
                // identity has to be unique.
                if (m_alarmCountManager.LocateByIdentity(identity) != null)
                {
                    GC.KeepAlive(this);
                    return null;
                }

                var newID = AlarmCountNextID();
                // -1 means no count ID could be allocated. This path returns before the area
                // filter is touched and without GC.KeepAlive.
                if (newID == -1)
                {
                    return null;
                }

                // The user's default area filter is applied synchronously before the count is
                // built, so the first count reflects the area restriction.
                var areaFilterTask = filter.SetAreaFilterAsString(GetDefaultUserAreaFilterString());
                if (null != areaFilterTask)
                {
                    areaFilterTask.Execute();
                }

                var alarmCount = new LegacyAdaptorAlarmCount(this,
                                                             equipment,
                                                             filter,
                                                             identity,
                                                             newID,
                                                             countType);
                if (alarmCount != null)
                {
                    // The ID index is filled only if the manager accepted the count. A rejected
                    // count is still returned to the caller, but it cannot be found by ID.
                    if(m_alarmCountManager.Add(alarmCount))
                    {
                        m_countSessionsByID.Add(newID, alarmCount as LegacyAdaptorAlarmCount);
                    }
                } 
                GC.KeepAlive(this);
                return alarmCount;
            }

            GC.KeepAlive(this);
            return null;
        }

        /// <summary>
        /// Create a new alarm count.
        /// </summary>
        /// <remarks>
        /// There which know only history but not current and vice versa.
        /// Rather than spend more time on it we will make it to be a superset,
        /// by always creating base current alarms and base history alarms.
        /// </remarks>
        public int AlarmCountCreate(short type, string equipment, string filterString, string fields,
            string orderKeys, string clusterNames, int iKeepAliveMilliseconds, AlarmCountType countType)
        {                        
            // Open the default user area filter so we can create the filter immediately for default alarm filter as we create it.
            LegacyAdaptorAlarmCount defaultFilterAlarmCount = null;
            // With equipment given, the count for the default area (empty equipment) is created or
            // reused first. The equipment count can then clone that filter rather than build a new
            // one.
            bool hasEquipment = !String.IsNullOrEmpty(equipment);
            if (hasEquipment)
            {
                // Openning area filter with no equipment will open a default area filter.
                AlarmCountCreate(type, string.Empty, filterString, fields, orderKeys, clusterNames,
                                 iKeepAliveMilliseconds, countType);
            }

            FilterType filterType = DisplayTypeToFilterType((AlarmDisplayType)type);

            // See if we have this filter already for us to expand on.
            IAlarmFilter filter = null;
            String newIdentity = null;
            String userAreaIdentity = null;
            if(hasEquipment)
            {
                defaultFilterAlarmCount = GetAlarmCount(
                    string.Empty, filterString, filterType, countType, ref newIdentity, 
                                    ref userAreaIdentity, null, ref filter);
            }
            

            //defaultFilterAlarmCount is for default filter, which for the same alarm filter definition
            //are same, except the area filter.
            if (defaultFilterAlarmCount != null)
            {
                // KeepAlive only ever grows. A caller asking for a shorter keep-alive never
                // shortens a session that another caller needs longer.
                if (iKeepAliveMilliseconds > defaultFilterAlarmCount.KeepAlive)
                {
                    defaultFilterAlarmCount.KeepAlive = iKeepAliveMilliseconds;
                }
                defaultFilterAlarmCount.UpdateAccessTime();
            }

            // This is if the equipment is specified, otherwise an existing filter is referenced for the area
            // that it belongs to.
            LegacyAdaptorAlarmCount alarmCount = GetAlarmCount(equipment, 
                filterString, filterType, countType, ref newIdentity, ref userAreaIdentity, filter, ref filter);
            if (alarmCount != null)
            {
                if (iKeepAliveMilliseconds > alarmCount.KeepAlive)
                {
                    alarmCount.KeepAlive = iKeepAliveMilliseconds;
                }
                int result = alarmCount.ID;
                GC.KeepAlive(this);
                return result;
            }

            // Do we already have this filter somewhere else where we can
            // make a clone and then replace the new filter with.
            if (filter == null)
            {
                if (defaultFilterAlarmCount != null)
                {
                    filter = defaultFilterAlarmCount.GetAlarmFilter();
                }
                else
                {
                    // Create the filter appropriate based on the old parameters
                    // passed to the filter.
                    if (String.IsNullOrEmpty(fields))
                    {
                        fields = String.Join(",", 
                            AlarmFilterConstants.PrimaryKeysByType[filterType].Select(
                                DataAccessFilterEngineHelper.AlarmFieldToName));
                    }
                    filter = this.AlarmCreateFilter(filterType, filterString, fields, orderKeys,
                        clusterNames, false);
                }
            }

            // This hands off to the overload taking a filter, which creates and registers the
            // count and returns its ID.
            return AlarmCountCreate(equipment, 
                                    filter, 
                                    iKeepAliveMilliseconds, 
                                    newIdentity, 
                                    userAreaIdentity, 
                                    countType);
        }

        /// <summary>
        /// Reads the count of the alarm count, this is normally as readied after being blocked.
        /// </summary>
        public int AlarmCountReadAn(Int16 viewHandle, ref bool bReady)
        {
            // bReady starts as true, so an unknown view handle reports ready with a count of -1.
            bReady = true;
            int iCount = -1;
            IAlarmView view = GetView(viewHandle);
            if (null != view)
            {
                iCount = view.GetAvailableRecords(ref bReady);
            }
            LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingMask.LegacyAPIVerbose, 
                TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::AlarmCountReadAn"),
                FormatHelper.Create(" hView={0} bReady={1} iCount={2}",
                viewHandle,
                bReady,
                iCount));
            GC.KeepAlive(this);
            return iCount;
        }      

        /// <summary>
        /// AlarmCountBlock(int nCountID, short hCode)
        /// This method blocks a code call and registers it to be called back when the data is
        /// available.
        /// </summary>
        public void AlarmCountBlock(int nCountID, short hCode)
        {
            LegacyAdaptorAlarmCount session = null;
            // If the session count was not found assume that it was timed out and was discarded.
            if (TryGetByID(nCountID, ref session))
            {
                if (m_blockedCicode == null)
                {
                    m_blockedCicode = new Dictionary<LegacyAdaptorAlarmCount, List<Int16>>();
                }

                if (!m_blockedCicode.ContainsKey(session))
                {
                    m_blockedCicode.Add(session, new List<Int16>());
                }

                // The same code can be added more than once. Each entry gets its own callback when
                // the count is unblocked.
                m_blockedCicode[session].Add(hCode);

                LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingMask.LegacyAPI, TraceEventType.Information,
                    "AlarmClientAdaptor"),
                    FormattedMethodName("LegacyAdaptor::AlarmCountBlock"),
                    FormatHelper.Create(" nCountID={0} hCode={1} Identity={2}",
                        nCountID,                        
                        hCode,
                        session.Identity));
            }
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// alarmCount have been updated, trigger alarm count unblocked event to description thread, which will
        /// convert the alarmCount data into the legacy format.
        /// </summary>
        public void AlarmCountUnblock(LegacyAdaptorAlarmCount alarmCount)
        {
            // The ID lookup must resolve to this exact instance, not just an instance with the
            // same ID. That way a stale count object whose ID was reused cannot fire callbacks
            // that belong to the current session.
            if (m_countSessionsByID != null && m_countSessionsByID.ContainsKey(alarmCount.ID) &&
                m_countSessionsByID[alarmCount.ID] == alarmCount /*Make sure the alarm count isn't stale stuff*/)
            {
                var blockedCodes = this.m_blockedCicode;
                // alarmCount is checked for null only here, after alarmCount.ID has already been
                // read in the condition above.
                if (blockedCodes != null && alarmCount != null)
                {
                    List<short> codesList = null;
                    if (blockedCodes.TryGetValue(alarmCount, out codesList))
                    {
                        // If nothing is subscribed to the event, the blocked codes are still
                        // removed below. Those callers are dropped, not kept for a later update.
                        if (AlarmCountUnblockedEvent != null)
                        {
                            foreach (var blockedCicode in codesList)
                            {
                                var result = alarmCount.Results;
                                LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingMask.LegacyAPI,
                                    TraceEventType.Information, "AlarmClientAdaptor"),
                                    FormattedMethodName("LegacyAdaptor::AlarmCountUnblock"),
                                    FormatHelper.Create(" blockedCicode={0} RecordCount={1} CountState={2} Identity={3}",
                                        blockedCicode,
                                        result.RecordCount,
                                        result.CountState,
                                        alarmCount.Identity));

                                //Force the session to update time.
                                alarmCount.UpdateAccessTime();
                                AlarmCountUnblockedEvent(blockedCicode, result, alarmCount.CountType);
                            }
                        }
                        // This removes all blocked codes for the session, so every AlarmCountBlock
                        // call is answered at most once.
                        m_blockedCicode.Remove(alarmCount);
                    }
                }
            }
            GC.KeepAlive(this);
        }

        public void AlarmCountDiscard(LegacyAdaptorAlarmCount alarmCount)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingMask.LegacyAPI,
                TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::AlarmCountDiscard"),
                FormatHelper.Create(" alarmCount={0} {1}",
                    alarmCount.ID,
                    alarmCount.Identity));

            // Drop any blocked Cicode
            this.AlarmCountUnblock(alarmCount);

            // Relesae the items
            if (m_countSessionsByID != null && m_countSessionsByID.Remove(alarmCount.ID))
            {
                if (m_alarmCountManager != null)
                {
                    m_alarmCountManager.Remove(alarmCount);
                }
                var release = alarmCount.Release();
                if (release != null)
                {
                    release.Enqueue();
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Garbage collects the alarm sessions.
        /// </summary>
        /// <returns>True if collection was successful.</returns>
        public bool GarbageCollect()
        {
            // The current time is read once, so every session in this pass is judged against the
            // same moment.
            Int64 nCurrentTime = GetSystemTimeAsInt64();

            if (m_countSessionsByID != null)
            {
                // Storage area for all items to queue for delete.
                var itemsForDelete = new List<LegacyAdaptorAlarmCount>(new List<LegacyAdaptorAlarmCount>());

                foreach (var alarmCount in m_countSessionsByID.Values)
                {
                    if (alarmCount != null)
                    {
                        var blockedCodes = this.m_blockedCicode;
                        // If there are blocked codes don't bother removing it.
                        int ignoreBlocks = (blockedCodes != null && blockedCodes.ContainsKey(alarmCount)) ? 1 : 0;
                        if (ignoreBlocks == 0 && alarmCount.IsExpired(nCurrentTime))
                        {
                            // Put the item for delete.
                            itemsForDelete.Add(alarmCount);
                        }
                    }
                }

                //NOTE: This is to avoid reentrance.
                foreach (var alarmCount in itemsForDelete)
                {
                    this.AlarmCountDiscard(alarmCount);
                }
            }

            // This always returns true, including when there are no sessions to examine.
            return true;
        }
    }
}
