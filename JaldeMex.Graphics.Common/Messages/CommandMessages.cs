/*
 * Defines the binary wire form of the IDE's commands to the graphics editor and of their
 * acknowledgements. EditorMessage supplies string helpers and computes sizes by serializing.
 * TaskMessage starts every request and acknowledgement with its Int32 TaskId, and each subclass
 * writes its own fields after calling the base Write and reads them back in the same order.
 * Strings carry a presence flag so null survives the round trip, and string arrays use a count of
 * -1 for null. No message here uses the MessageVersion argument, so every version has the same
 * layout.
 */
using System.IO;
using Torleren.Platform.Transport;

namespace JaldeMex.Graphics.Common.Messages
{
    /// <summary>
    /// A command of the IDE to the graphics editor, or its acknowledgement, sent over the editor's named pipe.
    /// Requests and their acknowledgements carry the same TaskId.
    /// </summary>
    public abstract class EditorMessage : IMessage, ISelfSerializable
    {
        /// <summary>
        /// Returns the byte count written, taken from the stream position before and after Write.
        /// An OpenMessage with task 7, project "P" and graphic null gives 4 (id) + 1 (flag) + 2
        /// (length-prefixed "P") + 1 (flag) = 8 bytes.
        /// </summary>
        public int Serialize(BinaryWriter bw, MessageVersion version)
        {
            var start = bw.BaseStream.Position;
            this.Write(bw);
            return (int)(bw.BaseStream.Position - start);
        }

        /// <summary>
        /// Mirrors Serialize: it reads through the subclass's Read and reports how many bytes were
        /// consumed.
        /// </summary>
        public int Deserialize(BinaryReader br, MessageVersion version)
        {
            var start = br.BaseStream.Position;
            this.Read(br);
            return (int)(br.BaseStream.Position - start);
        }

        /// <summary>
        /// Computes the size by serializing into a scratch memory stream that is then discarded.
        /// The result agrees with Serialize, but each call costs a full write.
        /// </summary>
        public int Size(MessageVersion version)
        {
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                return this.Serialize(bw, version);
            }
        }

        /// <summary>
        /// Write and Read must handle the same fields in the same order; any mismatch shifts every
        /// later field on the receiving side.
        /// </summary>
        protected abstract void Write(BinaryWriter bw);

        protected abstract void Read(BinaryReader br);

        /// <summary>
        /// A bool flag comes first. False alone stands for null; true is followed by the
        /// length-prefixed string written by BinaryWriter.
        /// </summary>
        protected static void WriteString(BinaryWriter bw, string value)
        {
            bw.Write(value != null);
            if (value != null)
            {
                bw.Write(value);
            }
        }

        /// <summary>
        /// Reads the flag written by WriteString and returns null when it is false, without reading
        /// any further.
        /// </summary>
        protected static string ReadString(BinaryReader br) => br.ReadBoolean() ? br.ReadString() : null;

        /// <summary>
        /// Writes -1 for a null array so ReadStrings can tell it from an empty one, which has count
        /// 0. Each element then goes through WriteString, so null elements survive: {"a", null}
        /// becomes 2, true, "a", false.
        /// </summary>
        protected static void WriteStrings(BinaryWriter bw, string[] values)
        {
            bw.Write(values?.Length ?? -1);
            foreach (var value in values ?? new string[0])
            {
                WriteString(bw, value);
            }
        }

