using System;
using System.IO;

namespace IXRORIO.Client.DataStore.Transport
{
    /// <summary>
    /// An open, two-way connection to the data store service.
    /// </summary>
    public interface IClientStream : IDisposable
    {
        Stream Stream { get; }
    }
}
