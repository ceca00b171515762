using System;
using System.IO;
using System.Text;
using Torleren.Platform.Tasks;

namespace Torleren.Platform.Transport
{
    /// <summary>
    /// Marks a message that a session can carry. A message crosses the wire through
    /// <see cref="ISelfSerializable"/>.
    /// </summary>
    public interface IMessage
    {
    }

    /// <summary>
    /// An object that writes and reads its own fields; each method returns the byte count it accounts for.
    /// </summary>
    public interface ISelfSerializable
    {
        int Serialize(BinaryWriter bw, MessageVersion version);

        int Deserialize(BinaryReader br, MessageVersion version);

        int Size(MessageVersion version);
    }

    /// <summary>
    /// The user a message is sent on behalf of.
    /// </summary>
    public interface IUser
    {
        string UserName { get; }
    }

    /// <summary>
    /// Marks a method of a dispatcher target as the handler for one message type; the method takes
    /// (SessionProxy sender, IMessage message, ITask originatingTask).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class MessageHandlerAttribute : Attribute
    {
        public MessageHandlerAttribute(Type messageType)
        {
            MessageType = messageType;
        }

        public Type MessageType { get; private set; }
    }

    /// <summary>
    /// Called for a received message; originatingTask is the task of the request a reply answers, else null.
    /// </summary>
    public delegate void ReceivedMessageHandler(SessionProxy sender, IMessage message, ITask originatingTask);

    /// <summary>
    /// Called when a session proxy connects or disconnects.
    /// </summary>
    public delegate void SessionClientEventHandler(SessionProxy sender);

    /// <summary>
    /// Called when a listener has accepted a new session.
    /// </summary>
    public delegate void SessionAddedEventHandler(ISession session);

    public enum SessionAuthenticationLevel
    {
        None,
        ViewOnly,
        Authenticated
    }

    /// <summary>
    /// Helpers for the sizes that ISelfSerializable.Size reports.
    /// </summary>
    public static class SerializationHelper
    {
        /// <summary>
        /// The number of bytes the string takes in the encoding, without any length prefix; 0 for null.
        /// </summary>
        public static int GetByteCount(string value, Encoding encoding)
        {
            return value == null ? 0 : encoding.GetByteCount(value);
        }
    }
}
