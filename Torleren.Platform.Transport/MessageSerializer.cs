using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Text;

namespace Torleren.Platform.Transport
{
    /// <summary>
    /// Turns a message into the payload of a message frame and back: the message type's name, then the
    /// message's own ISelfSerializable fields. The receiving side creates the message empty and lets it
    /// read itself.
    /// </summary>
    internal static class MessageSerializer
    {
        private static readonly ConcurrentDictionary<string, Type> Types = new ConcurrentDictionary<string, Type>();

        public static byte[] Write(IMessage message, MessageVersion version)
        {
            var serializable = message as ISelfSerializable;
            if (serializable == null)
            {
                throw new ArgumentException("Message " + message.GetType().FullName + " does not implement ISelfSerializable.");
            }
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms, Encoding.UTF8))
            {
                Type type = message.GetType();
                bw.Write(type.FullName + ", " + type.Assembly.GetName().Name);
                serializable.Serialize(bw, version);
                bw.Flush();
                return ms.ToArray();
            }
        }

        public static IMessage Read(byte[] payload, MessageVersion version)
        {
            using (var br = new BinaryReader(new MemoryStream(payload), Encoding.UTF8))
            {
                string typeName = br.ReadString();
                Type type = Types.GetOrAdd(typeName, FindType);
                if (type == null)
                {
                    throw new InvalidDataException("Unknown message type " + typeName + ".");
                }
                var message = (ISelfSerializable)CreateEmpty(type);
                message.Deserialize(br, version);
                return (IMessage)message;
            }
        }

        private static Type FindType(string typeName)
        {
            Type type = Type.GetType(typeName, false);
            if (type != null)
            {
                return type;
            }
            string fullName = typeName.Split(',')[0];
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(fullName, false);
                if (type != null)
                {
                    return type;
                }
            }
            return null;
        }

        private static object CreateEmpty(Type type)
        {
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor != null)
            {
                return ctor.Invoke(null);
            }
            // Messages without an empty constructor are created bare; Deserialize fills every field.
#if NETFRAMEWORK
            return System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
#else
            return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
#endif
        }
    }
}
