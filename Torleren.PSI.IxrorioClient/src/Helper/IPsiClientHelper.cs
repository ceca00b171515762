/*
 * Declares how a tag is read from, or written to, a PSI client through a task queue.
 */
namespace Torleren.PSI.IxrorioClient.Helper;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torleren.Platform.PSI;
using Torleren.Platform.PSI.Client;
using Torleren.Platform.Tasks;

/// <summary>
/// PSI client helper.
/// </summary>
public interface IPsiClientHelper
{
    Task<TagValue> ReadTagAsync(ITaskQueue taskQueue, TagReference tagReference, IClient client);

    /// <summary>
    /// The write result pairs the write status with a list of attributes.
    /// </summary>
    Task<Tuple<TagWriteStatus, IList<PSIAttribute>>> WriteTagAsync(ITaskQueue taskQueue, TagReference tagReference, IClient client, TagValue tagValue, int index);
}
