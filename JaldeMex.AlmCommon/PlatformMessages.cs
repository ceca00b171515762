/*
 * Wire messages exchanged between alarm processes. Each one writes its fields with BinaryWriter
 * and reads them back with BinaryReader in one fixed order, so Deserialize must match Serialize
 * field for field. Null strings go out as empty strings and come back empty, not null. Serialize
 * and Deserialize both return Size, which adds up the field widths and uses MessageSizes.String
 * for strings; Size must change whenever a field does. AlarmCommandMessage nests an
 * AlarmFilterMessage, and the filter travels only as its filter string.
 */
namespace JaldeMex.Alarm.PlatformMessages
{
    using System;
    using System.IO;
    using JaldeMex.AlmCommon;
    using Torleren.PelnoVik.User;
    using Torleren.Platform.Transport;

    /// <summary>
    /// An alarm filter carried inside a platform message, as its filter string.
    /// </summary>
    public class AlarmFilterMessage : IMessage, ISelfSerializable
    {
        /// <summary>
        /// Leaves every property at its default until Deserialize fills them.
        /// </summary>
        public AlarmFilterMessage()
        {
        }

        public AlarmFilterMessage(int taskId, int handle, IAlarmFilter filter)
        {
            TaskId = taskId;
            Handle = handle;
            Filter = filter;
        }

        public int TaskId { get; set; }

        public int Handle { get; set; }

        public IAlarmFilter Filter { get; set; }

        public int Serialize(BinaryWriter bw, MessageVersion version)
        {
            bw.Write(TaskId);
            bw.Write(Handle);
            // A missing filter is written as an empty string.
            string text = Filter == null ? string.Empty : Filter.GetFilterAsString();
            bw.Write(text);
            return Size(version);
        }

        public int Deserialize(BinaryReader br, MessageVersion version)
        {
            TaskId = br.ReadInt32();
            Handle = br.ReadInt32();
            string text = br.ReadString();
            // An empty string is read back as no filter. This also means a filter whose string is
            // empty arrives as null.
            Filter = text.Length == 0 ? null : AlarmFilter.FromFilterString(text);
            return Size(version);
        }

        public int Size(MessageVersion version)
        {
            string text = Filter == null ? string.Empty : Filter.GetFilterAsString();
            // The 8 bytes are TaskId and Handle, four bytes each. The filter string is computed
            // again here rather than reused from Serialize.
            return 8 + MessageSizes.String(text);
        }
    }

    /// <summary>
    /// An operator command forwarded to the peer alarm server, answered by AlarmCommandCompletedMessage.
    /// </summary>
    public class AlarmCommandMessage : IMessage, ISelfSerializable
    {
        public AlarmCommandMessage()
        {
        }

        public AlarmCommandMessage(int taskId, int handle, AlarmCommandType typeOfCommand, AlarmFilterMessage filter, string comment, string message,
                                   string[] recordId, string summaryId, string tag, DateTimeOffset time, TimeType timeType, int timeMs, int alarmState,
                                   string user, string address, bool autoAcknowledge, bool replicatedInternally, bool fromPeer)
        {
            TaskId = taskId;
            Handle = handle;
            TypeOfCommand = typeOfCommand;
            Filter = filter;
            Comment = comment;
            Message = message;
            RecordId = recordId;
            SummaryId = summaryId;
            Tag = tag;
            Time = time;
            TimeType = timeType;
            TimeMs = timeMs;
            AlarmState = alarmState;
            User = user;
            Address = address;
            AutoAcknowledge = autoAcknowledge;
            ReplicatedInternally = replicatedInternally;
            FromPeer = fromPeer;
        }

        public int TaskId { get; set; }

        public int Handle { get; set; }

        public AlarmCommandType TypeOfCommand { get; set; }

        public AlarmFilterMessage Filter { get; set; }

        public string Comment { get; set; }

        public string Message { get; set; }

        public string[] RecordId { get; set; }

        public string SummaryId { get; set; }

        public string Tag { get; set; }

        public DateTimeOffset Time { get; set; }

        public TimeType TimeType { get; set; }

        public int TimeMs { get; set; }

