using System.Runtime.Serialization;

namespace IXRORIO.Client.DataStore.Messages
{
    [DataContract]
    [MessageBody(ResponseMessageType.SingleValue)]
    public sealed class SingleValueResponseBody
    {
        /// <summary>
        /// Version 4 marks a value that is machine-scope protected ciphertext.
        /// </summary>
        public SingleValueResponseBody()
        {
            Version = 4;
        }

        [DataMember(Name = "v", IsRequired = true, Order = 1)]
        public int Version { get; set; }

        [DataMember(Order = 2)]
        public string Value { get; set; }
    }
}
