/*
 * Response body that returns a list of names, tagged with the GetNames response type so
 * MessageBodyAttribute can map it to a numeric message code.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IXRORIO.Client.DataStore.Messages
{
    [DataContract]
    [MessageBody(ResponseMessageType.GetNames)]
    public class GetNamesResponseBody
    {
        public GetNamesResponseBody()
        {
            Version = 2;
        }
        [DataMember(Name = "v", IsRequired = true, Order = 1)]
        public int Version { get; set; }

        /// <summary>
        /// IsRequired is false here, so the list may be absent from the serialized form.
        /// </summary>
        [DataMember(Order = 2)]
        public IEnumerable<string> Names { get; set; }
    }
}
