/*
 * Tests GalaxyGraphicsProxy over a temporary installation in which Main's Pump embeds Valve from
 * the included project Shared, plus a symbol Gone that does not exist. One test resolves the
 * embedded symbols with ids handed out in order, looks one up by id and checks symbol names in any
 * case. The other registers a listener through the proxy's monitor interface, creates Gone and
 * runs ThumbnailUpdater. It then expects Pump's warning to be cleared and one change notice for
 * Pump.
 */
using System.Collections.Generic;
using System.Linq;
using ArchestrA.Visualization.GraphicLibraryInternal;
using JaldeMex.Common.IniFile;
using JaldeMex.Graphics.Analyzer;
using JaldeMex.Graphics.Common;
using JaldeMex.Graphics.Editor;
using Xunit;

namespace GraphicsEditor.Tests
{
    public class GalaxyTests
    {
        private sealed class Listener : IaaVisualElementListener
        {
            /// <summary>
            /// Every batch the proxy reports is appended in arrival order, so Single() below proves
            /// exactly one notice came.
            /// </summary>
            public List<IaaVisualElementChangeNotification> Changes { get; } = new List<IaaVisualElementChangeNotification>();

            public void VisualElementsChanged(IaaVisualElementChangeNotification[] changes) => this.Changes.AddRange(changes);
        }

        private static ServiceProvider CreateServices(TestProjects projects)
        {
            // Pump (project Main, in a folder) embeds Valve, a page of the included project Shared.
            projects.AddGraphic("Shared", "", "Valve");
            projects.AddGraphic("Main", "Pumps", "Pump", "embed:Valve", "embed:Gone");
            var services = new ServiceProvider();
            services.Add<ITorlerenIniFile>(projects.IniFile);
            services.Add(projects.System);
            services.Add<IGalaxyRepositoryFactory>(new GalaxyRepositoryFactory(projects.System, new EditorGalaxyConfigFactory(services)));
            // ActiveProjectManager reads the ini registered above, so that registration must come
            // first.
            services.Add<IActiveProjectManager>(new ActiveProjectManager(services));
            services.Add<ILibraryGraphFactory>(LibraryGraphFactory.Instance);
            return services;
        }

        [Fact]
        public void GraphicsProxy_ResolvesEmbeddedSymbolsAcrossIncludedProjectsWithStableIds()
        {
            using (var projects = new TestProjects(new string[0][], new string[0]))
            {
                var proxy = new GalaxyGraphicsProxy(CreateServices(projects), "Main");
                var pump = proxy.CreateVisualElementReference();
                pump.Name = "Pump";

                var data = proxy.GetVisualElementData(new[] { pump }, false, true, false, out var status, out _);

                // Pump comes first with id 1, then its embedded Valve with id 2. The unresolved
                // Gone is not returned.
                Assert.Equal(new[] { "Pump", "Valve" }, data.Select(d => d.GetVisualElementDescription().GetName()));
                Assert.Equal(new[] { 1, 2 }, data.Select(d => d.GetVisualElementDescription().GetVisualElementId()));
                var byId = proxy.CreateVisualElementReference();
                // Looking up id 2 returns Valve, so ids stay tied to their symbols across calls.
                byId.Id = 2;
                Assert.Equal("Valve", proxy.GetVisualElementDescription(byId, false, out _, out _).GetName());
                // "valve" is accepted in lower case, while Gone, which has no graphic, is not a
                // valid symbol.
                Assert.True(proxy.IsValidSymbol("valve"));
                Assert.False(proxy.IsValidSymbol("Gone"));
            }
        }

        [Fact]
        public void SavingASymbol_RevalidatesTheGraphicsThatEmbedItAndTellsTheirMonitors()
        {
            using (var projects = new TestProjects(new string[0][], new string[0]))
            {
                var services = CreateServices(projects);
                var main = services.GetService<IGalaxyRepositoryFactory>().GetRepository("Main");
                var proxy = new GalaxyGraphicsProxy(services, "Main");
                var pump = proxy.CreateVisualElementReference();
                pump.Name = "Pump";
                // Pump is resolved once before monitoring; the warning check below reads pump.Id.
                proxy.GetVisualElementDescription(pump, false, out _, out _);
                var listener = new Listener();
                var monitor = (IaaVisualElementMonitor)proxy;
                // AddVisualElementListener returns the value that ties the monitored references to
                // this listener.
                monitor.AddVisualElementReferencesToBeMonitored(monitor.AddVisualElementListener(listener, 0), new[] { pump });
                // Until Gone exists, Pump carries one warning about the missing embedded symbol.
                Assert.Equal(new[] { "Embedded symbol 'Gone' not found." }, main.GetWarnings(pump.Id));

                projects.AddGraphic("Main", "", "Gone");
                // Writing Gone into Main's root and updating its thumbnails is what triggers
                // Pump's revalidation.
                new ThumbnailUpdater(services).UpdateThumbnails("Main", "Gone").Wait();

                // Pump's id is looked up again, so its warnings are read for its current object
                // info.
                Assert.Empty(main.GetWarnings(main.GetObjectInfo("Pump").Id));
                Assert.Equal(EGraphicChangeNotificationType.ChangeTypeItemChanged, listener.Changes.Single().ChangeType);
                Assert.Equal(pump.Id, listener.Changes.Single().VisualElementId);
            }
        }
    }
}
