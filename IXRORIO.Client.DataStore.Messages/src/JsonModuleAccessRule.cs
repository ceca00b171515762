/*
 * Access rule pairing a required target module with an optional common host application, each a
 * JsonFileDefinition serialized in order after the version.
 */
using System;
using System.Runtime.Serialization;

namespace IXRORIO.Client.DataStore.Messages
{
    [DataContract]
    public sealed class JsonModuleAccessRule
    {
        public JsonModuleAccessRule()
        {
            Version = 2;
        }

        [DataMember(Name = "v", IsRequired = true, Order = 1)]
        public int Version { get; set; }

        [DataMember(IsRequired = true, Order = 2)]
        public JsonFileDefinition TargetModule { get; set; }

        /// <summary>
        /// Not required, so this may be absent when serialized.
        /// </summary>
        [DataMember(Order = 3)]
        public JsonFileDefinition CommonHostApplication { get; set; }
    }
}
