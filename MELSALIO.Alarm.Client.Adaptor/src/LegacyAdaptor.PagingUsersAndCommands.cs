/*
 * Lets callers work on alarm views, user sessions and alarm commands through short view handles
 * and plain parameters. The paging members resolve a handle with GetView and cast the view to
 * IBrowseResults. They either read its page state or enqueue a page-loading task, returning -1
 * when the handle or task is missing, 0 once a task is enqueued, and 412 when a requested page is
 * out of range. The user members count references on sessions from GetUserSession, so a session is
 * released only after its last logout, and they keep m_userSession and m_eventQueueManager
 * pointing at the same current session. The command members turn a tag, a row range or a category
 * or priority list into calls to CommandByFilter, CommandRows or CommandContext.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

using Torleren.PelnoVik.Language;
using Torleren.PelnoVik.User;

using MELTALIX.ManagedUtilCommon;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;

using JaldeMex.AlmCommon;
using JaldeMex.Alarm.Common;
using JaldeMex.Alarm.Client.Model;
using JaldeMex.Alarm.Client.Model.Interfaces;
using JaldeMex.Alarm.Client.Connection;
using System.Runtime.ExceptionServices;
using Torleren.Platform.Data.Utility;
using JaldeMex.Alarm.Client.Model.Command;
using JaldeMex.Alarm.Client.Model.Services.Messages;

namespace JaldeMex.Alarm.Client.Adaptor
{    
    /// <summary>
    /// Wrapper class to extend Kernel object for Alarm Client.
    /// </summary>
    public partial class LegacyAdaptor : System.IDisposable
    {
        #region Exported Methods
        #region PAGE PROPERTIES

        /// <summary>
        /// Returns the record count of the view's browse results, or -1 when the handle matches no
        /// view.
        /// </summary>
        public int TotalNumberOfRecords(System.Int16 hView)
        {           
            // Every page property starts the same way: resolve the handle, then check whether the
            // view supports IBrowseResults.
            IAlarmView view = GetView(hView);
            if (!ReferenceEquals(view, null))
            {
                IBrowseResults viewModel = view as IBrowseResults;
                if (!ReferenceEquals(viewModel, null))
                {
                    int numeffectiveTotalNumber = (int)viewModel.TotalNumberOfRecords;
                    GC.KeepAlive(this);
                    return numeffectiveTotalNumber;
                }

                GC.KeepAlive(this);
                // Views without IBrowseResults have no paging model, so the count comes from
                // GetNoRecords instead.
                return GetNoRecords(hView);
            }

            return -1;
        }

        /// <summary>
        /// Views without browse results count as a single page, so this returns 1 for them and -1
        /// for an unknown handle.
        /// </summary>
        public int TotalPages(System.Int16 hView)
        {
            IAlarmView view = GetView(hView);
            if (!ReferenceEquals(view, null))
            {
                IBrowseResults viewModel = view as IBrowseResults;
                if (!ReferenceEquals(viewModel, null))
                {
                    int numeffectivePageNumber = viewModel.TotalPages;
                    GC.KeepAlive(this);
                    return numeffectivePageNumber;
                }

                GC.KeepAlive(this);
                return 1;
            }
            
            return -1;
        }

        /// <summary>
        /// Page indexes are zero-based: a non-browse view reports 0, and an unknown handle reports
        /// -1, which IsFirstPage and IsLastPage also see.
        /// </summary>
        public int PageIndex(System.Int16 hView)
        {
            IAlarmView view = GetView(hView);
            if (!ReferenceEquals(view, null))
            {
                IBrowseResults viewModel = view as IBrowseResults;
                if (!ReferenceEquals(viewModel, null))
                {
                    int numeffectivePageNumber = viewModel.PageIndex;
                    GC.KeepAlive(this);
                    return numeffectivePageNumber;
                }

                GC.KeepAlive(this);
                return 0;
            }

            return -1;
        }

        #endregion PAGE PROPERTIES
        #region PAGE METHODS
        /// <summary>
        /// Moves a browse view forward one page and returns -1, 0 or 412 as set below.
        /// </summary>
        public System.Int16 PageNext(System.Int16 hView)
        {
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                    FormattedMethodName("LegacyAdaptor::PageNext"),
                    FormatHelper.Create(" ViewHandle={0}", hView)
                );
            }
            // Stays -1 when the view is unknown, is not a browse view, or gives no task.
            System.Int16 rtnVal = -1;
            IAlarmView view = GetView(hView);
            if (!ReferenceEquals(view, null))
            {
                IBrowseResults viewModel = view as IBrowseResults;
                if (!ReferenceEquals(viewModel, null))
                {
                    // With TotalPages 5, indexes 0 to 3 load the next page, while index 4 is
                    // already the last and gets 412. With TotalPages 0 the test is 0 < -1, which
                    // is false, so it also gets 412.
                    if (viewModel.PageIndex < viewModel.TotalPages - 1)
                    {
                        ITask task = viewModel.LoadNextPage();
                        if (!ReferenceEquals(task, null))
                        {
                            // The task is only enqueued, so a return of 0 means the load was
                            // requested, not that the page has changed yet.
                            task.Enqueue();                            
                            rtnVal = 0;
                        }
                    }
                    else
                    {
                        // Being on the last page is reported as 412, not as -1, so callers can
                        // tell it apart from an unknown view.
                        rtnVal = 412;
                    }
                }
            }

            GC.KeepAlive(this);
            return rtnVal;
        }

        /// <summary>
        /// Mirrors PageNext: -1 for an unknown view or a missing task, 0 once the task is enqueued,
        /// and 412 at the first page.
        /// </summary>
        public System.Int16 PagePrevious(System.Int16 hView)
        {
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                    FormattedMethodName("LegacyAdaptor::PagePrevious"),
                    FormatHelper.Create(" ViewHandle={0}", hView)
                );
            }
            System.Int16 rtnVal = -1;
            IAlarmView view = GetView(hView);
            if (!ReferenceEquals(view, null))
            {
                IBrowseResults viewModel = view as IBrowseResults;
                if (!ReferenceEquals(viewModel, null))
                {
                    // Index 0 is the first page, so only indexes above 0 can step back, for
                    // example from 3 to 2.
                    if (viewModel.PageIndex > 0)
                    {
                        ITask task = viewModel.LoadPreviousPage();
                        if (!ReferenceEquals(task, null))
                        {
                            task.Enqueue();
                            rtnVal = 0;
                        }
                    }
                    else
                    {
                        rtnVal = 412;
                    }
                }
            }

            GC.KeepAlive(this);
            return rtnVal;
        }

        /// <summary>
        /// Has no boundary check: the first page is requested even when the view is already on it,
        /// so this never returns 412.
        /// </summary>
        public System.Int16 PageFirst(System.Int16 hView)
        {
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"), 
                    FormattedMethodName("LegacyAdaptor::PageFirst"),
                    FormatHelper.Create(" ViewHandle={0}", hView)
                );

            }
            System.Int16 rtnVal = -1;
            IAlarmView view = GetView(hView);
            if (!ReferenceEquals(view, null))
            {
                IBrowseResults viewModel = view as IBrowseResults;
                if (!ReferenceEquals(viewModel, null))
                {
                    // Like the other navigation tasks, this is enqueued and not waited on.
                    ITask task = viewModel.LoadFirstPage();
                    if (!ReferenceEquals(task, null))
                    {
                        task.Enqueue();                        
                        rtnVal = 0;
                    }
                }
            }

            GC.KeepAlive(this);
            return rtnVal;
        }

        /// <summary>
        /// Like PageFirst, this always requests a load and never returns 412, even when the view is
        /// already on the last page.
        /// </summary>
        public System.Int16 PageLast(System.Int16 hView)
        {
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"), 
                    FormattedMethodName("LegacyAdaptor::PageLast"),
                    FormatHelper.Create(" ViewHandle={0}", hView)
                );

            }
            System.Int16 rtnVal = -1;
            IAlarmView view = GetView( hView );
            if ( !ReferenceEquals(view, null) )
            {
                IBrowseResults viewModel = view as IBrowseResults;
                if ( !ReferenceEquals(viewModel, null) )
                {
                    // Only a non-null task counts as success; a null task leaves the result at -1.
                    ITask task = viewModel.LoadLastPage();
                    if ( !ReferenceEquals(task, null) )
                    {
                        task.Enqueue();
                        rtnVal = 0;
                    }
                }
            }

            GC.KeepAlive( this );
            return rtnVal;
        }

        /// <summary>
        /// Jumps to the zero-based page num and returns -1, 0 or 412 the same way PageNext does.
        /// </summary>
        public System.Int16 Page(System.Int16 hView, System.Int32 num)
        {
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"), 
                    FormattedMethodName("LegacyAdaptor::Page"),
                    FormatHelper.Create(" ViewHandle={0}, PageNumber={1}", hView, num)
                );

            }
            System.Int16 rtnVal = -1;
            IAlarmView view = GetView( hView );
            if ( !ReferenceEquals(view, null) )
            {
                IBrowseResults viewModel = view as IBrowseResults;
                if ( !ReferenceEquals(viewModel, null) )
                {
                    // Only numbers from 0 to TotalPages - 1 are accepted. With 5
                    // pages that is 0 to 4; anything else returns 412.
                    if (num >= 0 && num < viewModel.TotalPages)
                    {
                        // num is passed on unchanged, so page 0 is the first page and page
                        // TotalPages - 1 is the last.
                        ITask task = viewModel.ChangePage(num);
                        if(!ReferenceEquals(task, null))
                        {
                            task.Enqueue();
                            rtnVal = 0;
                        }
                    }
                    else
                    {
                        rtnVal = 412;
                    }
                }
            }

            GC.KeepAlive( this );
            return rtnVal;
        }

        /// <summary>
        /// Any index below 1 counts as first, so index 0 gives true, and so does the -1 of an
        /// unknown handle.
        /// </summary>
        public bool IsFirstPage(System.Int16 hView)
        {
            return ((PageIndex(hView) < 1) ? true : false);
        }

        /// <summary>
        /// Compares the index with the last zero-based page. With 5 pages and index 4 it gives
        /// true. A non-browse view gives 0 == 1 - 1, which is true, and an unknown handle gives -1
        /// == -2, which is false.
        /// </summary>
        public bool IsLastPage(System.Int16 hView)
        {
            return ((PageIndex(hView) == TotalPages(hView) - 1) ? true : false);
        }
        #endregion PAGE METHODS

        #region //SESSION DESTROY
        /// <summary>
        /// Records that sessionHandle belongs to the set kept for condition in
        /// m_alarmBrowseSessionsDestroyOnCondition. A handle of -1 or a null condition is ignored.
        /// </summary>
        public void AlarmBrowseSessionDestroyOn(int sessionHandle, Tuple<short, short> condition)
        {
            if (-1 != sessionHandle && null != condition)
            {
                // The set for a condition is created the first time that condition is seen. Tuple
                // compares by value, so two separate tuples of (2, 5) find the same set.
                if (!this.m_alarmBrowseSessionsDestroyOnCondition.ContainsKey(condition))
                {
                    this.m_alarmBrowseSessionsDestroyOnCondition.Add(condition, new HashSet<int>());
                }
                // The value is a HashSet, so registering the same handle twice under one condition
                // keeps a single entry.
                this.m_alarmBrowseSessionsDestroyOnCondition[condition].Add(sessionHandle);
            }

            GC.KeepAlive(this);
        }
        #endregion //SESSION DESTROY

        /// <summary>
        /// Set runtime get Array of 0/1-flag for different category membership of user.
        /// </summary>
        /// <param name="callback"></param>
        public static void SetRuntimeCallbackForGetDefaultUserArea(RuntimeCallbackForGetBooleanArray callback)
        {
            // The callback is kept in a static field, so it is shared by every adaptor instance,
            // and each call replaces the callback set before.
            m_AlarmClientGetDefaultUserArea = callback;
        }

        #region UserManager Methods

        /// <summary>
        /// Log the user on to the User Managers.
        /// </summary>
        /// <param name="user">user.</param>
        /// <param name="isClient">Is it the client.</param>
        /// <returns>Task performing the login.</returns>
        public ITask LoginUser( TorlerenUser user, bool isClient )
        {
            // Checks the user before the logging call below reads user.UserName.
            if (user == null)
            {
                throw new ArgumentNullException("User can not be null");
            }

            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"), 
                    FormattedMethodName("LegacyAdaptor::LoginUser"),
                    FormatHelper.Create(" userName={0}", user.UserName)
                );
            }
            // Each successful login adds one reference to the session. LogoutUser removes one per
            // call and tears the session down only when none are left.
            IUserConnectionSessionProxy session = GetUserSession(user, isClient);
            session.AddReference();

            // The login task is returned without being enqueued or executed here, so the caller
            // must run it.
            ITask<int> task = session.LogIn(user, 0, isClient, null);

            GC.KeepAlive(this);
            return task;
        }

        /// <summary>
        /// Log this user of the Alarm Server.
        /// </summary>
        /// <param name="user">user.</param>
        /// <returns>True if the user session was released, otherwise false.</returns>
        public bool LogoutUser(TorlerenUser user)
        {
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"), 
                    FormattedMethodName("LegacyAdaptor::LogoutUser" )
                );

            }
            // Looks up an existing session only, without creating one. If none is found the method
            // logs an error and returns false.
            IUserConnectionSessionProxy session = FindUserSession(user);
            if (ReferenceEquals(session, null))
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Error, "AlarmClientAdaptor"), 
                    FormattedMethodName("LegacyAdaptor::LogoutUser"),
                    FormatHelper.Create(" Cannot find user session {0}", user.UserName)
                );

                GC.KeepAlive(this);
                return false;
            }

            int remainingRefCount;
            // The reference is dropped and a logout is enqueued on every call, even while other
            // references still hold the session open.
            remainingRefCount = session.RemoveReference();
            ITask task = session.LogOut(0, false, null);
            if (!ReferenceEquals(task, null))
            {
                task.Enqueue();
            }
            // Other logins still hold the session. For a user logged in twice, the first logout
            // returns false with one reference left, and the second reaches the teardown below and
            // returns true.
            if(remainingRefCount > 0)
            {
                GC.KeepAlive(this);
                return false;
            }

            // At the last reference the handler is unregistered, then the event queue manager
            // closes the session, then Release is enqueued, then the user is removed from
            // m_userSessions.
            session.ConnectionStatusChanged.Unregister(this.OnConnectionStatusEvent);
            m_eventQueueManager.CloseUserSession(session);
            task = session.Release();
            if (!ReferenceEquals(task, null))
            {
                task.Enqueue();
            }

            // The null-conditional operator skips the removal when m_userSessions is not set.
            this.m_userSessions?.Remove(user);

            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// Set the session of the given user as the current session.
        /// </summary>
        /// <param name="user">User that is set as current.</param>
        /// <param name="isClient">Is it the client.</param>
        public void SetCurrentUser( TorlerenUser user, bool isClient )
        {
            // Unlike LoginUser, this takes no reference on the session, so making a user current
            // does not keep that session alive through a logout.
            IUserConnectionSessionProxy userSession = GetUserSession(user, isClient);

            // The adaptor and the event queue manager are given the same session, so both work
            // with the current user.
            m_userSession = userSession;
            m_eventQueueManager.UserSession = userSession;
            
            GC.KeepAlive(this);
            return;
        }

        public void SetCurrentUserIgnoreIsClient(TorlerenUser user)
        {
            // Same as SetCurrentUser, except the session comes from GetUserSessionIgnoreIsClient,
            // which takes no isClient flag.
            IUserConnectionSessionProxy userSession = GetUserSessionIgnoreIsClient(user);

            m_userSession = userSession;
            m_eventQueueManager.UserSession = userSession;

            GC.KeepAlive(this);
            return;
        }

        /// <summary>
        /// Update the Context definitions and trigger refresh for the current user if necessary
        /// </summary>
        public void SetCurrentAsLocalUser(TorlerenUser localUser, bool isClient)
        {
            // The view sessions are refreshed only when the session object changes. Calling this
            // again for the same session does nothing after the first time.
            SetCurrentUser(localUser, isClient);
            // Compares object references, not user names, so a different session object for the
            // same user still counts as a change.
            if (!ReferenceEquals(m_userSession, m_lastLocalUserSession))
            {
                UpdateUserContexts();
                m_lastLocalUserSession = m_userSession;
            }
        }


        /// <summary>
        /// Moves every DATA view whose session user differs from the current user over to the
        /// current session, then calls AlarmCountFlush.
        /// </summary>
        public void UpdateUserContexts()
        {
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"), 
                    FormattedMethodName("LegacyAdaptor::UpdateUserContexts" )
                );
            }
            // With no current session the view loop is skipped, but AlarmCountFlush at the end
            // still runs.
            if (m_userSession != null)
            {
                // Handles are stored as int but views are looked up by short, so each handle is
                // cast before Find.
                foreach (int handle in m_alarmViews.Handles)
                {
                    short hView = (short)handle;
                    IAlarmView view = m_alarmViews.Find(hView);
                    if (null != view && view.ViewType == AlarmViewType.DATA)
                    {
                        // User names are compared ignoring case, so "Operator" and "operator" with
                        // the same LocaleId keep the view's session. A different LocaleId alone is
                        // enough to switch it.
                        if ((string.Compare(view.Session.User.UserName, m_userSession.User.UserName, true) != 0) ||
                            (view.Session.User.LocaleId != m_userSession.User.LocaleId))
                        {
                            view.Session = m_userSession;
                        }
                    }
                }
            }
            // Runs after the loop whether or not any view changed.
            AlarmCountFlush();
        }



        /// <summary>
        /// Called by the transfer layer to determine the User locale.  This needs to be the same
        /// locale that the local adaptor is using for display.
        /// </summary>
        /// <returns>LCID</returns>
        public int GetUserLocaleId()
        {
            // Reads the field once into a local, so the null check and the LocaleId read use the
            // same session even if m_userSession is replaced meanwhile.
            IUserConnectionSessionProxy session = m_userSession;
            if (!ReferenceEquals(session, null))
            {
                int userLocaleId = session.LocaleId;
                GC.KeepAlive(this);
                return userLocaleId;
            }

            GC.KeepAlive(this);
            // Without a current session the locale falls back to 1033.
            return 1033;
        }

        /// <summary>
        /// Call this when the Actsrv notifies the Client that user area has been changed
        /// and the exception and summary counts need updated.
        /// </summary>
        public void NotifyUserAreaChanged()
        {
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"), 
                    FormattedMethodName("LegacyAdaptor::NotifyUserAreaChanged")
                );
            }
            short hView;
            // The area filter is built from the default user area array before the session check,
            // so it is computed even when no view gets updated.
            string areaFilterString = TranslateArrayToFilterString(GetDefaultUserAreaArray(), "AREA");
            if (m_userSession != null)
            {
                foreach (int handle in m_alarmViews.Handles)
                {
                    hView = (short)handle;
                    IAlarmView view = m_alarmViews.Find(hView);
                    if (null != view && view.ViewType == AlarmViewType.DATA)
                    {
                        // Only DATA views get the new area filter. Their tasks are run with
                        // Execute, unlike the paging tasks, which are only enqueued.
                        ITask task = view.Filter.SetAreaFilterAsString(areaFilterString);
                        if (!ReferenceEquals(task, null))
                        {
                            //area filter change will trigger refresh
                            task.Execute();
                        }
                    }
                }
            }
            // Runs whether or not there was a session or any DATA view.
            AlarmCountFlush();
        }
        #endregion UserManager Methods

        #region SalveAlarm
        /// <summary>
        /// Performs an acknowledge operation on the specified alarm
        /// </summary>
        /// <param name="sCluster">Cluster name</param>
        /// <param name="sTag">Tag name</param>
        /// <param name="hCommandCode">Command code</param>
        /// <returns>True if succeeded otherwise false</returns>
        public bool AcknowledgeTag(string sCluster, string sTag, short hCommandCode)
        {
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"), 
                    FormattedMethodName("LegacyAdaptor::AcknowledgeTag"),
                    FormatHelper.Create(" sCluster={0} sTag={1}", sCluster, sTag)
                );

            }
            bool returnValue = false;
            // The target alarm is chosen by a filter string "TAG=" plus the tag name. A null tag
            // gives "TAG=", because concatenation treats null as empty.
            string tagFilterString = "TAG" + "=" + sTag;

            // Acknowledge needs no extra data, so the numeric slot gets 0 and the comment slot
            // gets null.
            returnValue = this.CommandByFilter(AlarmCommandType.ACKNOWLEDGE, sCluster, tagFilterString, hCommandCode, 0, null);
            GC.KeepAlive(this);
            return returnValue;
        }
        /// <summary>
        /// Performs a disable operation on the specified alarm. 
        /// Should only disable alarms in Client or View of type Data.
        /// </summary>
        /// <param name="sCluster">Cluster name</param>
        /// <param name="sTag">Tag name</param>
        /// <param name="nEndTime">Disable period end date</param>
        /// <param name="sComment">Comment used for disabling</param>
        /// <param name="hCommandCode">Command code</param>
        /// <returns>True if succeeded otherwise false</returns>
        public bool DisableTag(string sCluster, string sTag, int nEndTime, string sComment, short hCommandCode)
        {
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                    FormattedMethodName("LegacyAdaptor::DisableTag"),
                    FormatHelper.Create(" sCluster={0} sTag={1} nEndTime={2} sComment={3}", sCluster, sTag, nEndTime, sComment)
                );
            }

            // Uses the same TAG filter form as AcknowledgeTag.
            string tagFilterString = "TAG" + "=" + sTag;

            // For disable, the numeric slot of CommandByFilter carries the end time nEndTime and
            // the comment slot carries sComment.
            bool returnValue = this.CommandByFilter(AlarmCommandType.DISABLE, sCluster, tagFilterString, hCommandCode, nEndTime, sComment);

            GC.KeepAlive(this);
            return returnValue;
        }
        /// <summary>
        /// Performs an enable operation on the specified alarm. 
        /// It should only enable alarms in Client or View of type Data.
        /// </summary>
        /// <param name="sCluster">Cluster name</param>
        /// <param name="sTag">Tag name</param>
        /// <param name="hCommandCode">Command code</param>
        /// <param name="acknowledgeMode">Acknowledge Mode</param>
        /// <returns>True if succeeded otherwise false</returns>
        public bool EnableTag(string sCluster, string sTag, int acknowledgeMode, short hCommandCode)
        {
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                    FormattedMethodName("LegacyAdaptor::EnableTag"),
                    FormatHelper.Create(" sCluster={0} sTag={1}", sCluster, sTag)
                );

            }

            string tagFilterString = "TAG" + "=" + sTag;

            // For enable, the same numeric slot carries acknowledgeMode, and no comment is sent.
            bool returnValue = this.CommandByFilter(AlarmCommandType.ENABLE, sCluster, tagFilterString, hCommandCode, acknowledgeMode, null);

            GC.KeepAlive(this);
            return returnValue;
        }
        /// <summary>
        /// Performs an unlatch operation on the specified tag.
        /// </summary>
        /// <param name="sCluster">Cluster name</param>
        /// <param name="sTag">Tag name</param>
        /// <param name="hCommandCode">Command code</param>
        /// <returns>True if succeeded otherwise false</returns>
        public bool UnlatchTag(string sCluster, string sTag, short hCommandCode)
        {
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                    FormattedMethodName("LegacyAdaptor::UnlatchTag"),
                    FormatHelper.Create(" sCluster={0} sTag={1}", sCluster, sTag)
                );
            }
            bool returnValue = false;
            string tagFilterString = "TAG" + "=" + sTag;
            // Unlatch fills the numeric and comment slots with 0 and null, as acknowledge does.
            returnValue = this.CommandByFilter(AlarmCommandType.UNLATCH, sCluster, tagFilterString, hCommandCode, 0, null);
            GC.KeepAlive(this);
            return returnValue;
        }

        /// <summary>
        /// Performs an acknowledge operation on the specified row. This is currently limited/enforced through PageUp, PageDown command function
        /// </summary>
        /// <param name="viewHandle">View handle</param>
        /// <param name="rowNo">Row to acknowledge</param>
        /// <param name="hCommandCode">Command code</param>
        /// <returns>True if succeeded otherwise false</returns>
        public bool AcknowledgeRows(short viewHandle, int rowNo, int count, short hCommandCode)
        {
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                    FormattedMethodName("LegacyAdaptor::AcknowledgeRows"),
                    FormatHelper.Create(" viewHandle={0} rowNo={1} count={2}", viewHandle, rowNo, count)
                );

            }

            GC.KeepAlive( this );
            // Row commands pass the view handle, the starting row and the row count straight to
            // CommandRows, and return its result.
            return CommandRows(viewHandle, rowNo, count, AlarmCommandType.ACKNOWLEDGE, hCommandCode, 0, null);
        }
        /// <summary>
        /// Performs an acknowledge operation on all alarms in the specific category
        /// </summary>
        /// <param name="cluster">Cluster name</param>
        /// <param name="categoryList">Category list</param>        
        /// <param name="hCommandCode">command code</param>
        /// <returns>True if succeeded otherwise false</returns>
        public bool AcknowledgeCategory(string cluster, List<int> categoryList, short hCommandCode)
        {
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                    FormattedMethodName("LegacyAdaptor::AcknowledgeCategory"),
                    FormatHelper.Create(" cluster={0} categoryList={1}",cluster ?? "<nullptr>", (categoryList != null) ? categoryList.ToString(): "nullptr")
                );

            }
            GC.KeepAlive(this);
            // Selects alarms by category through CommandContext. A null cluster is logged as
            // "<nullptr>" but is still passed on as null.
            return CommandContext(AlarmCommandContext.CATEGORY, cluster, categoryList, AlarmCommandType.ACKNOWLEDGE, hCommandCode, 0, null);
        }

        /// <summary>
        /// Performs an acknowledge operation on all alarms in the specific priority
        /// </summary>
        /// <param name="cluster">Cluster name</param>
        /// <param name="priorityList">Priority list</param>
        /// <param name="hCommandCode">command code</param>
        /// <returns>True if succeeded otherwise false</returns>
        public bool AcknowledgePriority(string cluster, List<int> priorityList, short hCommandCode)
        {
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                    FormattedMethodName("LegacyAdaptor::AcknowledgePriority"),
                    FormatHelper.Create(" cluster={0} priorityList={1}", cluster ?? "<nullptr>", (priorityList != null) ? priorityList.ToString() : "nullptr")
                );

            }
            GC.KeepAlive(this);
            // Same as AcknowledgeCategory, except the list is read as priorities, using the
            // PRIORITY context.
            return CommandContext(AlarmCommandContext.PRIORITY, cluster, priorityList, AlarmCommandType.ACKNOWLEDGE, hCommandCode, 0, null);
        }
        /// <summary>
        /// Performs a disable operation on the specified row. This is currently limited/enforced through PageUp, PageDown command function
        /// </summary>
        /// <param name="viewHandle">View Handle</param>
        /// <param name="rowNo">Row to disable</param>
        /// <param name="endTime">Disable End Time</param>
        /// <param name="comment">Comment used for disabling</param>
        /// <param name="hCommandCode">Command code</param>
        /// <returns>True if succeeded otherwise false</returns>
        public bool DisableRows(short viewHandle, int rowNo, int count, int endTime, string comment, short hCommandCode)
        {
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                    FormattedMethodName("LegacyAdaptor::DisableRows"),
                    FormatHelper.Create(" viewHandle={0} rowNo={1} count={2}", viewHandle, rowNo, count)
                );

            }
            GC.KeepAlive(this);
            // The disable end time and comment go in the same slots that CommandByFilter uses for
            // DisableTag.
            return CommandRows(viewHandle, rowNo, count, AlarmCommandType.DISABLE, hCommandCode, endTime, comment);
        }
        /// <summary>
        /// Performs an enable operation on the specified row
        /// </summary>
        /// <param name="viewHandle">View Handle</param>
        /// <param name="rowNo">Row to enable</param>
        /// <param name="acknowledgeMode">Acknowledge Mode</param>
        /// <param name="hCommandCode">Command code</param>
        /// <returns>True if succeeded otherwise false</returns>
        public bool EnableRows(short viewHandle, int rowNo, int count, int acknowledgeMode, short hCommandCode)
        {
            { 
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                    FormattedMethodName("LegacyAdaptor::EnableRows"),
                    FormatHelper.Create(" viewHandle={0} rowNo={1} count={2}", viewHandle, rowNo, count)
                );

            }

            GC.KeepAlive(this);
            // acknowledgeMode goes in the numeric slot, as in EnableTag.
            return CommandRows(viewHandle, rowNo, count, AlarmCommandType.ENABLE, hCommandCode, acknowledgeMode, null);
        }
        /// <summary>
        /// Performs an unlatch operation on the specified row
        /// </summary>
        /// <param name="viewHandle">View Handle</param>
        /// <param name="rowNo">Row to unlatch</param>
        /// <param name="hCommandCode">Command code</param>
        /// <returns>True if succeeded otherwise false</returns>
        public bool UnlatchRows(short viewHandle, int rowNo, int count, short hCommandCode)
        {
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                    FormattedMethodName("LegacyAdaptor::UnlatchRows"),
                    FormatHelper.Create(" viewHandle={0} rowNo={1} count={2}", viewHandle, rowNo, count)
                );

            }
            GC.KeepAlive(this);
            // Unlatch sends 0 and null in the extra slots, as UnlatchTag does.
            return CommandRows(viewHandle, rowNo, count, AlarmCommandType.UNLATCH, hCommandCode, 0, null);
        }

        /// <summary>
        /// Performs an disable operation on all alarms in the specific category
        /// </summary>
        /// <param name="cluster">Cluster name</param>
        /// <param name="categoryList">Category list</param>
        /// <param name="hCommandCode">command code</param>
        /// <returns>True if succeeded otherwise false</returns>
        public bool DisableCategory(string cluster, List<int> categoryList, int endTime, string comment, short hCommandCode)
        {
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                    FormattedMethodName("LegacyAdaptor::DisableCategory"),
                    FormatHelper.Create(" cluster={0} categoryList={1}", cluster ?? "<nullptr>", (categoryList != null) ? categoryList.ToString() : "nullptr")
                );

            }
            GC.KeepAlive(this);
            // Combines the CATEGORY context with DISABLE, passing endTime and comment in the slots
            // DisableRows uses.
            return CommandContext(AlarmCommandContext.CATEGORY, cluster, categoryList, AlarmCommandType.DISABLE, hCommandCode, endTime, comment);
        }

        #endregion
        #endregion Exported Methods
    }
}
