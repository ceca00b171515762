/*
 * Request body whose only payload is a required version field, serialized as "v" and defaulting to
 * 2.
 */
using System;
using System.Runtime.Serialization;

namespace IXRORIO.Client.DataStore.Messages
{
    [DataContract]
    public class GetNamesRequestBody
    {
        public GetNamesRequestBody()
        {
            Version = 2;
        }

        [DataMember(Name = "v", IsRequired = true, Order = 1)]
        public int Version { get; set; }
    }
}
