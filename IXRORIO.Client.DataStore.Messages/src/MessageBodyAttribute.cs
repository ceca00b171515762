/*
 * Class attribute that records which message type a body class represents. It stores either a
 * request or a response enum value as a ushort, plus a flag saying which enum it came from.
 */
using System;

namespace IXRORIO.Client.DataStore.Messages
{
    /// <summary>
    /// Inherited is false, so a subclass of a tagged body does not report this attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited =false)]
    public sealed class MessageBodyAttribute:Attribute
    {
        public MessageBodyAttribute(ResponseMessageType responseMessageType)
        {
            // Request and response codes share one ushort field, and IsRequest tells them apart.
            MessageType = (ushort)responseMessageType;
            IsRequest = false;
        }

        public MessageBodyAttribute(RequestMessageType requestMessageType)
        {
            MessageType = (ushort)requestMessageType;
            IsRequest = true;
        }

        public ushort MessageType { get; private set; }

        public bool IsRequest { get; private set; }
    }
}
