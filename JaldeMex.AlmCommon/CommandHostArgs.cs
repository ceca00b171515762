/*
 * Declares the kinds of alarm summary and event journal commands, and the EventArgs classes that
 * carry a user name along with the object, volume path, record number or end time of archive,
 * mount, dismount and previous-record requests. Each argument class is a plain set of settable
 * properties with no checks.
 */
namespace JaldeMex.Alarm.Server.Model.Interfaces
{
    using System;

    /// <summary>The alarm summary commands the alarm server's transition manager runs.</summary>
    public enum AlarmSummaryCommandType
    {
        Append,
        Split,
        SetTime,
        SetTimeMs,
        SetComment,
        SetAsLogged,
        Delete,
        MigrateDTAlarmSummaryData
    }

    /// <summary>The event journal commands the alarm server's transition manager runs.</summary>
    public enum EventJournalCommandType
    {
        AddEventComment
    }

    public class ArchiveRequestArgs : EventArgs
    {
        public string UserName { get; set; }

        public string ObjectName { get; set; }

        public string VolumePath { get; set; }
    }

    /// <summary>
    /// Adds nothing to its base, so a mount request carries the same user, object and volume path
    /// as an archive request.
    /// </summary>
    public class MountRequestArgs : ArchiveRequestArgs
    {
    }

    public class DismountRequestArgs : EventArgs
    {
        public string UserName { get; set; }

        public string ObjectName { get; set; }
    }

    public class GetPreviousAlarmRecordRequestArgs : EventArgs
    {
        public string UserName { get; set; }

        public int RecNo { get; set; }

        public DateTime EndTime { get; set; }
    }
}
