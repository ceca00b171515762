namespace Torleren.PelnoVik.PlatformPipes
{
    using Torleren.PelnoVik.PlatformMessages;
    using Torleren.Platform.Tasks;
    using Torleren.Platform.Transport;

    /// <summary>The half of the proxy that the decompiled file lacks: messages from the runtime manager go to the kernel.</summary>
    public partial class PlatformRuntimeManagerSessionProxy
    {
        private void RuntimeManagerMessageHandler(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            var runtimeManagerMessage = (RuntimeManagerMessage)message;
            Module1.PlatformHostRuntimeManagerMessage(MessageTypeToInt(runtimeManagerMessage.Type), runtimeManagerMessage.IntField, runtimeManagerMessage.StringField);
        }
    }
}
