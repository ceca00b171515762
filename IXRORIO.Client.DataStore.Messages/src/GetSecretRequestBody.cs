/*
 * Request body naming a secret to fetch; unlike the delete request, it defaults to version 4.
 */
using System;
using System.Runtime.Serialization;

namespace IXRORIO.Client.DataStore.Messages
{
    [DataContract]
    public class GetSecretRequestBody
    {
        public GetSecretRequestBody()
        {
            Version = 4;
        }

        [DataMember(Name = "v", IsRequired = true, Order =1)]
        public int Version { get; set; }

        /// <summary>
        /// Has no explicit member name, so it serializes under "Name".
        /// </summary>
        [DataMember(IsRequired = true, Order = 2)]
        public string Name { get; set; }
        
    }
}
