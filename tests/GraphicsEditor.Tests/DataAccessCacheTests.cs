/*
 * Checks that DataAccessCache hands out one shared data access per project name, lets the
 * underlying instance see Init only once, and disposes it only when a later request finds it
 * unused. A counting IDataAccess records Init and Dispose calls. A factory keeps every instance it
 * creates, in creation order, so the test can inspect the underlying objects behind the handles
 * the cache returns.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using JaldeMex.Common.FileWatcher;
using JaldeMex.Graphics.Analyzer;
using JaldeMex.Graphics.Browser;
using JaldeMex.Graphics.Common;
using JaldeMex.Graphics.Editor;
using JaldeMex.Graphics.Model;
using JaldeMex.SCADASystem;
using Xunit;

namespace GraphicsEditor.Tests
{
    public class DataAccessCacheTests
    {
        /// <summary>
        /// Init bumps Inits and Dispose bumps Disposals, so the test can count how often the cache
        /// passes these calls through. IsReady turns true after the first Init.
        /// </summary>
        private sealed class CountingDataAccess : IDataAccess
        {
            public int Inits;
            public int Disposals;

            public event EventHandler<LibraryGraphChangeEventArgs> ItemsChanged;

            public event EventHandler<DspSymGeniesChangedEventArgs> DspSymGeniesChanged;

            public event EventHandler ContentTypesChanged;

            public bool IsReady => this.Inits > 0;

            public string ActiveProject => null;

            public IEnumerable<string> ContentTypes => new string[0];

            public Task Init(IReadOnlyCollection<string> projects, string activeProject)
            {
                this.Inits++;
                return Task.CompletedTask;
            }

            public void Reset()
            {
            }

            public IEnumerable<string> GetProjects(string library, bool excludeSystemProjects) => null;

            public bool IsSystemProject(string project) => false;

            public IEnumerable<string> GetLibraries(string project, bool excludeSystemProjects) => null;

            public IEnumerable<ILibraryItem> GetItems(string project, string library, bool excludeSystemProjects, bool includeChildLibraries, IList<GraphicType> itemTypes) => null;

            public IEnumerable<ILibraryItem> GetAllItems() => null;

            public bool IsItemMatch(ILibraryItem item, string project, string library, bool excludeSystemProjects, bool includeChildLibraries, IList<GraphicType> itemTypes) => false;

            public bool IsDspSymGenie(LibraryPage identity) => false;

            public bool IsDuplicateItem(ILibraryItem item) => false;

            public void Dispose() => this.Disposals++;
        }

        private sealed class Factory : IBrowserViewModelFactory
        {
            /// <summary>
            /// Created[0] is the first instance the cache asked for, which here belongs to project
            /// "Main".
            /// </summary>
            public List<CountingDataAccess> Created { get; } = new List<CountingDataAccess>();

            public IDataAccess CreateDataAccess(ISystem system, IGalaxyRepositoryFactory repositoryFactory, IFileWatcherFactory fileWatcherFactory, IList<string> builtInProjects, Encoding encoding, BrowserType browserType)
            {
                // Each call builds a fresh instance and ignores its arguments, so the null
                // services registered by the test are never touched.
                var dataAccess = new CountingDataAccess();
                this.Created.Add(dataAccess);
                return dataAccess;
            }

            public IBrowserViewModel CreateBrowser(IDataAccess dataAccess, ISystem system, IGalaxyRepositoryFactory repositoryFactory, IFileWatcherFactory fileWatcherFactory, Encoding encoding, BrowserOptions options) => null;
        }

        [Fact]
        public void DataAccess_IsSharedPerProjectAndReleasedOnTheNextRequestOnceUnused()
        {
            var services = new ServiceProvider();
            var factory = new Factory();
            services.Add<IBrowserViewModelFactory>(factory);
            services.Add<ISystem>(null);
            services.Add<IGalaxyRepositoryFactory>(null);
            services.Add<IFileWatcherFactory>(null);
            // The cache takes its factory and the other dependencies from the provider, so each
            // one is registered before the cache is built.
            var cache = new DataAccessCache(services);

            var first = cache.GetDataAccess("Main");
            var second = cache.GetDataAccess("Main");
            // Both requests return the same object. Yet after two Init calls the underlying
            // instance counts only one, so the returned handle is not the counting object itself
            // and passes Init on once per shared instance.
            Assert.Same(first, second);
            first.Init(new[] { "Main" }, "Main").Wait();
            second.Init(new[] { "Main" }, "Main").Wait();
            Assert.Equal(1, factory.Created[0].Inits);

            // Disposing every handle does not dispose the underlying instance at once; Disposals
            // stays 0 until the cache is asked again.
            first.Dispose();
            second.Dispose();
            Assert.Equal(0, factory.Created[0].Disposals);
            // A request for another project is what releases the unused "Main" instance, so
            // Disposals becomes 1.
            cache.GetDataAccess("Shared");
            Assert.Equal(1, factory.Created[0].Disposals);
            // "Main" now gets a new instance. Created then holds the first Main, Shared and the
            // second Main, three in all.
            Assert.NotSame(first, cache.GetDataAccess("Main"));
            Assert.Equal(3, factory.Created.Count);
        }
    }
}
