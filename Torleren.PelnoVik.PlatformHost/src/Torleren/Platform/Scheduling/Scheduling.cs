// Torleren.Platform.Scheduling (home: Torleren.Platform/, which lacks it): the scheduler contract
// that the platform host's scheduler proxy (006) drives; the scheduler itself is the caller's.
namespace Torleren.Platform.Scheduling.Definitions
{
    /// <summary>
    /// Outcome codes carried in the Result of each answer class. NoError is the first member, so it
    /// is the value of any Result that was never set.
    /// </summary>
    public enum Error
    {
        NoError,
        DataNotFound,
        InvalidCategory,
        InvalidId,
        InvalidResource,
        NameExists,
        CommError,
        ReadError,
        WriteError,
        OpenFileError,
        ScheduleFileUpdateFailure,
        ReachedLimit,
        BadParameters,
        FileTransferFailure,
        InvalidCicodeFunction,
        InvalidState,
        SpecialDayFormat,
        ScheduleUpdateFailed
    }

    /// <summary>
    /// Passed to GetSchedules to choose between configuration and runtime entries. Each kind has
    /// its own field-name getter.
    /// </summary>
    public enum ScheduleEntryType
    {
        Configuration,
        Runtime
    }

    public class GetResourceNameData
    {
        public Error Result { get; set; }

        public string ResourceName { get; set; }
    }

    public class GetSchedulingFileDiskTimeData
    {
        public Error Result { get; set; }

        /// <summary>Write time of the scheduling file (file time).</summary>
        public long DiskFileTime { get; set; }
    }

    /// <summary>A scheduler answer with rows of field values, in the order of the matching field names.</summary>
    public abstract class RowsData
    {
        /// <summary>
        /// A freshly created answer reads as NoError until Result is assigned. Rows stays null
        /// until it is set.
        /// </summary>
        public Error Result { get; set; }

        /// <summary>
        /// Each array is indexed in step with the field-name list. For example, with names {"Id",
        /// "Name", "State"}, Rows[0][1] is the Name of the first row.
        /// </summary>
        public System.Collections.Generic.IList<string[]> Rows { get; set; }
    }

    public class GetScheduleData : RowsData
    {
    }

    public class GetCategoryData : RowsData
    {
    }

    public class GetSpecialDayData : RowsData
    {
    }

    public class LogMessageEventArgs : System.EventArgs
    {
        /// <summary>
        /// Message is set only here; its private setter leaves it read-only to handlers.
        /// </summary>
        public LogMessageEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}

namespace Torleren.Platform.Scheduling.Interfaces
{
    using System;
    using Torleren.Platform.PSI;
    using Torleren.Platform.PSI.Client;
    using Torleren.Platform.Scheduling.Definitions;
    using Torleren.Platform.Tasks;
    using Torleren.Platform.Transport;

    /// <summary>A Cicode command that a schedule state runs.</summary>
    public interface IScheduleCommand
    {
    }

    public interface IScheduler
    {
        /// <summary>
        /// Raised with a LogMessageEventArgs whose Message holds the text to log.
        /// </summary>
        event EventHandler<LogMessageEventArgs> LogMessageReceived;

        /// <summary>
        /// Returns a task whose result is an IClient, given the client passed in.
        /// </summary>
        Task<IClient> Initialise(IClient client);

        ITask Deinitialise();

        /// <summary>
        /// Takes the server, the session to the redundant partner and whether this side is primary.
        /// StopSynchronisation is the matching call.
        /// </summary>
        ITask StartSynchronisation(IServer server, ISession redundantSession, bool isPrimary);

        ITask StopSynchronisation();

        Task<GetResourceNameData> GetResourceName(int scheduleId);

        string[] GetConfigScheduleFieldNames();

        string[] GetRuntimeScheduleFieldNames();

        /// <summary>
        /// Filters by entry type, resource name and the start–end timestamp range. ignoreDeleted is
        /// passed through to the scheduler.
        /// </summary>
        Task<GetScheduleData> GetSchedules(ScheduleEntryType type, bool ignoreDeleted, string resourceName, Timestamp start, Timestamp end);

        string[] GetCategoryFieldNames();

        Task<GetCategoryData> GetCategories(bool ignoreDeleted);

        string[] GetSpecialDayFieldNames();

        Task<GetSpecialDayData> GetSpecialDays(bool ignoreDeleted);

        ITask AddResource(string name, string description, string defaultState, string cluster, string ioDevice, string scheduleSourceID, bool scheduleFromDevice, string parameters, short area);

        ITask DeleteResource(string name);

        ITask ModifyResource(string name, string description, string defaultState);

        /// <summary>
        /// A state carries an entry command and a continuous command, and the continuous one has a
        /// frequency. The same parameter list is used by ModifyState.
        /// </summary>
        ITask AddState(string resource, string stateName, string preState, string description, int delay, IScheduleCommand entryCommand, IScheduleCommand continuousCommand, int frequency, int priority, int drmode);

        /// <summary>
        /// Sets a single cancel command for the scheduler; the call returns no task.
        /// </summary>
        void SetCicodeCancelFunction(IScheduleCommand cancelCommand);

        ITask DeleteState(string resource, string state, int drMode);

        ITask ModifyState(string resource, string stateName, string preState, string description, int delay, IScheduleCommand entryCommand, IScheduleCommand continuousCommand, int frequency, int priority, int drmode);

        Task<GetSchedulingFileDiskTimeData> GetSchedulingFileDiskTime();
    }
}
