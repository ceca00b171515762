/*
 * Defines the binary messages exchanged between the runtime manager back end, its clients and
 * product processes. Each message writes its fields with a BinaryWriter in one fixed order and
 * reads them back in the same order. The base class turns that into the transport's Serialize,
 * Deserialize and Size calls, each of which returns a byte count. Derived messages append their
 * own fields after the base fields, and several carry a TaskId. Strings are written
 * length-prefixed, and the constructors replace null strings with empty ones because BinaryWriter
 * cannot write a null string.
 */
namespace Torleren.PelnoVik.PlatformMessages
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Torleren.PelnoVik.RuntimeManager;
    using Torleren.Platform.Transport;

    /// <summary>
    /// Base of the runtime manager messages: each writes its own fields.
    /// </summary>
    public abstract class RuntimeManagerMessageBase : IMessage, ISelfSerializable
    {
        public int Serialize(BinaryWriter bw, MessageVersion version)
        {
            // The byte count comes from the stream position before and after writing, so the
            // stream must support Position.
            long start = bw.BaseStream.Position;
            Write(bw);
            return (int)(bw.BaseStream.Position - start);
        }

        public int Deserialize(BinaryReader br, MessageVersion version)
        {
            long start = br.BaseStream.Position;
            Read(br);
            return (int)(br.BaseStream.Position - start);
        }

        /// <summary>
        /// Size writes the message into a throwaway MemoryStream and returns how many bytes that
        /// took. The version is passed through, but the fields written do not depend on it.
        /// </summary>
        public int Size(MessageVersion version)
        {
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                return Serialize(bw, version);
            }
        }

        protected abstract void Write(BinaryWriter bw);

        /// <summary>
        /// Read must consume exactly the bytes Write produced, since Deserialize reports its count
        /// from the stream position.
        /// </summary>
        protected abstract void Read(BinaryReader br);
    }

    public class RuntimeManagerMessage : RuntimeManagerMessageBase
    {
        /// <summary>
        /// The parameterless constructors in this file leave the fields unset, with strings null,
        /// until Read fills them.
        /// </summary>
        protected RuntimeManagerMessage()
        {
        }

        /// <summary>
        /// The shorter constructors default IntField to 0 and StringField to an empty string.
        /// </summary>
        public RuntimeManagerMessage(RuntimeManagerMessageType type) : this(type, 0, string.Empty)
        {
        }

        public RuntimeManagerMessage(RuntimeManagerMessageType type, int intField) : this(type, intField, string.Empty)
        {
        }

        public RuntimeManagerMessage(RuntimeManagerMessageType type, int intField, string stringField)
        {
            Type = type;
            IntField = intField;
            // Null becomes an empty string so that Write never has to write a null string.
            StringField = stringField ?? string.Empty;
        }

        public RuntimeManagerMessageType Type { get; private set; }

        public int IntField { get; private set; }

        public string StringField { get; private set; }

        /// <summary>
        /// Wire layout: Type as an int32, IntField as an int32, then StringField length-prefixed.
        /// Read must take them in this order.
        /// </summary>
        protected override void Write(BinaryWriter bw)
        {
            bw.Write((int)Type);
            bw.Write(IntField);
            bw.Write(StringField ?? string.Empty);
        }

        protected override void Read(BinaryReader br)
        {
            // The int is cast without a check, so a number that names no member here still arrives
            // as that number.
            Type = (RuntimeManagerMessageType)br.ReadInt32();
            IntField = br.ReadInt32();
            StringField = br.ReadString();
        }

        public override string ToString()
        {
            // Gives, for example, Start(2, Alarm) for Type Start, IntField 2 and StringField
            // Alarm.
            return string.Format("{0}({1}, {2})", Type, IntField, StringField);
        }
    }

    /// <summary>A request whose answer (RuntimeManagerStartCRMMessageAck) carries the same TaskId.</summary>
    public class RuntimeManagerAsyncMessage : RuntimeManagerMessage
    {
        protected RuntimeManagerAsyncMessage()
        {
        }

        public RuntimeManagerAsyncMessage(int taskId, RuntimeManagerMessageType type, int intField, string stringField)
            : base(type, intField, stringField)
        {
            TaskId = taskId;
        }

        public int TaskId { get; private set; }

        protected override void Write(BinaryWriter bw)
        {
            // The base fields come first and TaskId is appended, so a reader of a plain
            // RuntimeManagerMessage stops just before the TaskId.
            base.Write(bw);
            bw.Write(TaskId);
        }

        protected override void Read(BinaryReader br)
        {
            base.Read(br);
            TaskId = br.ReadInt32();
        }
    }

    public class RuntimeManagerTimestampedMessage : RuntimeManagerMessage
    {
        protected RuntimeManagerTimestampedMessage()
        {
        }

        public RuntimeManagerTimestampedMessage(RuntimeManagerMessageType type, int intField, string stringField, DateTime timestamp)
            : base(type, intField, stringField)
        {
            Timestamp = timestamp;
        }

        public DateTime Timestamp { get; private set; }

        protected override void Write(BinaryWriter bw)
        {
            base.Write(bw);
            // ToBinary keeps the DateTimeKind with the ticks in one long, and FromBinary turns
            // that long back into a DateTime of that kind.
            bw.Write(Timestamp.ToBinary());
        }

        protected override void Read(BinaryReader br)
        {
            base.Read(br);
            Timestamp = DateTime.FromBinary(br.ReadInt64());
        }
    }

    public class RuntimeManagerStartCRMMessage : RuntimeManagerMessageBase
    {
        private RuntimeManagerStartCRMMessage()
        {
        }

        public RuntimeManagerStartCRMMessage(int taskId, bool forceRunOnStartup, bool buttonAllClicked, bool startupNextInstance, string displayClientProjectPath)
        {
            TaskId = taskId;
            ForceRunOnStartup = forceRunOnStartup;
            ButtonAllClicked = buttonAllClicked;
            StartupNextInstance = startupNextInstance;
            DisplayClientProjectPath = displayClientProjectPath ?? string.Empty;
        }

        public int TaskId { get; private set; }
        public bool ForceRunOnStartup { get; private set; }
        public bool ButtonAllClicked { get; private set; }
        public bool StartupNextInstance { get; private set; }
        public string DisplayClientProjectPath { get; private set; }

        /// <summary>
        /// There is no Type field here: the layout is TaskId as an int32, three booleans of one
        /// byte each, then the path.
        /// </summary>
        protected override void Write(BinaryWriter bw)
        {
            bw.Write(TaskId);
            bw.Write(ForceRunOnStartup);
            bw.Write(ButtonAllClicked);
            bw.Write(StartupNextInstance);
            bw.Write(DisplayClientProjectPath ?? string.Empty);
        }

        protected override void Read(BinaryReader br)
        {
            TaskId = br.ReadInt32();
            ForceRunOnStartup = br.ReadBoolean();
            ButtonAllClicked = br.ReadBoolean();
            StartupNextInstance = br.ReadBoolean();
            DisplayClientProjectPath = br.ReadString();
        }
    }

    /// <summary>The answer to a start request; StartResult holds the StartResult as a number.</summary>
    public class RuntimeManagerStartCRMMessageAck : RuntimeManagerMessageBase
    {
        private RuntimeManagerStartCRMMessageAck()
        {
        }

        public RuntimeManagerStartCRMMessageAck(int taskId, int startResult)
        {
            TaskId = taskId;
            // StartResult travels as the enum's number, for example 0 for Ok, so both ends must
            // number StartResult alike.
            StartResult = startResult;
        }

        public int TaskId { get; private set; }
        public int StartResult { get; private set; }

        protected override void Write(BinaryWriter bw)
        {
            bw.Write(TaskId);
            bw.Write(StartResult);
        }

        protected override void Read(BinaryReader br)
        {
            TaskId = br.ReadInt32();
            StartResult = br.ReadInt32();
        }
    }

    public class ProcessInfoChangedMessage : RuntimeManagerMessageBase
    {
        private ProcessInfoChangedMessage()
        {
        }

        public ProcessInfoChangedMessage(TorlerenProcessInfo processInfo)
        {
            ProcessInfo = processInfo;
        }

        public TorlerenProcessInfo ProcessInfo { get; private set; }

        protected override void Write(BinaryWriter bw)
        {
            // The constructor does not replace a null ProcessInfo, so one must be set before the
            // message is written. The bytes are whatever TorlerenProcessInfo.Write produces.
            ProcessInfo.Write(bw);
        }

        protected override void Read(BinaryReader br)
        {
            ProcessInfo = TorlerenProcessInfo.Read(br);
        }
    }

    public class ProcessStateChangedMessage : RuntimeManagerMessageBase
    {
        private ProcessStateChangedMessage()
        {
        }

        public ProcessStateChangedMessage(TorlerenProcessInfo processInfo)
        {
            ProcessInfo = processInfo;
        }

        public TorlerenProcessInfo ProcessInfo { get; private set; }

        protected override void Write(BinaryWriter bw)
        {
            // Written exactly like ProcessInfoChangedMessage, so the bytes alone do not tell the
            // two messages apart.
            ProcessInfo.Write(bw);
        }

        protected override void Read(BinaryReader br)
        {
            ProcessInfo = TorlerenProcessInfo.Read(br);
        }
    }

    public class ProcessListChangedMessage : RuntimeManagerMessageBase
    {
        private ProcessListChangedMessage()
        {
        }

        public ProcessListChangedMessage(List<TorlerenProcessInfo> processInfos)
        {
            // A null list becomes empty, so Write then sends a count of 0.
            ProcessInfos = processInfos ?? new List<TorlerenProcessInfo>();
        }

        public List<TorlerenProcessInfo> ProcessInfos { get; private set; }

        protected override void Write(BinaryWriter bw)
        {
            // A count prefix precedes the entries: two processes give the int32 2, followed by
            // each TorlerenProcessInfo in list order.
            bw.Write(ProcessInfos.Count);
            foreach (TorlerenProcessInfo info in ProcessInfos)
            {
                info.Write(bw);
            }
        }

        protected override void Read(BinaryReader br)
        {
            int count = br.ReadInt32();
            // The list is sized from the count, and exactly that many entries are read.
            ProcessInfos = new List<TorlerenProcessInfo>(count);
            for (int i = 0; i < count; i++)
            {
                ProcessInfos.Add(TorlerenProcessInfo.Read(br));
            }
        }
    }

    public class TorlerenProcessManagerPropertiesMessage : RuntimeManagerMessageBase
    {
        private TorlerenProcessManagerPropertiesMessage()
        {
        }

        public TorlerenProcessManagerPropertiesMessage(InstanceStateEnum state, bool systemShutdownFlag, bool deploymentEnabled,
            string deploymentFolder, string runningProjectName, string runningProjectVersion, string profileName, bool canStartRuntime)
        {
            State = state;
            SystemShutdownFlag = systemShutdownFlag;
            DeploymentEnabled = deploymentEnabled;
            // The strings are made non-null here because Write passes them to BinaryWriter without
            // a null check.
            DeploymentFolder = deploymentFolder ?? string.Empty;
            RunningProjectName = runningProjectName ?? string.Empty;
            RunningProjectVersion = runningProjectVersion ?? string.Empty;
            ProfileName = profileName ?? string.Empty;
            CanStartRuntime = canStartRuntime;
        }

        public InstanceStateEnum State { get; private set; }
        public bool SystemShutdownFlag { get; private set; }
        public bool DeploymentEnabled { get; private set; }
        public string DeploymentFolder { get; private set; }
        public string RunningProjectName { get; private set; }
        public string RunningProjectVersion { get; private set; }
        public string ProfileName { get; private set; }
        public bool CanStartRuntime { get; private set; }

        protected override void Write(BinaryWriter bw)
        {
            // Layout: the state as an int32, two booleans, four strings, then CanStartRuntime.
            // Read mirrors this order, so a new field has to go into both methods at the same
            // place.
            bw.Write((int)State);
            bw.Write(SystemShutdownFlag);
            bw.Write(DeploymentEnabled);
            bw.Write(DeploymentFolder);
            bw.Write(RunningProjectName);
            bw.Write(RunningProjectVersion);
            bw.Write(ProfileName);
            bw.Write(CanStartRuntime);
        }

        protected override void Read(BinaryReader br)
        {
            State = (InstanceStateEnum)br.ReadInt32();
            SystemShutdownFlag = br.ReadBoolean();
            DeploymentEnabled = br.ReadBoolean();
            DeploymentFolder = br.ReadString();
            RunningProjectName = br.ReadString();
            RunningProjectVersion = br.ReadString();
            ProfileName = br.ReadString();
            CanStartRuntime = br.ReadBoolean();
        }
    }

    public class RuntimeManagerAsyncRequestCompletedMessage : RuntimeManagerMessageBase
    {
        private RuntimeManagerAsyncRequestCompletedMessage()
        {
        }

        public RuntimeManagerAsyncRequestCompletedMessage(TorlerenProcessInfo processInfo, RuntimeManagerMessage responseMessage)
        {
            ProcessInfo = processInfo;
            ResponseMessage = responseMessage;
        }

        public TorlerenProcessInfo ProcessInfo { get; private set; }
        public RuntimeManagerMessage ResponseMessage { get; private set; }

        protected override void Write(BinaryWriter bw)
        {
            ProcessInfo.Write(bw);
            // The response's fields are written inline rather than through its own Write. Only
            // Type, IntField and StringField travel, so the TaskId or Timestamp of a derived
            // message is not sent.
            bw.Write((int)ResponseMessage.Type);
            bw.Write(ResponseMessage.IntField);
            bw.Write(ResponseMessage.StringField);
        }

        protected override void Read(BinaryReader br)
        {
            ProcessInfo = TorlerenProcessInfo.Read(br);
            var type = (RuntimeManagerMessageType)br.ReadInt32();
            int intField = br.ReadInt32();
            // The response always comes back as a plain RuntimeManagerMessage, whatever its class
            // was when it was sent.
            ResponseMessage = new RuntimeManagerMessage(type, intField, br.ReadString());
        }
    }

    public class RunningProjectPathRequestMessage : RuntimeManagerMessageBase
    {
        private RunningProjectPathRequestMessage()
        {
        }

        public RunningProjectPathRequestMessage(int taskId)
        {
            TaskId = taskId;
        }

        public int TaskId { get; private set; }

        protected override void Write(BinaryWriter bw)
        {
            // The request carries nothing but its TaskId, written as one int32.
            bw.Write(TaskId);
        }

        protected override void Read(BinaryReader br)
        {
            TaskId = br.ReadInt32();
        }
    }

    public class RunningProjectPathResponseMessage : RuntimeManagerMessageBase
    {
        private RunningProjectPathResponseMessage()
        {
        }

        public RunningProjectPathResponseMessage(int taskId, string runningProjectPath)
        {
            TaskId = taskId;
            // A null path becomes empty so that Write can send it.
            RunningProjectPath = runningProjectPath ?? string.Empty;
        }

        public int TaskId { get; private set; }
        public string RunningProjectPath { get; private set; }

        protected override void Write(BinaryWriter bw)
        {
            bw.Write(TaskId);
            bw.Write(RunningProjectPath);
        }

        protected override void Read(BinaryReader br)
        {
            TaskId = br.ReadInt32();
            RunningProjectPath = br.ReadString();
        }
    }
}
