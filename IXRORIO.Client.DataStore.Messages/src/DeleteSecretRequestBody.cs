/*
 * Data contract naming a secret to delete, serialized with a required version field first and the
 * name second.
 */
using System;
using System.Runtime.Serialization;

namespace IXRORIO.Client.DataStore.Messages
{
    [DataContract]
    public class DeleteSecretRequestBody
    {
        public DeleteSecretRequestBody()
        {
            // New instances default to version 2.
            Version = 2;
        }

        [DataMember(Name = "v", IsRequired = true, Order =1)]
        public int Version { get; set; }

        [DataMember(IsRequired = true, Order = 2)]
        public string Name { get; set; }

    }
}
