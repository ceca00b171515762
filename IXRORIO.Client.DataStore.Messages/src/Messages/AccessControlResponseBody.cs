/*
 * Reply body listing a secret's access rules. Its tag registers it as the body class for
 * GetAccessControl replies, and its version defaults to 3, written as "v".
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IXRORIO.Client.DataStore.Messages
{
    [DataContract]
    [MessageBody(ResponseMessageType.GetAccessControl)]
    public sealed class AccessControlResponseBody
    {
        public AccessControlResponseBody()
        {
            Version = 3;
        }

        [DataMember(Name = "v", IsRequired = true, Order = 1)]
        public int Version { get; set; }

        [DataMember(Order = 2)]
        public IEnumerable<JsonUserGroupAccessRule> AccessRules { get; set; }
    }
}
