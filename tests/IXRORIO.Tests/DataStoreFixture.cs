using System;
using DataStoreService;
using Xunit;

namespace IXRORIO.Tests
{
    /// <summary>
    /// One data store stand-in on the fixed pipe name for every test that needs it.
    /// </summary>
    public sealed class DataStoreFixture : IDisposable
    {
        private readonly DataStoreServiceHost service = DataStoreServiceHost.Start();

        public void Dispose() => service.Dispose();
    }

    [CollectionDefinition("DataStore")]
    public sealed class DataStoreCollection : ICollectionFixture<DataStoreFixture>
    {
    }
}
