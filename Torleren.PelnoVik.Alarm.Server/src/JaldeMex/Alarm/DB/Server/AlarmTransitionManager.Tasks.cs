// The lost half of AlarmTransitionManager: the command bodies that run on the transition queue
// against the native alarm database server API, and the AlarmTransition constructors.
using System;
using System.Text;
using JaldeMex.Alarm.Server.Model.Interfaces;
using JaldeMex.AlmCommon;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.DB.Server
{
    public unsafe partial class AlarmTransitionManager
    {
        /// <summary>
        /// Runs alarm summary, event journal, archive and user commands against the native alarm
        /// database server API, and builds the transitions that carry alarm state, property and
        /// operator-action changes to it. Every call passes the same native API pointer, which
        /// DBServerAPI reads from m_pTransitionThreadDBServerAPI. The summary and journal commands
        /// turn the native integer result into a result object, with 0 meaning success. The Task
        /// methods write an answer into the task's Prop2 only while _isValid is set. The
        /// AlarmTransition constructors copy strings and the property block into memory taken from
        /// the native library's _strdup and operator_new.
        /// </summary>
        private static void* DBServerAPI
        {
            // Unwraps the stored IntPtr into the raw pointer that every import takes as its first
            // argument.
            get { return m_pTransitionThreadDBServerAPI.ToPointer(); }
        }

        /// <summary>
        /// Maps a native result code to a command result: 0 gives Ok with the value, and any other
        /// code gives Failure with a null value. For example, error 0 with "R7" yields (Ok, "R7"),
        /// and error 3 yields (Failure, null).
        /// </summary>
        private static AlarmSummaryCommandResultArgs SummaryResult(int error, IConvertible value)
        {
            return new AlarmSummaryCommandResultArgs(error == 0 ? CommandStatus.Ok : CommandStatus.Failure, error == 0 ? value : null);
        }

        private AlarmSummaryCommandResultArgs ExecuteAppend(string tag, DateTime onTime, DateTime offTime, DateTime ackTime, string comment, string description,
            IAlarmSummarySubscription subscription, string user, string address)
        {
            // The native call writes the record id back into this buffer; its capacity and the
            // size argument are both MaxRecordIdSize, so the native side is told how much room
            // there is.
            var recordId = new StringBuilder(MaxRecordIdSize);
            // Times are passed as ToFileTimeUtc values, the Windows file-time count in UTC.
            int error = api.etl_SummaryAppend(DBServerAPI, tag, onTime.ToFileTimeUtc(), offTime.ToFileTimeUtc(), ackTime.ToFileTimeUtc(), comment, description, user, address, recordId, MaxRecordIdSize);
            return SummaryResult(error, recordId.ToString());
        }

        private AlarmSummaryCommandResultArgs ExecuteSplit(string invariantRecordId, DateTime onTime, IAlarmSummarySubscription subscription, string user, string address)
        {
            var recordId = new StringBuilder(MaxRecordIdSize);
            // The id of the record that the split creates comes back in recordId, through the same
            // buffer scheme as ExecuteAppend.
            int error = api.etl_SummarySplit(DBServerAPI, invariantRecordId, onTime.ToFileTimeUtc(), user, address, recordId, MaxRecordIdSize);
            return SummaryResult(error, recordId.ToString());
        }

        private AlarmSummaryCommandResultArgs ExecuteSetTime(string invariantRecordId, TimeType timeType, DateTime time, IAlarmSummarySubscription subscription, string user, string address)
        {
            // timeType is sent as its integer value, so the enum numbering must match the native
            // side. No value comes back, so success carries null.
            return SummaryResult(api.etl_SummarySetTime(DBServerAPI, invariantRecordId, (int)timeType, time.ToFileTimeUtc(), user, address), null);
        }

        private AlarmSummaryCommandResultArgs ExecuteSetTimeMs(string invariantRecordId, TimeType timeType, int milli, IAlarmSummarySubscription subscription, string user, string address)
        {
            // Same shape as ExecuteSetTime, but it sends milli instead of a file time.
            return SummaryResult(api.etl_SummarySetTimeMs(DBServerAPI, invariantRecordId, (int)timeType, milli, user, address), null);
        }

        private AlarmSummaryCommandResultArgs ExecuteSetComment(string invariantRecordId, string comment, IAlarmSummarySubscription subscription, string user, string address)
        {
            return SummaryResult(api.etl_SummarySetComment(DBServerAPI, invariantRecordId, comment, user, address), null);
        }

        private AlarmSummaryCommandResultArgs ExecuteSetAsLogged(string invariantRecordId)
        {
            return SummaryResult(api.etl_SummarySetAsLogged(DBServerAPI, invariantRecordId), null);
        }

        private AlarmSummaryCommandResultArgs ExecuteDelete(string invariantRecordId, IAlarmSummarySubscription subscription, string user, string address)
        {
            return SummaryResult(api.etl_SummaryDelete(DBServerAPI, invariantRecordId, user, address), null);
        }

        private AlarmSummaryCommandResultArgs ExecuteMigrateDTAlarmSummaryData(IAlarmSummarySubscription subscription)
        {
            return SummaryResult(api.etl_SummaryMigrateDTData(DBServerAPI), null);
        }

        private EventJournalCommandResultArgs ExecuteAddEventComment(string invariantRecordId, string comment, string user, string address)
        {
            int error = api.etl_AddEventComment(DBServerAPI, invariantRecordId, comment, user, address);
            // Same 0-is-success rule as SummaryResult, but it returns the event journal result
            // type and always carries a null value.
            return new EventJournalCommandResultArgs(error == 0 ? CommandStatus.Ok : CommandStatus.Failure, null);
        }

        // The archive and browse requests run at once on the transition queue, processing or not.
        private void UserExistsTask(Task<string, bool> task)
        {
            // While _isValid is false, Prop2 is left as the task already holds it, so callers see
            // its initial value.
            if (_isValid)
            {
                // True only when the native lookup returns 0.
                task.Prop2 = api.etl_UserExists(DBServerAPI, task.Prop1) == 0;
            }
        }

        private void ArchiveTask(Task<ArchiveRequestArgs, bool> task)
        {
            if (_isValid)
            {
                // Archive, mount and dismount report true only on a native result of 0; any other
                // code becomes false.
                task.Prop2 = api.etl_Archive(DBServerAPI, task.Prop1.UserName, task.Prop1.ObjectName, task.Prop1.VolumePath) == 0;
            }
        }

        private void MountTask(Task<MountRequestArgs, bool> task)
        {
            if (_isValid)
            {
                task.Prop2 = api.etl_Mount(DBServerAPI, task.Prop1.UserName, task.Prop1.ObjectName, task.Prop1.VolumePath) == 0;
            }
        }

        private void DismountTask(Task<DismountRequestArgs, bool> task)
        {
            if (_isValid)
            {
                task.Prop2 = api.etl_Dismount(DBServerAPI, task.Prop1.UserName, task.Prop1.ObjectName) == 0;
            }
        }

        private void GetPreviousAlarmRecordTask(Task<GetPreviousAlarmRecordRequestArgs, object[]> task)
        {
            if (_isValid)
            {
                // Fixed 4096-character buffer; its capacity is passed as the size so the native
                // side knows the bound.
                var fields = new StringBuilder(4096);
                // EndTime is sent as a UTC file time. A nonzero result leaves Prop2 untouched.
                if (api.etl_GetPreviousAlarmRecord(DBServerAPI, task.Prop1.UserName, task.Prop1.RecNo, task.Prop1.EndTime.ToFileTimeUtc(), fields, fields.Capacity) == 0)
                {
                    // Fields are tab-separated. An empty buffer gives a one-element array holding
                    // an empty string.
                    task.Prop2 = fields.ToString().Split('\t');
                }
            }
        }

        partial class AlarmTransition
        {
            /// <summary>A state transition, with the analog properties when they are given.</summary>
            public AlarmTransition(uint objectId, _ALARM_STATE state, long timestamp, string description, short acqError, float? setpoint, float? value, uint quality)
                : this(objectId, setpoint, value)
            {
                // The chained property constructor has already set the object id and allocated the
                // property block; this line overrides the eProperty type that constructor set.
                m_type = eTransitionType.eState;
                m_alarmState = state;
                m_transitionTime = timestamp;
                // The description is duplicated into native memory with _strdup; a null
                // description stays null.
                m_description = description == null ? null : api._strdup(description);
                // Quality and acquisition error go into the same property block, next to the
                // analog flags the chained constructor set.
                m_properties->Quality = quality;
                m_properties->AcqError = acqError;
            }

            /// <summary>A change of the analog properties only.</summary>
            public AlarmTransition(uint objectId, float? setpoint, float? value)
            {
                m_type = eTransitionType.eProperty;
                m_objectId = objectId;
                // The block comes from the native library's operator_new and is then zeroed, so
                // every field, including Quality and AcqError, starts at 0.
                m_properties = (NativeInterop.PropertyBlock*)api.operator_new((ulong)sizeof(NativeInterop.PropertyBlock));
                *m_properties = default(NativeInterop.PropertyBlock);
                // A nullable with no value sets its Has flag to 0 and stores 0, which marks the
                // property as unset rather than as zero.
                m_properties->HasSetpoint = setpoint.HasValue ? 1 : 0;
                m_properties->Setpoint = setpoint.GetValueOrDefault();
                m_properties->HasValue = value.HasValue ? 1 : 0;
                m_properties->Value = value.GetValueOrDefault();
            }

            /// <summary>An operator action; the strings are copied, the user is resolved to its object id.</summary>
            public AlarmTransition(uint objectId, _ALARM_ACTION action, long timestamp, long endTime, sbyte* userName, sbyte* address, sbyte* comment)
            {
                m_type = eTransitionType.eAction;
                m_objectId = objectId;
                m_alarmAction = action;
                m_transitionTime = timestamp;
                m_endTime = endTime;
                // A null user name gives user object id 0; otherwise the native lookup resolves
                // the id at construction time. This constructor allocates no property block.
                m_userObjectId = userName == null ? 0 : api.etl_GetUserObjectId(DBServerAPI, userName);
                m_address = address == null ? null : api._strdup(address);
                m_message = comment == null ? null : api._strdup(comment);
            }

            /// <summary>
            /// An operator action without an end time; it chains with endTime 0.
            /// </summary>
            public AlarmTransition(uint objectId, _ALARM_ACTION action, long timestamp, sbyte* userName, sbyte* address, sbyte* comment)
                : this(objectId, action, timestamp, 0, userName, address, comment)
            {
            }
        }
    }
}
