/*
 * Sealed request body asking for the details of one process, identified by an integer serialized
 * as "id" after the version field.
 */
using System;
using System.Runtime.Serialization;

namespace IXRORIO.Client.DataStore.Messages
{
    [DataContract]
    public sealed class GetProcessDetailRequestBody
    {
        public GetProcessDetailRequestBody()
        {
            Version = 2;
        }

        [DataMember(Name = "v", IsRequired = true, Order = 1)]
        public int Version { get; set; }

        [DataMember(Name = "id", IsRequired = true, Order = 2)]
        public int ProcessId { get; set; }
    }
}
