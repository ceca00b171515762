using System.Runtime.Serialization;

namespace IXRORIO.Client.DataStore.Messages
{
    [DataContract]
    public sealed class AccessControlRequestBody
    {
        public AccessControlRequestBody()
        {
            Version = 2;
        }

        [DataMember(Name = "v", IsRequired = true, Order = 1)]
        public int Version { get; set; }

        [DataMember(IsRequired = true, Order = 2)]
        public string Name { get; set; }

        /// <summary>
        /// Set for adding or removing a rule, left null for reading the access list.
        /// </summary>
        [DataMember(Order = 3)]
        public JsonUserGroupAccessRule UserGroupRule { get; set; }
    }
}
