/*
 * Sealed response body that returns process details as a sequence of strings, tagged with the
 * GetProcessDetail response type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IXRORIO.Client.DataStore.Messages
{
    [DataContract]
    [MessageBody(ResponseMessageType.GetProcessDetail)]
    public sealed class GetProcessDetailResponseBody
    {
        public GetProcessDetailResponseBody()
        {
            Version = 2;
        }

        [DataMember(Name = "v", IsRequired = true, Order = 1)]
        public int Version { get; set; }

        /// <summary>
        /// Optional, so a serialized body may leave the detail element out.
        /// </summary>
        [DataMember(Order = 2)]
        public IEnumerable<string> Detail { get; set; }
    }
}
