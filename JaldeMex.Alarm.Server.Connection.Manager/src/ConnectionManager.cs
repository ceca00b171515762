/*
 * Each public entry point checks _isValid, logs, and wraps its work in a task built on the
 * sequential queue. The work itself lives in private enumerator methods that yield child tasks and
 * recheck _isValid after each one, stopping once Release has run. Login finds or creates the
 * user's session and then logs the user in; logout removes and releases the session once no logins
 * remain on it. A configuration update stores the configuration, passes DB client log settings to
 * the native methods and sends the configuration to every active session. Release marks the
 * manager invalid first, then empties the map and releases each session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Collections;
using Torleren.PelnoVik.User;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Server.Model.Interfaces;
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    /// <summary>
    /// Keeps one session per logged-in user, keyed by TorlerenUser. Every change to the session map
    /// runs as a step on the sequential completion queue, so logins, logouts and configuration
    /// updates are applied one after another.
    /// </summary>
    public class ConnectionManager : BaseReleasable, IConnectionManager
    {
        public const string GuestUser = "GUEST";

        /// <summary>
        /// The last configuration stored by UpdateConfigurationTasks. New sessions are initialised
        /// with it, so a login that runs before any configuration task passes null to the session's
        /// Initialize.
        /// </summary>
        private IAlarmModelConfiguration _configuration;
        /// <summary>
        /// Pairs each user's session with the CultureInfo built from that user's LocaleId when the
        /// session was created. Lookups depend on TorlerenUser equality and hashing.
        /// </summary>
        private readonly Dictionary<TorlerenUser, Tuple<CultureInfo, IUserConnectionSession>> _activeSessions; 

        private readonly ITaskQueue _taskQueue;
        private readonly IDbClientNativeMethods _nativeMethods;
        private readonly IUserConnectionSessionFactory _sessionFactory;
        /// <summary>
        /// Wraps _taskQueue under a name built from that queue's name, "_SEQ" and this instance's
        /// hash code.
        /// </summary>
        private readonly ITaskQueue _sequentialCompletionTaskQueue;

        public ConnectionManager(ITaskQueue taskQueue, IUserConnectionSessionFactory sessionFactory, IDbClientNativeMethods nativeMethods, int maxAlarmObjectIdsPrefiltered)
            : base(true)
        {
            _taskQueue = taskQueue;
            _sessionFactory = sessionFactory;
            _nativeMethods = nativeMethods;
            _activeSessions = new Dictionary<TorlerenUser, Tuple<CultureInfo, IUserConnectionSession>>();
            _sequentialCompletionTaskQueue = new SequentialCompletionTaskQueue(taskQueue, taskQueue.Name + "_SEQ" + GetHashCode().ToString());
            // Assigns a static member, so the last ConnectionManager constructed sets the limit
            // for all of them.
            AlarmFilterExtensions.MaximumAlarmObjectIds = maxAlarmObjectIdsPrefiltered;
        }

        public ITask Initialize(IAlarmModelConfiguration configuration)
        {
            // Once Release has run, every public entry point returns null instead of a task, so
            // callers must handle a null task.
            if (!_isValid)
            {
                return null;
            }

            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerComms"), FormattedMethodName("ConnectionManager.Initialize"), LoggedInternals());

            // The task is returned without being enqueued here, and the configuration is stored
            // only when that task runs. Initialize and UpdateConfiguration queue identical work.
            return new IterativeTask(_sequentialCompletionTaskQueue,
                t => UpdateConfigurationTasks(configuration));
        }

        public ITask UpdateConfiguration(IAlarmModelConfiguration configuration)
        {
            if (!_isValid)
            {
                return null;
            }

            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerComms"), FormattedMethodName("ConnectionManager.UpdateConfiguration"), LoggedInternals());

            return new IterativeTask(_sequentialCompletionTaskQueue,
                t => UpdateConfigurationTasks(configuration));
        }

        public ITask<IUserConnectionSession> LoginUser(IDBCredential credentials, TorlerenUser user, BitArray areaBitArray, short hClient, bool isClient, string sUserLocation)
        {
            if (!_isValid)
            {
                return null;
            }

            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerComms"), 
                FormattedMethodName("ConnectionManager.LoginUser"), LoggedInternals(), FormatHelper.Create("UserName = {0}, LocaleId = {1}", user.UserName, user.LocaleId));

            return new IterativeTask<IUserConnectionSession>(_sequentialCompletionTaskQueue, t => LoginUserTasks(credentials, user, areaBitArray, hClient, t, isClient, sUserLocation));
        }

        public ITask UpdateSubscriptions(TorlerenUser user, BitArray areaBitArray)
        {
            if (!_isValid)
            {
                return null;
            }

            // Reads the map directly on the caller's thread rather than through the sequential
            // queue. It returns null when the user has no session.
            var session = FindSession(user);
            return session == null
                ? null
                : session.Item2.UpdateSubscriptions(areaBitArray);
        }

        public ITask<IUserConnectionSession> LogoutUser(TorlerenUser user, short hClient, bool isClient, string sUserLocation)
        {
            if (!_isValid)
            {
                return null;
            }

            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerComms"),
                FormattedMethodName("ConnectionManager.LogoutUser"), LoggedInternals(), FormatHelper.Create("UserName = {0}, LocaleId = {1}", user.UserName, user.LocaleId));

            return new IterativeTask<IUserConnectionSession>(_sequentialCompletionTaskQueue, t => LogoutUserTasks(user, t, hClient, isClient, sUserLocation));
        }

        public virtual ITask<IUserConnectionSession> FindUserSession(TorlerenUser user)
        {
            if (!_isValid)
            {
                return null;
            }

            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerComms"),
                FormattedMethodName("ConnectionManager.FindUser"), LoggedInternals(), FormatHelper.Create("UserName = {0}, LocaleId = {1}", user.UserName, user.LocaleId));

            // The lookup runs as a step on the sequential queue, so it sees the map between the
            // other queued steps. Prop1 is left unassigned if the manager has been released by the
            // time the step runs.
            return new Task<IUserConnectionSession>(_sequentialCompletionTaskQueue,
                t =>
                {
                    if (_isValid)
                    {
                        var session = FindSession(user);
                        t.Prop1 = session == null ? null : session.Item2;
                    }
                });
        }

        public override ITask Release()
        {
            // Release is built on the plain task queue, not the sequential one.
            return new IterativeTask(_taskQueue, Release);
        }

        protected virtual FormatHelper LoggedInternals()
        {
            return FormatHelper.Create(" TaskQueueName={0,-32}", _taskQueue != null ? _taskQueue.Name : "<null>");
        }

        protected FormatHelper FormattedMethodName(string method)
        {
            return FormatHelper.Create("{0,-64}", method);
        }

        private Tuple<CultureInfo, IUserConnectionSession> FindSession(TorlerenUser user)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerComms"),
                FormattedMethodName("ConnectionManager.FindSession"), LoggedInternals(), FormatHelper.Create("UserName = {0}, LocaleId = {1}", user.UserName, user.LocaleId));

            Tuple<CultureInfo, IUserConnectionSession> session;
            // Returns null after Release even if the map still has entries, because _isValid is
            // checked first.
            return _isValid && _activeSessions.TryGetValue(user, out session) ? session : null;
        }

        private IEnumerator<ITask> UpdateConfigurationTasks(IAlarmModelConfiguration configuration)
        {
            if (!_isValid)
            {
                yield break;
            }

            // Stored before anything is yielded, so sessions created later are initialised with it
            // even if this step stops early.
            _configuration = configuration;

            if (_nativeMethods != null && _configuration != null && _configuration.DBClientLogParameters != null)
            {
                // Each log-parameter entry is forwarded to the native methods under its own key
                // before the log file is initialised.
                foreach (var logParams in _configuration.DBClientLogParameters)
                {
                    _nativeMethods.SetLoggingParameters(logParams.Key, logParams.FileBase, logParams.Enabled,
                        logParams.MaxSize, logParams.MaxFiles, logParams.OldFiles);
                }
            }

            if (_nativeMethods != null)
            {
                // Runs whenever native methods exist, even when the configuration or its log
                // parameters are null.
                _nativeMethods.InitDBClientLogFile(null);
            }

            // The sessions are copied first, because the map can change while a yielded task is
            // running.
            var activeSessions = new List<Tuple<CultureInfo, IUserConnectionSession>>(_activeSessions.Values);

            foreach (var session in activeSessions)
            {
                var task = session.Item2.UpdateConfiguration(_configuration);
                if (task != null)
                {
                    yield return task;
                    // If the manager was released while a session's update ran, the remaining
                    // sessions are skipped.
                    if (!_isValid)
                        break;
                }

            }
        }

        private IEnumerator<ITask> LoginUserTasks(IDBCredential credentials, TorlerenUser user, BitArray areaBitArray, short hClient, ITask<IUserConnectionSession> task, bool isClient, string sUserLocation)
        {
            if (!_isValid)
            {
                yield break;
            }

            var session = FindSession(user);

            if (session == null)
            {
                // The session is created as a child task on the plain queue. If creation stops
                // because the manager was released, Prop1 stays null, so LogIn is skipped and the
                // caller receives a null session.
                var createSessionTask = new IterativeTask<Tuple<CultureInfo, IUserConnectionSession>>(_taskQueue, t => CreateSessionTasks(hClient, credentials, user, areaBitArray, t));
                yield return createSessionTask;
                if (!_isValid)
                {
                    yield break;
                }

                session = createSessionTask.Prop1;
            }

            if (session != null)
            {
                // An existing session is reused, so several logins of the same user share one
                // session. LogOut later reports how many logins remain on it.
                var loginTask = session.Item2.LogIn(user, hClient, isClient, sUserLocation);
                yield return loginTask;
                if (!_isValid)
                {
                    yield break;
                }
            }

            task.Prop1 = session == null
                           ? null
                           : session.Item2;
        }

        private IEnumerator<ITask> CreateSessionTasks(short hClient, IDBCredential credential, TorlerenUser user, BitArray areaBitArray, ITask<Tuple<CultureInfo, IUserConnectionSession>> task)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerComms"),
                FormattedMethodName("ConnectionManager.CreateSession"), LoggedInternals(), FormatHelper.Create("UserName = {0}, LocaleId = {1}", user.UserName, user.LocaleId));

            Tuple<CultureInfo, IUserConnectionSession> tuple = null;

            if (_isValid)
            {
                // The session is initialised before it is added to the map, so FindSession never
                // returns one that is still initialising. If Release runs during initialisation,
                // the new session is dropped without being stored.
                var session = _sessionFactory.CreateSession(credential, hClient, user, areaBitArray);

                var initializeTask = session.Initialize(_configuration);
                if (initializeTask != null)
                {
                    yield return initializeTask;
                    if (!_isValid)
                    {
                        yield break;
                    }
                }

                // An unknown locale id makes the CultureInfo constructor throw before the session
                // is stored. The indexer assignment overwrites any entry already held for this
                // user.
                tuple = new Tuple<CultureInfo, IUserConnectionSession>(new CultureInfo(user.LocaleId), session);
                _activeSessions[user] = tuple;
            }

            task.Prop1 = tuple;
        }

        private IEnumerator<ITask> LogoutUserTasks(TorlerenUser user, ITask<IUserConnectionSession> maintask, short hClient, bool isClient, string sUserLocation)
        {
            if (!_isValid)
            {
                yield break;
            }

            var session = FindSession(user);

            if (session != null)
            {
                var logoutTask = session.Item2.LogOut(hClient, isClient, sUserLocation);
                yield return logoutTask;
                if (!_isValid)
                {
                    yield break;
                }

                // The count of logins remaining on the session. Zero or less removes the session
                // from the map.
                var numberSessionsLeft = logoutTask.Prop1;
                if (numberSessionsLeft <= 0)
                {
                    _activeSessions.Remove(user);
                    // The release is enqueued on the plain queue and not waited on, so the logout
                    // finishes without waiting for the disconnect.
                    new IterativeTask(_taskQueue, t => ReleaseSession(session.Item2)).Enqueue();
                }
            }

            // Looked up again so the result is null when the session was just removed, or the
            // still-live session when logins remain.
            var tuple = FindSession(user);
            maintask.Prop1 = tuple == null ? null : tuple.Item2;
        }

        private IEnumerator<ITask> ReleaseSession(IUserConnectionSession session)
        {
            if (!_isValid || session == null)
            {
                yield break;
            }

            // The disconnect is awaited, but the session's release task is only enqueued.
            var disconnectTask = session.Disconnect(null);
            if (disconnectTask != null)
            {
                yield return disconnectTask;
            }

            var releaseTask = session.Release();
            if (releaseTask != null)
            {
                releaseTask.Enqueue();
            }
        }

        private IEnumerator<ITask> Release(IterativeTask task)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerComms"),
                 FormattedMethodName("ConnectionManager.Release"), LoggedInternals());

            if (_isValid)
            {
                // Cleared first so public methods return null and enumerator steps still in
                // progress stop at their next check.
                _isValid = false;

                if (_activeSessions != null)
                {
                    var activeSessions = new List<Tuple<CultureInfo, IUserConnectionSession>>(_activeSessions.Values);

                    // The map is emptied before the copied sessions are released one by one, with
                    // each release awaited in turn.
                    _activeSessions.Clear();

                    foreach (var activeSession in activeSessions)
                    {
                        var releaseTask = activeSession.Item2.Release();
                        if (releaseTask != null)
                        {
                            yield return releaseTask;
                        }
                    }
                }
            }
        }
    }
}
