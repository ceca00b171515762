/*
 * Sends one request and reads one reply over a framed stream, turning the reply frame into the
 * body class registered for its type. Calls are serialized by a lock. In pipe mode each call opens
 * and closes its own connection; in stream mode the given stream stays open across calls until
 * Dispose. Derived clients call SendReceive and map result-only replies with
 * HandleResultOnlyResponse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using IXRORIO.Client.DataStore.Messages;
using IXRORIO.Client.DataStore.Properties;
using IXRORIO.Client.DataStore.Transport;
using Microsoft.Extensions.Logging;

namespace IXRORIO.Client.DataStore
{
    /// <summary>
    /// Request and reply over the service's pipe: one connection per call, or one given open stream
    /// for all calls. Transport failures come back as a result-only body, never as an exception.
    /// </summary>
    public abstract class ClientBase : IDisposable
    {
        /// <summary>
        /// Reply body class for each reply type, from the <see cref="MessageBodyAttribute"/> tags.
        /// </summary>
        private static readonly Dictionary<ResponseMessageType, Type> ResponseBodies = typeof(MessageBodyAttribute).Assembly.GetTypes()
            .Select(t => new { Type = t, Tag = t.GetCustomAttribute<MessageBodyAttribute>() })
            .Where(x => x.Tag != null && !x.Tag.IsRequest)
            .ToDictionary(x => (ResponseMessageType)x.Tag.MessageType, x => x.Type);

        /// <summary>
        /// Guards both the stream field and each request-reply exchange, so two threads never
        /// interleave frames on one stream and Dispose cannot close it mid-call.
        /// </summary>
        private readonly object sync = new object();
        private readonly string pipeName;
        private readonly DataStoreOptions options;
        private readonly int maximumMessageLength;
        private readonly ILogger logger;
        private IClientStream stream;

        /// <summary>
        /// Pipe mode: no stream is kept, so every call connects to pipeName with the options'
        /// connect timeout.
        /// </summary>
        protected ClientBase(string pipeName, DataStoreOptions options, int maximumMessageLength, ILogger logger)
        {
            ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(pipeName, nameof(pipeName));
            ThrowHelper.ThrowIfArgumentNull(options, nameof(options));
            this.pipeName = pipeName;
            this.options = options;
            this.maximumMessageLength = maximumMessageLength;
            this.logger = logger;
        }

        /// <summary>
        /// Stream mode: the message limit is fixed at 1,048,576 bytes (1024 × 1024), and calls go
        /// over this stream instead of opening a pipe.
        /// </summary>
        protected ClientBase(IClientStream stream, ILogger logger)
        {
            ThrowHelper.ThrowIfArgumentNull(stream, nameof(stream));
            this.stream = stream;
            this.maximumMessageLength = 1024 * 1024;
            this.logger = logger;
        }

        /// <summary>
        /// Sends the request and returns the reply body: the expected one, a result-only body, or
        /// null for any other reply.
        /// </summary>
        protected object SendReceive(RequestMessageType requestType, object body, ResponseMessageType responseType)
        {
            lock (sync)
            {
                IClientStream connection = stream;
                try
                {
                    if (connection == null)
                    {
                        // A per-call connection; a connect timeout or refusal thrown here falls
                        // into the catch blocks below.
                        connection = new PipeClientStream(pipeName, options.ConnectTimeout);
                    }

                    using (var buffer = new MemoryStream())
                    {
                        new DataContractJsonSerializer(body.GetType()).WriteObject(buffer, body);
                        MessageFrame.Write(connection.Stream, (ushort)requestType, buffer.ToArray(), maximumMessageLength);
                    }

                    // A peer that closes before sending a frame is reported as
                    // EndOfStreamException, which is an IOException and so becomes a Failure
                    // result.
                    if (!MessageFrame.TryRead(connection.Stream, maximumMessageLength, out var messageType, out var reply))
                    {
                        throw new EndOfStreamException();
                    }

                    var replyType = (ResponseMessageType)messageType;
                    // A reply is accepted only if it is the expected type or ResultOnly and has a
                    // registered body class; for example, a GetNames reply to a request expecting
                    // SingleValue returns null.
                    if ((replyType != responseType && replyType != ResponseMessageType.ResultOnly) || !ResponseBodies.TryGetValue(replyType, out var bodyType))
                    {
                        logger?.LogTrace("ClientBase - unexpected reply {0} to {1}.", replyType, requestType);
                        return null;
                    }

                    using (var buffer = new MemoryStream(reply))
                    {
                        return new DataContractJsonSerializer(bodyType).ReadObject(buffer);
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    // A refused connection becomes BrokerError rather than Failure, so callers can
                    // tell refusal apart from a failed request.
                    logger?.LogTrace("ClientBase - access to the service refused: {0}", ex.Message);
                    return new ResultOnlyResponseBody { Result = ResultCode.BrokerError, ErrorMessage = ex.Message };
                }
                catch (Exception ex) when (ex is IOException || ex is TimeoutException || ex is SerializationException)
                {
                    logger?.LogTrace("ClientBase - {0} failed: {1}", requestType, ex.Message);
                    return new ResultOnlyResponseBody { Result = ResultCode.Failure, ErrorMessage = ex.Message };
                }
                finally
                {
                    // Only a connection opened for this call is closed, and the given stream is
                    // kept; it can be null here when connecting threw.
                    if (connection != stream)
                    {
                        connection?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Maps a reply that should be result-only to a <see cref="StorageResult"/>.
        /// </summary>
        protected static StorageResult HandleResultOnlyResponse(object response)
        {
            // Any other reply body, including null from SendReceive, maps to Failure with the
            // resource message.
            var resultOnlyResponse = response as ResultOnlyResponseBody;
            if (resultOnlyResponse != null)
            {
                return new StorageResult(resultOnlyResponse.Result, resultOnlyResponse.ErrorMessage);
            }

            return new StorageResult(ResultCode.Failure, Resources.ResponseUnexpectedMessageTypeReceived);
        }

        public void Dispose()
        {
            lock (sync)
            {
                // Taken under the lock, so a call in progress finishes before the stream closes.
                stream?.Dispose();
                stream = null;
            }
        }
    }
}
