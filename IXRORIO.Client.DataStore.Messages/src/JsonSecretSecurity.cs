/*
 * Security descriptor for a secret: a versioned, required collection of module access rules.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IXRORIO.Client.DataStore.Messages
{
    [DataContract]
    public sealed class JsonSecretSecurity
    {
        public JsonSecretSecurity()
        {
            Version = 2;
        }

        [DataMember(Name = "v", IsRequired = true, Order = 1)]
        public int Version { get; set; }

        /// <summary>
        /// Each element names a target module file and, optionally, a host application file.
        /// </summary>
        [DataMember(IsRequired = true, Order = 2)]
        public IEnumerable<JsonModuleAccessRule> AccessRules { get; set; }
    }
}
