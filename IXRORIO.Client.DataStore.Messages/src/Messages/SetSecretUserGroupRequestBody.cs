using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IXRORIO.Client.DataStore.Messages
{
    [DataContract]
    public sealed class SetSecretUserGroupRequestBody
    {
        public SetSecretUserGroupRequestBody()
        {
            Version = 3;
        }

        [DataMember(Name = "v", IsRequired = true, Order = 1)]
        public int Version { get; set; }

        [DataMember(IsRequired = true, Order = 2)]
        public string Name { get; set; }

        /// <summary>
        /// The value as ciphertext, never in clear.
        /// </summary>
        [DataMember(IsRequired = true, Order = 3)]
        public string Value { get; set; }

        /// <summary>
        /// Null keeps the access rules the secret already has.
        /// </summary>
        [DataMember(Order = 4)]
        public IEnumerable<JsonUserGroupAccessRule> AccessRules { get; set; }
    }
}