        public int AlarmState { get; set; }

        public string User { get; set; }

        public string Address { get; set; }

        public bool AutoAcknowledge { get; set; }

        public bool ReplicatedInternally { get; set; }

        public bool FromPeer { get; set; }

        /// <summary>
        /// Peers before 7.50 rev 4 take commands only together with the user they run for.
        /// </summary>
        public static bool IsFromPeerSupported(MessageVersion version)
        {
            return version >= ProductVersion.VERSION_V750_REV_4;
        }

        public int Serialize(BinaryWriter bw, MessageVersion version)
        {
            bw.Write(TaskId);
            bw.Write(Handle);
            bw.Write((int)TypeOfCommand);
            (Filter ?? new AlarmFilterMessage()).Serialize(bw, version);
            bw.Write(Comment ?? string.Empty);
            bw.Write(Message ?? string.Empty);
            // A null RecordId goes out as a count of zero and comes back as an empty array. Each
            // null id inside it comes back as an empty string.
            string[] ids = RecordId ?? new string[0];
            bw.Write(ids.Length);
            foreach (string id in ids)
            {
                bw.Write(id ?? string.Empty);
            }
            bw.Write(SummaryId ?? string.Empty);
            bw.Write(Tag ?? string.Empty);
            // Only the UTC ticks travel, and Deserialize rebuilds the time with a zero offset. The
            // instant survives but the offset does not: 10:00 +02:00 arrives as 08:00 +00:00.
            bw.Write(Time.UtcTicks);
            bw.Write((int)TimeType);
            bw.Write(TimeMs);
            bw.Write(AlarmState);
            bw.Write(User ?? string.Empty);
            bw.Write(Address ?? string.Empty);
            bw.Write(AutoAcknowledge);
            bw.Write(ReplicatedInternally);
            bw.Write(FromPeer);
            return Size(version);
        }

        public int Deserialize(BinaryReader br, MessageVersion version)
        {
            TaskId = br.ReadInt32();
            Handle = br.ReadInt32();
            TypeOfCommand = (AlarmCommandType)br.ReadInt32();
            Filter = new AlarmFilterMessage();
            Filter.Deserialize(br, version);
            Comment = br.ReadString();
            Message = br.ReadString();
            // The count written before the ids sizes the array, and then exactly that many strings
            // are read.
            RecordId = new string[br.ReadInt32()];
            for (int i = 0; i < RecordId.Length; i++)
            {
                RecordId[i] = br.ReadString();
            }
            SummaryId = br.ReadString();
            Tag = br.ReadString();
            Time = new DateTimeOffset(br.ReadInt64(), TimeSpan.Zero);
            TimeType = (TimeType)br.ReadInt32();
            TimeMs = br.ReadInt32();
            AlarmState = br.ReadInt32();
            User = br.ReadString();
            Address = br.ReadString();
            AutoAcknowledge = br.ReadBoolean();
            ReplicatedInternally = br.ReadBoolean();
            FromPeer = br.ReadBoolean();
            return Size(version);
        }

        public int Size(MessageVersion version)
        {
            // The 12 bytes are TaskId, Handle and the command type. The trailing 4 is the RecordId
            // count, and a null Filter is sized as an empty one, as in Serialize.
            int size = 12 + (Filter ?? new AlarmFilterMessage()).Size(version) + MessageSizes.String(Comment) + MessageSizes.String(Message) + 4;
            foreach (string id in RecordId ?? new string[0])
            {
                size += MessageSizes.String(id);
            }
            // The 8 is the UTC ticks, the 12 is the TimeType, TimeMs and AlarmState ints, and the
            // 3 is the three booleans at one byte each.
            return size + MessageSizes.String(SummaryId) + MessageSizes.String(Tag) + 8 + 12 + MessageSizes.String(User) + MessageSizes.String(Address) + 3;
        }
    }

    /// <summary>
    /// The peer's answer to an AlarmCommandMessage, matched to it by TaskId.
    /// </summary>
    public class AlarmCommandCompletedMessage : IMessage, ISelfSerializable
    {
        public AlarmCommandCompletedMessage()
        {
        }

