/*
 * Describes a file by a required file name and token plus a version field; JsonModuleAccessRule
 * uses it for both its target module and its host application.
 */
using System;
using System.Runtime.Serialization;

namespace IXRORIO.Client.DataStore.Messages
{
    [DataContract]
    public class JsonFileDefinition
    {
        public JsonFileDefinition()
        {
            Version = 2;
        }

        [DataMember(Name = "v", IsRequired = true, Order = 1)]
        public int Version { get; set; }

        [DataMember(IsRequired = true, Order = 2)]
        public string FileName { get; set; }

        [DataMember(IsRequired = true, Order = 3)]
        public string Token { get; set; }
    }
}
