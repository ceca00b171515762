using System.IO;
using Torleren.Platform.Transport;

namespace Melnovo.Scada.Cloud.Common
{
    /// <summary>
    /// A message between the IDE and the cloud uploader over the uploader's pipe: a TaskId (0 for notices), a
    /// project name, a flag and a number (a result or reason code), as the message type needs them.
    /// </summary>
    public abstract class UploaderMessage : IMessage, ISelfSerializable
    {
        public int TaskId { get; set; }

        public string ProjectName { get; set; }

        public bool Flag { get; set; }

        public int Code { get; set; }

        public int Serialize(BinaryWriter bw, MessageVersion version)
        {
            var start = bw.BaseStream.Position;
            bw.Write(this.TaskId);
            bw.Write(this.ProjectName ?? string.Empty);
            bw.Write(this.Flag);
            bw.Write(this.Code);
            return (int)(bw.BaseStream.Position - start);
        }

        public int Deserialize(BinaryReader br, MessageVersion version)
        {
            var start = br.BaseStream.Position;
            this.TaskId = br.ReadInt32();
            this.ProjectName = br.ReadString();
            this.Flag = br.ReadBoolean();
            this.Code = br.ReadInt32();
            return (int)(br.BaseStream.Position - start);
        }

        public int Size(MessageVersion version)
        {
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                return this.Serialize(bw, version);
            }
        }
    }

    public sealed class PrepareForUploadMessage : UploaderMessage { }

    /// <summary>Code: the CloudUploadResult.</summary>
    public sealed class PrepareForUploadMessageAck : UploaderMessage { }

    /// <summary>Flag: this is a retry.</summary>
    public sealed class StartUploadMessage : UploaderMessage { }

    /// <summary>Code: the CloudUploadResult.</summary>
    public sealed class StartUploadMessageAck : UploaderMessage { }

    public sealed class AbortUploadMessage : UploaderMessage { }

    public sealed class CheckUploadingIsPendingMessage : UploaderMessage { }

    /// <summary>Flag: an upload is pending.</summary>
    public sealed class CheckUploadingIsPendingMessageAck : UploaderMessage { }

    public sealed class UploaderExitMessage : UploaderMessage { }

    /// <summary>From the uploader: the upload has progressed.</summary>
    public sealed class UploadProgressMessage : UploaderMessage { }

    /// <summary>From the uploader: preparation ended. Code: the CloudUploadResult; Flag unused; ProjectName unused.</summary>
    public sealed class PrepareCompletedMessage : UploaderMessage
    {
        public ErrorReasonCode Reason { get => (ErrorReasonCode)(this.Code >> 16); }

        public CloudUploadResult Result { get => (CloudUploadResult)(this.Code & 0xFFFF); }

        public static PrepareCompletedMessage Create(CloudUploadResult result, ErrorReasonCode reason) =>
            new PrepareCompletedMessage { Code = ((int)reason << 16) | (int)result };
    }

    /// <summary>From the uploader: the upload ended. Code: the CloudUploadResult.</summary>
    public sealed class UploadCompletedMessage : UploaderMessage { }
}
