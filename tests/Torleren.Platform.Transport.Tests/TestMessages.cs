/*
 * A minimal self-serializing message carrying an int id and a string, plus a subclass that only
 * gives replies a distinct type for handler lookup.
 */
using System.IO;
using Torleren.Platform.Transport;

namespace Torleren.Platform.Transport.Tests
{
    public class TextMessage : IMessage, ISelfSerializable
    {
        public TextMessage(int taskId, string text)
        {
            TaskId = taskId;
            Text = text;
        }

        public int TaskId { get; private set; }
        public string Text { get; private set; }

        public int Serialize(BinaryWriter bw, MessageVersion version)
        {
            bw.Write(TaskId);
            bw.Write(Text);
            return Size(version);
        }

        public int Deserialize(BinaryReader br, MessageVersion version)
        {
            TaskId = br.ReadInt32();
            Text = br.ReadString();
            return Size(version);
        }

        public int Size(MessageVersion version)
        {
            // Four bytes for the id plus the string's count from SerializationHelper; Serialize
            // and Deserialize return this value rather than counting the bytes they moved.
            return 4 + SerializationHelper.GetByteCount(Text, System.Text.Encoding.UTF8);
        }
    }

    public class TextReply : TextMessage
    {
        public TextReply(int taskId, string text) : base(taskId, text)
        {
        }
    }
}
