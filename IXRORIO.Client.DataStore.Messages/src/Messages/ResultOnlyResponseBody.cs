/*
 * Reply body holding just a result code and an optional message. ClientBase also builds one itself
 * to report transport failures, so callers see both kinds of failure the same way.
 */
using System.Runtime.Serialization;

namespace IXRORIO.Client.DataStore.Messages
{
    [DataContract]
    [MessageBody(ResponseMessageType.ResultOnly)]
    public sealed class ResultOnlyResponseBody
    {
        public ResultOnlyResponseBody()
        {
            Version = 2;
        }

        [DataMember(Name = "v", IsRequired = true, Order = 1)]
        public int Version { get; set; }

        [DataMember(IsRequired = true, Order = 2)]
        public ResultCode Result { get; set; }

        [DataMember(Order = 3)]
        public string ErrorMessage { get; set; }
    }
}
