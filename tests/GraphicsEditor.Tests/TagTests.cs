/*
 * Tests TagProvider and TagCacheProvider over variable and cluster tables of a temporary
 * installation. The cache does its work on a background request queue named "TagCacheProvider", so
 * the tests wait on that queue before reading it. The first test checks tag names, types, nested
 * properties and validation of dotted tag paths. The second checks that a DBF import made while
 * the cache is suspended shows up only after Resume.
 */
using System.Linq;
using IBrowseV2.ASB.Consumers.Browse.V2.Contracts;
using JaldeMex.Common.IniFile;
using JaldeMex.Common.RequestQueue;
using JaldeMex.Graphics.Editor;
using JaldeMex.SCADASystem;
using Xunit;

namespace GraphicsEditor.Tests
{
    public class TagTests
    {
        private static ServiceProvider CreateServices(TestProjects projects)
        {
            var services = new ServiceProvider();
            services.Add<ITorlerenIniFile>(projects.IniFile);
            services.Add(projects.System);
            services.Add(RequestQueueManager.Instance);
            services.Add<IActiveProjectManager>(new ActiveProjectManager(services));
            // The cache provider looks up the ini, system, queue manager and active project
            // manager through the provider, so those are registered first.
            services.Add<ITagCacheProvider>(new TagCacheProvider(services));
            WaitForCache();
            return services;
        }

        /// <summary>
        /// Queues an empty request on the cache's queue and blocks until it has run; the tests use
        /// this as the point where earlier cache work is done.
        /// </summary>
        private static void WaitForCache() => RequestQueueManager.Instance.GetBackgroundRequestQueue("TagCacheProvider").QueueRequestAndWait(() => { });

        [Fact]
        public void TagProvider_CompletesAndValidatesTagsOfTheActiveProjectsTables()
        {
            // Each row is NAME, CLUSTER, EQUIP, ITEM, TYPE, the column order of VARIABLE.DBF
            // written by TestProjects.
            var variables = new[]
            {
                new[] { "PUMP1_RUN", "", "Plant.Pump1", "Running", "DIGITAL" },
                new[] { "TANK_LEVEL", "", "Plant.Tank", "Level", "REAL" },
            };
            using (var projects = new TestProjects(variables, new[] { "C1" }))
            {
                var provider = new TagProvider(CreateServices(projects)).CreateTagProvider(null);

                // Top-level names are the cluster C1, the equipment root Plant and both variables,
                // in that order. DIGITAL is completed as Boolean.
                Assert.Equal(new[] { "C1", "Plant", "PUMP1_RUN", "TANK_LEVEL" }, provider.GetTags().Select(t => t.Name));
                Assert.Equal(AutoCompleteType.Boolean, provider.GetTags().Single(t => t.Name == "PUMP1_RUN").Type);
                // Plant lists its child equipment. Under the C1 prefix, Tank has its one item,
                // Level, typed Single from REAL.
                Assert.Equal(new[] { "Pump1", "Tank" }, provider.GetTagProperties("Plant").Select(t => t.Name));
                Assert.Equal(AutoCompleteType.Single, provider.GetTagProperties("C1.Plant.Tank").Single().Type);
                Assert.Contains(provider.GetTagProperties("PUMP1_RUN"), t => t.Name == "field" && t.Type == AutoCompleteType.ExtensionElement);

                // An equipment path ending in an item is valid, as is a cluster-prefixed variable
                // with a field path. A bare cluster name and an empty segment are rejected.
                Assert.True(provider.IsValidTag("Plant.Pump1.Running"));
                Assert.True(provider.IsValidTag("C1.TANK_LEVEL.field.v"));
                Assert.False(provider.IsValidTag("C1"));
                Assert.False(provider.IsValidTag("Plant..Tank"));
            }
        }

        [Fact]
        public void TagCache_WaitsOutADbfImportBeforeReadingTheChangedTable()
        {
            using (var projects = new TestProjects(new[] { new[] { "PUMP1", "", "", "", "DIGITAL" } }, new string[0]))
            {
                var services = CreateServices(projects);
                var cacheProvider = services.GetService<ITagCacheProvider>();
                // Before the import the table holds only PUMP1.
                Assert.Equal("PUMP1", cacheProvider.GetCache().VariableTagsByName.Single().Key);

                cacheProvider.Suspend();
                // The system hands the import's change notice on from its own queue; the cache has
                // heard of it once a handler added after the cache's own has.
                var noticed = new System.Threading.ManualResetEventSlim();
                projects.System.EntityChangedEvent += (s, e) => noticed.Set();
                projects.System.GetRepository("variable").Import(new[] { new System.Collections.Generic.Dictionary<string, string> { ["PROJECTNAME"] = "Main", ["NAME"] = "FLOW1", ["TYPE"] = "REAL" } }, true, true);
                // Ten seconds bounds the wait, so a lost notice fails the test instead of hanging
                // it.
                Assert.True(noticed.Wait(10000));
                WaitForCache();
                // While suspended, the cache still shows the old table even after its queue is
                // drained.
                Assert.Equal("PUMP1", cacheProvider.GetCache().VariableTagsByName.Single().Key);
                cacheProvider.Resume();
                WaitForCache();
                // The import replaces the table; its change is applied once the import has ended.
                Assert.Equal("FLOW1", cacheProvider.GetCache().VariableTagsByName.Single().Key);
            }
        }
    }
}