        public AlarmCommandCompletedMessage(int taskId, int handle, CommandStatus status, string returnValue)
        {
            TaskId = taskId;
            Handle = handle;
            Status = status;
            ReturnValue = returnValue;
        }

        public int TaskId { get; set; }

        public int Handle { get; set; }

        public CommandStatus Status { get; set; }

        public string ReturnValue { get; set; }

        public int Serialize(BinaryWriter bw, MessageVersion version)
        {
            bw.Write(TaskId);
            bw.Write(Handle);
            bw.Write((int)Status);
            bw.Write(ReturnValue ?? string.Empty);
            return Size(version);
        }

        public int Deserialize(BinaryReader br, MessageVersion version)
        {
            TaskId = br.ReadInt32();
            Handle = br.ReadInt32();
            Status = (CommandStatus)br.ReadInt32();
            ReturnValue = br.ReadString();
            return Size(version);
        }

        public int Size(MessageVersion version)
        {
            // The 12 bytes are TaskId, Handle and Status.
            return 12 + MessageSizes.String(ReturnValue);
        }
    }

    /// <summary>
    /// Tells the peer which user the following commands run for.
    /// </summary>
    public class LogonUserMessage : IMessage, ISelfSerializable
    {
        public LogonUserMessage()
        {
        }

        public LogonUserMessage(bool logout)
        {
            Logout = logout;
        }

        public bool Logout { get; set; }

        public int Serialize(BinaryWriter bw, MessageVersion version)
        {
            bw.Write(Logout);
            // BinaryWriter writes a boolean as one byte, which is the whole message.
            return 1;
        }

        public int Deserialize(BinaryReader br, MessageVersion version)
        {
            Logout = br.ReadBoolean();
            return 1;
        }

        public int Size(MessageVersion version)
        {
            return 1;
        }
    }

    /// <summary>
    /// Sent to every client session when the alarm server loses its connection to a cluster.
    /// </summary>
    public class AlarmServerConnectionBrokenMessage : IMessage, ISelfSerializable
    {
        public AlarmServerConnectionBrokenMessage()
        {
        }

        public AlarmServerConnectionBrokenMessage(string clusterName, string serverName)
        {
            ClusterName = clusterName;
            ServerName = serverName;
        }

        public string ClusterName { get; set; }

        public string ServerName { get; set; }

        public int Serialize(BinaryWriter bw, MessageVersion version)
        {
            bw.Write(ClusterName ?? string.Empty);
            bw.Write(ServerName ?? string.Empty);
            return Size(version);
        }

        public int Deserialize(BinaryReader br, MessageVersion version)
        {
            ClusterName = br.ReadString();
            ServerName = br.ReadString();
            return Size(version);
        }

        public int Size(MessageVersion version)
        {
            // Only the two strings are counted, because this message has no fixed-size fields.
            return MessageSizes.String(ClusterName) + MessageSizes.String(ServerName);
        }
    }

    /// <summary>
    /// Sizes strings exactly as BinaryWriter writes them, so the Size methods match the bytes
    /// really produced.
    /// </summary>
    internal static class MessageSizes
    {
        /// <summary>
        /// The bytes BinaryWriter.Write(string) takes: the 7-bit encoded length and the UTF-8 bytes.
        /// </summary>
        internal static int String(string value)
        {
            // Null counts as empty, matching the "?? string.Empty" used when the strings are
            // written.
            int length = System.Text.Encoding.UTF8.GetByteCount(value ?? string.Empty);
            int prefix = 1;
            // Each further 7 bits of the length add one prefix byte. For 100 bytes, 100 >> 7 is 0,
            // so the total is 1 + 100 = 101. For 200 bytes, 200 >> 7 is 1, giving a prefix of 2,
            // and 1 >> 7 is 0, so the total is 202.
            for (int rest = length >> 7; rest != 0; rest >>= 7)
            {
                prefix++;
            }
            return prefix + length;
        }
    }
}

namespace JaldeMex.Alarm.PlatformMessages
{
    /// <summary>
    /// An alarm summary request from a client, kept by the server adaptor while its command runs.
    /// </summary>
    public class AlarmSumRequest
    {
    }
}
