/*
 * Checks that MessageDispatcher finds private handler methods by their MessageHandler attribute,
 * including those declared on a base class, and calls the one matching the message type. A
 * dispatcher for a type with no handlers returns false.
 */
using System.Collections.Generic;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;
using Xunit;

namespace Torleren.Platform.Transport.Tests
{
    public class DispatcherTests
    {
        private class Target
        {
            public readonly List<string> Calls = new List<string>();

            [MessageHandler(typeof(TextMessage))]
            private void OnText(SessionProxy sender, IMessage message, ITask originatingTask)
            {
                Calls.Add("text:" + ((TextMessage)message).Text);
            }
        }

        private class DerivedTarget : Target
        {
            [MessageHandler(typeof(TextReply))]
            private void OnReply(SessionProxy sender, IMessage message, ITask originatingTask)
            {
                // The cast to TextMessage works because TextReply derives from it.
                Calls.Add("reply:" + ((TextMessage)message).Text);
            }
        }

        [Fact]
        public void RoutesEachMessageToTheHandlerOfItsType()
        {
            var target = new DerivedTarget();
            // A dispatcher for DerivedTarget uses both OnReply and the inherited private OnText.
            var dispatcher = new MessageDispatcher<DerivedTarget>();

            Assert.True(dispatcher.Dispatch(target, null, new TextMessage(1, "a"), null));
            Assert.True(dispatcher.Dispatch(target, null, new TextReply(2, "b"), null));
            // Without a handler of its own a reply would fall back to its base type's handler.
            Assert.True(new MessageDispatcher<Target>().Dispatch(target, null, new TextReply(3, "c"), null));
            // MessageDispatcher<object> knows no handlers, so it returns false and adds no call,
            // leaving three entries.
            Assert.False(new MessageDispatcher<object>().Dispatch(target, null, new TextMessage(4, "d"), null));

            Assert.Equal(new[] { "text:a", "reply:b", "text:c" }, target.Calls);
        }
    }
}
