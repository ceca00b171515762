/*
 * Request body naming a secret and a set of rights. It has no reply tag, so it is only ever sent.
 * Its version defaults to 2, and the rights are written as "acc".
 */
using System.Runtime.Serialization;

namespace IXRORIO.Client.DataStore.Messages
{
    [DataContract]
    public sealed class CanAccessRequestBody
    {
        public CanAccessRequestBody()
        {
            Version = 2;
        }

        [DataMember(Name = "v", IsRequired = true, Order = 1)]
        public int Version { get; set; }

        [DataMember(IsRequired = true, Order = 2)]
        public string Name { get; set; }

        [DataMember(Name = "acc", IsRequired = true, Order = 3)]
        public AccessMask Access { get; set; }
    }
}
