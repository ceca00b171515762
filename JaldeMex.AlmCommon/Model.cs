namespace JaldeMex.AlmCommon
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Torleren.PelnoVik.User;
    using Torleren.Platform.Tasks;
    using Torleren.Platform.Transport;

    /// <summary>
    /// The alarm model of an alarm client or server process: it makes the filters, views, commands,
    /// event queues and user sessions that the legacy adaptors hand out by handle.
    /// </summary>
    public interface IAlarmModel
    {
        IAlarmFilter CreateFilter(FilterType type, string rowFilters, string fields, string orderbyKeys, string clusterNames,
                                  int maxRows = 0, string areaFilter = null, string categoryFilter = null);

        /// <summary>A filter matching exactly the given rows (IAlarmRow).</summary>
        IAlarmFilter CreateFilter(FilterType type, IEnumerable rows);

        IAlarmFilter CreateWindowFilter(FilterType type, bool startFromOldest, int windowSize, string rowFilters = null, string fields = null);

        IAlarmView CreateView(IAlarmFilter filter, AlarmViewType viewType, IUserConnectionSession session);

        IAlarmCommand CreateCommand(IUserConnectionSession session, bool forwardToMain);

        IArchiveCommand CreateArchiveCommand(IUserConnectionSession session);

        IEventQueue CreateEventQueue(IAlarmFilter filter, IUserConnectionSession session);

        IUserConnectionSessionProxy CreateUserSession(TorlerenUser user, IDBCredential credential, bool isClient, string userLocation);

        IUserConnectionSessionProxy CreateUserSession(SessionProxy client, TorlerenUser user, BitArray areaBitArray, IDBCredential credential, bool isClient,
                                                      string userLocation);
    }

    public class ViewReadyEventArgs : EventArgs
    {
        public ViewReadyEventArgs(IAlarmView sender, DataReadyType status)
        {
            Sender = sender;
            Status = status;
        }

        public IAlarmView Sender { get; private set; }

        public DataReadyType Status { get; private set; }
    }

    public class RefreshCompletedArgs : EventArgs
    {
        public RefreshCompletedArgs(IAlarmView view, int availableRecords)
        {
            View = view;
            AvailableRecords = availableRecords;
        }

        public IAlarmView View { get; private set; }

        public int AvailableRecords { get; private set; }
    }

    /// <summary>The rows of a filter as seen by one user session.</summary>
    public interface IAlarmView : IReleasable
    {
        IAlarmFilter Filter { get; }

        AlarmViewType ViewType { get; }

        AlarmViewState State { get; }

        IUserConnectionSessionProxy Session { get; set; }

        IList<IAlarmRow> Rows { get; }

        IAlarmRow this[int rowNo] { get; }

        IRegisterTaskCallback<ViewReadyEventArgs> ViewReady { get; }

        int GetAvailableRecords(ref bool dataReady);

        ICollection<string> GetDataReadyClusters();

        IEnumerable<IAlarmRow> PickRows(int rowNo, int count);

        ITask<RefreshCompletedArgs> Refresh();
    }

    /// <summary>A view showing a window of rows (offset and count) of its filter.</summary>
    public interface IDisplayView : IAlarmView
    {
        int RowOffset { get; set; }

        int RowCount { get; set; }

        int AutoRefreshPageCount { get; set; }

        IRegisterTaskCallback<IDataErrorEventArgs> DataError { get; }
    }

    /// <summary>A view moved one row at a time.</summary>
    public interface IWindowView : IAlarmView
    {
        IAlarmRow Current { get; }

        int CurrentIndex { get; }

        AlarmViewState Next();

        AlarmViewState Prev();
    }

    /// <summary>A view read page by page (historic browsing), whose rows can be edited.</summary>
    public interface IBrowseResults : IAlarmView
    {
        int PageIndex { get; }

        int TotalPages { get; }

        long TotalNumberOfRecords { get; }

        ITask ChangePage(int pageIndex);

        ITask LoadFirstPage();

        ITask LoadLastPage();

        ITask LoadNextPage();

        ITask LoadPreviousPage();

        ITask<int> DeleteRows(int rowNo, int count);

        ITask<CommandStatus, IConvertible> SetTime(string cluster, string recordId, DateTime time, TimeType type);

        ITask<CommandStatus, IConvertible> AddComment(string cluster, string recordId, string comment);

        ITask Commit(IEnumerable<ITask> edits);
    }

    public interface IRowFilterSessionCreateArgs
    {
        IRowFilterSession RowFilterSession { get; set; }

        short AlarmModelViewHandle { get; set; }
    }

    public interface ICommitFilterArgs
    {
        AlarmError Result { get; set; }
    }

    /// <summary>
    /// An edit session on the row filters of a filter: the builder sets and commits them, the browser
    /// walks them.
    /// </summary>
    public interface IRowFilterSession : IReleasable
    {
        IRowFilterBuilder Builder { get; }

        IRowFilterBrowser Browser { get; }

        short AlarmModelViewHandle { get; set; }
    }

    public interface IRowFilterBuilder
    {
        void SetPartialFilter(string filter);

        ITask<ICommitFilterArgs> CommitFilter(ICommitFilterArgs args);
    }

    public interface IRowFilterBrowser
    {
        string CompleteFilter { get; }

        bool HasMore { get; }

        string FirstRowFilter { get; }

        string NextRowFilter { get; }

        string PrevRowFilter { get; }

        string LastRowFilter { get; }

        bool HasField(string fieldName);
    }

    public enum UserLoginState
    {
        NotLoggedIn,
        LoggedIn
    }

    /// <summary>The connection states of a user's session, one per alarm server.</summary>
    public interface IConnectionStatus
    {
        IEnumerable<ConnectionStatusChangedEventArgs> Servers { get; }
    }

    /// <summary>A user's session as the alarm model shares it between its users (reference counted).</summary>
    public interface IUserConnectionSessionProxy : IUserConnectionSession
    {
        TorlerenUser User { get; }

        int LocaleId { get; }

        short Client { get; }

        UserLoginState UserState { get; }

        IConnectionStatus ConnectionStatus { get; }

        IRegisterTaskCallback<ConnectionStatusChangedEventArgs> ConnectionStatusChanged { get; }

        int AddReference();

        int RemoveReference();

        ITask Connect(string clusterName);

        ITask<IDataCount> CreateDataCount(IAlarmFilter filter, AlarmCountType countType, string equipment);

        ITask<GetNextRecordNumberArgs> GetNextRecordNumber(int currentRecord, FilterType type, string filter, string cluster, int cicodeHandle);

        ITask<IAlarmRow> GetTagByRecordNumber(int recordNumber, string cluster);
    }

    /// <summary>The events of a filter read one at a time.</summary>
    public interface IEventQueue : IReleasable
    {
        bool IsReady { get; }

        IUserConnectionSession Session { get; }

        IAlarmRow Read();
    }

    public enum ServerPropertyType
    {
        Name,
        Cluster,
        IsMain,
        Connected
    }

    public interface IServerProperty
    {
        ServerPropertyType Type { get; }

        object Value { get; }
    }
}

namespace JaldeMex.Alarm.Common
{
    /// <summary>Result codes of the alarm client.</summary>
    public enum AlarmClientError
    {
        Success = 0
    }
}
