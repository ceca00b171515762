using System;
using System.Collections.Generic;
using System.Reflection;
using Torleren.Platform.Tasks;

namespace Torleren.Platform.Transport
{
    /// <summary>
    /// Routes a received message to the method of <typeparamref name="T"/> that carries
    /// [MessageHandler(typeof(message type))]; the methods are found once, by reflection, on T and its
    /// base classes. A message type without a handler of its own goes to the handler of its nearest base type.
    /// </summary>
    public class MessageDispatcher<T>
    {
        private readonly Dictionary<Type, MethodInfo> _handlers = new Dictionary<Type, MethodInfo>();

        public MessageDispatcher()
        {
            for (Type type = typeof(T); type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    foreach (MessageHandlerAttribute attribute in method.GetCustomAttributes(typeof(MessageHandlerAttribute), false))
                    {
                        // A handler declared on the derived class wins over one of a base class.
                        if (!_handlers.ContainsKey(attribute.MessageType))
                        {
                            _handlers.Add(attribute.MessageType, method);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Calls the handler for the message on the target; false when T has none for its type.
        /// </summary>
        public bool Dispatch(T target, SessionProxy sender, IMessage message, ITask originatingTask)
        {
            for (Type type = message.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method;
                if (_handlers.TryGetValue(type, out method))
                {
                    try
                    {
                        method.Invoke(target, new object[] { sender, message, originatingTask });
                    }
                    catch (TargetInvocationException ex)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    }
                    return true;
                }
            }
            return false;
        }
    }
}
