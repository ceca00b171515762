/*
 * Access rule that grants an access mask to an identity within a context type; all four members
 * are required and are serialized under short names.
 */
using System;
using System.Runtime.Serialization;

namespace IXRORIO.Client.DataStore.Messages
{
    [DataContract]
    public sealed class JsonUserGroupAccessRule
    {
        public JsonUserGroupAccessRule()
        {
            // Defaults to 3, while most bodies here default to 2.
            Version = 3;
        }

        [DataMember(Name = "v", IsRequired = true, Order = 1)]
        public int Version { get; set; }

        [DataMember(Name = "ctx", IsRequired = true, Order = 2)]
        public AccessContextType ContextType { get; set; }

        [DataMember(Name = "id", IsRequired = true, Order = 3)]
        public string Identity { get; set; }

        [DataMember(Name = "acc", IsRequired = true, Order = 4)]
        public AccessMask Access { get; set; }
    }
}
