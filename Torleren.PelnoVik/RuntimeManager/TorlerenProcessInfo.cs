/*
 * Holds the state of one supervised process and copies it to and from a binary stream. Write and
 * Read handle the fields in the same fixed order, with components as a count followed by each
 * component's name and type. A change to one of them must be made to the other as well, or a
 * reader misreads every field after the change. Null strings are written as empty, and both
 * constructors turn null arguments into empty values.
 */
namespace Torleren.PelnoVik.RuntimeManager
{
    using System;
    using System.IO;

    /// <summary>
    /// A snapshot of one supervised process, as the back end sends it to its clients, and as a
    /// process or client sends it to announce itself (id and process string only).
    /// </summary>
    [Serializable]
    public class TorlerenProcessInfo
    {
        /// <summary>
        /// Announcement form. State keeps its default 0 (Stopped), Gas and the flags stay 0 and
        /// false, and StartTime is DateTime.MinValue.
        /// </summary>
        public TorlerenProcessInfo(int processId, string processToString, bool inDemoMode)
        {
            ProcessId = processId;
            ProcessToString = processToString ?? string.Empty;
            InDemoMode = inDemoMode;
            CPUs = string.Empty;
            Message = string.Empty;
            Components = new TorlerenComponent[0];
            StartTime = DateTime.MinValue;
        }

        public TorlerenProcessInfo(string cpus, int processId, string processToString, TorlerenComponent[] components,
            InstanceStateEnum state, bool supportsReload, string message, int gas, bool sysAbortExit, bool exceptionExit,
            bool abnormalExit, DateTime startTime, bool processRunning, bool inDemoMode, bool processIs64bit)
        {
            CPUs = cpus ?? string.Empty;
            ProcessId = processId;
            ProcessToString = processToString ?? string.Empty;
            Components = components ?? new TorlerenComponent[0];
            State = state;
            SupportsReload = supportsReload;
            Message = message ?? string.Empty;
            Gas = gas;
            SysAbortExit = sysAbortExit;
            ExceptionExit = exceptionExit;
            AbnormalExit = abnormalExit;
            StartTime = startTime;
            ProcessRunning = processRunning;
            InDemoMode = inDemoMode;
            ProcessIs64bit = processIs64bit;
        }

        public string CPUs { get; set; }
        public int ProcessId { get; set; }
        public string ProcessToString { get; set; }
        public TorlerenComponent[] Components { get; set; }
        public InstanceStateEnum State { get; set; }
        public bool SupportsReload { get; set; }
        public string Message { get; set; }
        public int Gas { get; set; }
        public bool SysAbortExit { get; set; }
        public bool ExceptionExit { get; set; }
        public bool AbnormalExit { get; set; }
        public DateTime StartTime { get; set; }
        public bool ProcessRunning { get; set; }
        public bool InDemoMode { get; set; }
        public bool ProcessIs64bit { get; set; }

        public override string ToString()
        {
            return ProcessToString;
        }

        public void Write(BinaryWriter bw)
        {
            // BinaryWriter.Write(string) throws on null, hence the empty-string fallbacks on every
            // string field.
            bw.Write(CPUs ?? string.Empty);
            bw.Write(ProcessId);
            bw.Write(ProcessToString ?? string.Empty);
            // The count comes before the components so that Read can size its array before reading
            // them.
            bw.Write(Components.Length);
            foreach (TorlerenComponent component in Components)
            {
                component.Write(bw);
            }
            // State is stored as its int value; aliases share values, so Online and Running write
            // the same number.
            bw.Write((int)State);
            bw.Write(SupportsReload);
            bw.Write(Message ?? string.Empty);
            bw.Write(Gas);
            bw.Write(SysAbortExit);
            bw.Write(ExceptionExit);
            bw.Write(AbnormalExit);
            // ToBinary keeps the DateTimeKind along with the ticks, and FromBinary in Read
            // restores both.
            bw.Write(StartTime.ToBinary());
            bw.Write(ProcessRunning);
            bw.Write(InDemoMode);
            bw.Write(ProcessIs64bit);
        }

        public static TorlerenProcessInfo Read(BinaryReader br)
        {
            string cpus = br.ReadString();
            int processId = br.ReadInt32();
            string processToString = br.ReadString();
            var components = new TorlerenComponent[br.ReadInt32()];
            for (int i = 0; i < components.Length; i++)
            {
                components[i] = TorlerenComponent.Read(br);
            }
            // The int is cast without a range check, so a value no name covers stays in the enum
            // as a bare number.
            var state = (InstanceStateEnum)br.ReadInt32();
            bool supportsReload = br.ReadBoolean();
            string message = br.ReadString();
            int gas = br.ReadInt32();
            bool sysAbortExit = br.ReadBoolean(), exceptionExit = br.ReadBoolean(), abnormalExit = br.ReadBoolean();
            DateTime startTime = DateTime.FromBinary(br.ReadInt64());
            bool processRunning = br.ReadBoolean(), inDemoMode = br.ReadBoolean(), processIs64bit = br.ReadBoolean();
            return new TorlerenProcessInfo(cpus, processId, processToString, components, state, supportsReload, message, gas,
                sysAbortExit, exceptionExit, abnormalExit, startTime, processRunning, inDemoMode, processIs64bit);
        }
    }
}
