/*
 * Verifies that a second single-instance endpoint, built with false, delivers its message to the
 * first one, built with true, whose MessageReceived handler records the text and signals the
 * waiting test.
 */
using System.Threading;
using Torleren.PelnoVik.InterProcessComms;
using Torleren.PelnoVik.RuntimeManager;
using Xunit;

namespace RuntimeManager.Tests
{
    [Collection("RuntimeManagerPipe")]
    public class SingleInstanceTests
    {
        [Fact]
        public void SecondStartHandsItsArgumentsToTheFirst()
        {
            var first = new SingleInstanceMessageCommunication(true);
            string received = null;
            var done = new ManualResetEventSlim();
            // Trailing NUL characters are trimmed from the field, while the NUL between the two
            // arguments stays, as the final assertion expects.
            first.MessageReceived += (s, e) => { received = e.Message.StringField.TrimEnd('\0'); done.Set(); };
            try
            {
                var second = new SingleInstanceMessageCommunication(false);
                Assert.True(second.SendMessage(new CommunicationMessage(null, -1, CommunicationMessageTypeEnum.MsgFailStop, 0, "-Ia.ini\0-N")));
                Assert.True(done.Wait(10000));
                Assert.Equal("-Ia.ini\0-N", received);
                second.ShutDown();
            }
            finally
            {
                first.ShutDown();
            }
        }
    }
}