        protected static string[] ReadStrings(BinaryReader br)
        {
            // Any negative count reads back as null, not only -1.
            var count = br.ReadInt32();
            if (count < 0)
            {
                return null;
            }

            // Reads exactly count flagged strings; a count larger than the data in the stream
            // makes the reader fail at the end of the stream.
            var values = new string[count];
            for (var i = 0; i < count; i++)
            {
                values[i] = ReadString(br);
            }

            return values;
        }
    }

    /// <summary>A message that names its request with a TaskId.</summary>
    public abstract class TaskMessage : EditorMessage
    {
        protected TaskMessage(int taskId)
        {
            this.TaskId = taskId;
        }

        public int TaskId { get; private set; }

        /// <summary>
        /// Written first, so every task message begins with its 4-byte id before the subclass's
        /// fields.
        /// </summary>
        protected override void Write(BinaryWriter bw) => bw.Write(this.TaskId);

        protected override void Read(BinaryReader br) => this.TaskId = br.ReadInt32();
    }

    /// <summary>Open (or bring forward) the editor of a graphic.</summary>
    public sealed class OpenMessage : TaskMessage
    {
        public OpenMessage(string projectName, string graphicName, int taskId)
            : base(taskId)
        {
            this.ProjectName = projectName;
            this.GraphicName = graphicName;
        }

        /// <summary>
        /// The private parameterless constructor, with id 0, leaves every field for Read to fill
        /// when a message is rebuilt from the stream; the other messages follow the same pattern.
        /// </summary>
        private OpenMessage()
            : base(0)
        {
        }

        public string ProjectName { get; private set; }

        public string GraphicName { get; private set; }

        /// <summary>
        /// Calls the base first so the id precedes the names; Read below follows the same order.
        /// </summary>
        protected override void Write(BinaryWriter bw)
        {
            base.Write(bw);
            WriteString(bw, this.ProjectName);
            WriteString(bw, this.GraphicName);
        }

        protected override void Read(BinaryReader br)
        {
            base.Read(br);
            this.ProjectName = ReadString(br);
            this.GraphicName = ReadString(br);
        }
    }

    /// <summary>
    /// Carries the editor's OpenEditorResult back to the OpenEditor request that has the same
    /// TaskId.
    /// </summary>
    public sealed class OpenMessageAck : TaskMessage
    {
        public OpenMessageAck(OpenEditorResult result, int taskId)
            : base(taskId)
        {
            this.Result = result;
        }

        private OpenMessageAck()
            : base(0)
        {
        }

        public OpenEditorResult Result { get; private set; }

        protected override void Write(BinaryWriter bw)
        {
            base.Write(bw);
            bw.Write((int)this.Result);
        }

        protected override void Read(BinaryReader br)
        {
            base.Read(br);
            // The enum travels as its Int32 value and is cast back unchecked, so a number this
            // side does not declare still arrives as an OpenEditorResult.
            this.Result = (OpenEditorResult)br.ReadInt32();
        }
    }

    /// <summary>
    /// Asks whether an editor for the graphic is open; IsEditorOpenMessageAck returns the answer as
    /// one bool.
    /// </summary>
    public sealed class IsEditorOpenMessage : TaskMessage
    {
        public IsEditorOpenMessage(string project, string graphicName, int taskId)
            : base(taskId)
        {
            this.Project = project;
            this.GraphicName = graphicName;
        }

        private IsEditorOpenMessage()
            : base(0)
        {
        }

        public string Project { get; private set; }

        public string GraphicName { get; private set; }

        protected override void Write(BinaryWriter bw)
        {
            base.Write(bw);
            WriteString(bw, this.Project);
            WriteString(bw, this.GraphicName);
        }

        protected override void Read(BinaryReader br)
        {
            base.Read(br);
            this.Project = ReadString(br);
            this.GraphicName = ReadString(br);
        }
    }

    public sealed class IsEditorOpenMessageAck : TaskMessage
    {
        public IsEditorOpenMessageAck(bool isOpen, int taskId)
            : base(taskId)
        {
            this.IsOpen = isOpen;
        }

        private IsEditorOpenMessageAck()
            : base(0)
        {
        }

        public bool IsOpen { get; private set; }

        protected override void Write(BinaryWriter bw)
        {
            base.Write(bw);
            bw.Write(this.IsOpen);
        }

        protected override void Read(BinaryReader br)
        {
            base.Read(br);
            this.IsOpen = br.ReadBoolean();
        }
    }

    /// <summary>Close editors of a project: those of a folder, the named graphics, or (both null) all.</summary>
    public sealed class CloseEditorsMessage : TaskMessage
    {
        public CloseEditorsMessage(string projectName, string folderName, string[] graphicNames, int taskId)
            : base(taskId)
        {
            this.ProjectName = projectName;
            this.FolderName = folderName;
            this.GraphicNames = graphicNames;
        }

        private CloseEditorsMessage()
            : base(0)
        {
        }

        public string ProjectName { get; private set; }

        public string FolderName { get; private set; }

        public string[] GraphicNames { get; private set; }

        protected override void Write(BinaryWriter bw)
        {
            base.Write(bw);
            WriteString(bw, this.ProjectName);
            WriteString(bw, this.FolderName);
            // GraphicNames uses the array form, so a null list (closing by folder or closing all)
            // is written as count -1 and read back as null.
            WriteStrings(bw, this.GraphicNames);
        }

        protected override void Read(BinaryReader br)
        {
            base.Read(br);
            this.ProjectName = ReadString(br);
            this.FolderName = ReadString(br);
            this.GraphicNames = ReadStrings(br);
        }
    }

    /// <summary>
    /// Carries only the id; its arrival alone acknowledges the close.
    /// </summary>
    public sealed class CloseEditorsMessageAck : TaskMessage
    {
        public CloseEditorsMessageAck(int taskId)
            : base(taskId)
        {
        }

        private CloseEditorsMessageAck()
            : base(0)
        {
        }
    }

    /// <summary>Asks for the dirty editors of the projects (empty = all); also stops new editors until AllowNewEditors.</summary>
    public sealed class GetDirtyEditorsMessage : TaskMessage
    {
        public GetDirtyEditorsMessage(string[] projects, int taskId)
            : base(taskId)
        {
            this.Projects = projects;
        }

        private GetDirtyEditorsMessage()
            : base(0)
        {
        }

        public string[] Projects { get; private set; }

        protected override void Write(BinaryWriter bw)
        {
            base.Write(bw);
            // A null Projects array is written as -1 and read back as null, so the editor can tell
            // it apart from an empty array.
            WriteStrings(bw, this.Projects);
        }

        protected override void Read(BinaryReader br)
        {
            base.Read(br);
            this.Projects = ReadStrings(br);
        }
    }

    /// <summary>
    /// The names come back through the array form, so a null answer from the editor stays null on
    /// the IDE side.
    /// </summary>
    public sealed class GetDirtyEditorsMessageAck : TaskMessage
    {
        public GetDirtyEditorsMessageAck(string[] dirtyEditors, int taskId)
            : base(taskId)
        {
            this.DirtyEditors = dirtyEditors;
        }

        private GetDirtyEditorsMessageAck()
            : base(0)
        {
        }

        /// <summary>"project.graphic" names.</summary>
        public string[] DirtyEditors { get; private set; }

        protected override void Write(BinaryWriter bw)
        {
            base.Write(bw);
            WriteStrings(bw, this.DirtyEditors);
        }

        protected override void Read(BinaryReader br)
        {
            base.Read(br);
            this.DirtyEditors = ReadStrings(br);
        }
    }

    /// <summary>
    /// Has no fields and no TaskId, so it serializes to zero bytes and the message type alone is
    /// the command.
    /// </summary>
    public sealed class AllowNewEditorsMessage : EditorMessage
    {
        protected override void Write(BinaryWriter bw)
        {
        }

        protected override void Read(BinaryReader br)
        {
        }
    }

    /// <summary>
    /// Also zero bytes; Exit sends it as a notification without waiting for an answer.
    /// </summary>
    public sealed class ExitMessage : EditorMessage
    {
        protected override void Write(BinaryWriter bw)
        {
        }

        protected override void Read(BinaryReader br)
        {
        }
    }

    /// <summary>Save and close the dirty editors of the projects (null or empty = all).</summary>
    public sealed class SaveAllMessage : TaskMessage
    {
        public SaveAllMessage(string[] projects, int taskId)
            : base(taskId)
        {
            this.Projects = projects;
        }

        private SaveAllMessage()
            : base(0)
        {
        }

        public string[] Projects { get; private set; }

        protected override void Write(BinaryWriter bw)
        {
            base.Write(bw);
            // Projects goes through the array form, so null reads back as null and an empty array
            // as empty.
            WriteStrings(bw, this.Projects);
        }

        protected override void Read(BinaryReader br)
        {
            base.Read(br);
            this.Projects = ReadStrings(br);
        }
    }

    /// <summary>
    /// Success is the editor's single answer for the whole save; SaveAll falls back to false when
    /// no acknowledgement arrives.
    /// </summary>
    public sealed class SaveAllMessageAck : TaskMessage
    {
        public SaveAllMessageAck(bool success, int taskId)
            : base(taskId)
        {
            this.Success = success;
        }

        private SaveAllMessageAck()
            : base(0)
        {
        }

        public bool Success { get; private set; }

        protected override void Write(BinaryWriter bw)
        {
            base.Write(bw);
            bw.Write(this.Success);
        }

        protected override void Read(BinaryReader br)
        {
            base.Read(br);
            this.Success = br.ReadBoolean();
        }
    }

    /// <summary>
    /// A notification without a TaskId: the stream holds only the flagged project name.
    /// </summary>
    public sealed class ActiveProjectChangedMessage : EditorMessage
    {
        public ActiveProjectChangedMessage(string projectName)
        {
            this.ProjectName = projectName;
        }

        private ActiveProjectChangedMessage()
        {
        }

        public string ProjectName { get; private set; }

        protected override void Write(BinaryWriter bw) => WriteString(bw, this.ProjectName);

        protected override void Read(BinaryReader br) => this.ProjectName = ReadString(br);
    }

    /// <summary>A DBF import starts (Start) or ends; tag updates wait until it ends.</summary>
    public sealed class DbfImportMessage : EditorMessage
    {
        /// <summary>
        /// The whole message is one byte, the bool Start.
        /// </summary>
        public DbfImportMessage(bool start)
        {
            this.Start = start;
        }

        private DbfImportMessage()
        {
        }

        public bool Start { get; private set; }

        protected override void Write(BinaryWriter bw) => bw.Write(this.Start);

        protected override void Read(BinaryReader br) => this.Start = br.ReadBoolean();
    }

    /// <summary>
    /// The IDE's NotifyProjectRemoved sends this and completes with true when
    /// ProjectRemovedMessageAck comes back.
    /// </summary>
    public sealed class ProjectRemovedMessage : TaskMessage
    {
        public ProjectRemovedMessage(string projectName, int taskId)
            : base(taskId)
        {
            this.ProjectName = projectName;
        }

        private ProjectRemovedMessage()
            : base(0)
        {
        }

        public string ProjectName { get; private set; }

        protected override void Write(BinaryWriter bw)
        {
            base.Write(bw);
            WriteString(bw, this.ProjectName);
        }

        protected override void Read(BinaryReader br)
        {
            base.Read(br);
            this.ProjectName = ReadString(br);
        }
    }

    /// <summary>
    /// Like CloseEditorsMessageAck, it carries only the id of the request it answers.
    /// </summary>
    public sealed class ProjectRemovedMessageAck : TaskMessage
    {
        public ProjectRemovedMessageAck(int taskId)
            : base(taskId)
        {
        }

        private ProjectRemovedMessageAck()
            : base(0)
        {
        }
    }
}
