using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JaldeMex.Graphics.Common;
using JaldeMex.Graphics.Common.Messages;
using JaldeMex.SCADASystem;
using JaldeMex.ValraRio.Services;
using JaldeMex.ValraRio.Services.DocumentService;
using Torleren.Platform.Synchronization;
using TaskManager = Torleren.Platform.Tasks.TaskManager;
using Torleren.Platform.Transport;
using Xunit;

namespace IdeServices.Tests
{
    public class IdeServicesTests
    {
        [Fact]
        public void NavigationKeepsBackAndForwardHistory()
        {
            var navigation = new NavigationService();
            // Flattens every root location with its descendants so pages can be picked by their
            // content URI; First throws if no page carries the URI.
            var pages = navigation.RootLocations.SelectMany(l => l.SelfAndDescendants).ToList();
            var variables = pages.First(p => p.ContentUri?.AbsoluteUri == "cit://entities/VARIABLE?placeholderRows=20");
            var trends = pages.First(p => p.ContentUri?.AbsoluteUri == "cit://entities/TREND?placeholderRows=20");

            Assert.True(navigation.NavigateTo(variables));
            Assert.True(navigation.NavigateTo(trends));
            // CurrentEntityView is the table name of the current page's entities URI, here TREND.
            Assert.Equal("TREND", navigation.CurrentEntityView);
            Assert.True(navigation.NavigatePrevious());
            Assert.Same(variables, navigation.CurrentLocation);
            Assert.True(navigation.NavigateNext());
            Assert.Same(trends, navigation.CurrentLocation);
            // After going back once and forward again, the trends page is the newest entry, so
            // there is nothing further to go to.
            Assert.False(navigation.CanNavigateNext);
        }

        [Fact]
        public async Task SettingTheActiveProjectStoresItAndTellsTheListeners()
        {
            using (var host = new IdeHost())
            {
                var projects = await host.ClientManager.GetProjectManager();
                // Main is active at the start because IdeHost writes LastDatabase=Main into the
                // ini file.
                Assert.Equal("Main", (await projects.GetActiveProjectAsync()).GetProjectName());
                string announced = null;
                // The delegate is held in a local and kept alive by GC.KeepAlive at the end, so it
                // is still reachable when the change event is raised, even if the registration
                // holds it weakly.
                Action<JaldeMex.ValraRio.Services.Events.ActiveProjectChangedEvent> listener = e => announced = e.Project.GetProjectName();
                projects.Register(this, listener);

                var result = await projects.SetActiveProjectAsync("Shared");

                // SetActiveProjectAsync returns a tuple; its first item carries the success flag.
                Assert.True(result.Item1.Success);
                Assert.Equal("Shared", announced);
                // The switch is persisted by rewriting the LastDatabase entry in the ini file.
                Assert.Contains("LastDatabase=Shared", File.ReadAllLines(host.IniPath));
                GC.KeepAlive(listener);
            }
        }

        [Fact]
        public async Task ProjectTableExportsToCsvAndImportsItBack()
        {
            using (var host = new IdeHost())
            {
                var document = (IEntityDocument)await host.Documents.OpenDocument(new Uri("cit://entities/VARIABLE"), null, CancellationToken.None);
                var exported = new MemoryStream();
                Assert.False((await document.Export(exported)).HasError());
                // Splitting on both CRLF and LF with empty entries removed keeps a trailing
                // newline from adding a line; the five lines are the header and four rows drawn
                // from both Main and Shared.
                var lines = Encoding.UTF8.GetString(exported.ToArray()).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(5, lines.Length);
                Assert.Contains(lines, l => l.Contains("\"PUMP1\"") && l.Contains("\"Main\""));
                Assert.Contains(lines, l => l.Contains("\"ALARM1\"") && l.Contains("\"Shared\""));

                var pump = lines.First(l => l.Contains("\"PUMP1\""));
                // The import is the original header plus one Main row renamed to PUMP9; the row
                // keeps its "Main" project column, so the import adds it to Main's table.
                var csv = lines[0] + "\n" + pump.Replace("\"PUMP1\"", "\"PUMP9\"") + "\n";
                Assert.False((await document.Import(new MemoryStream(Encoding.UTF8.GetBytes(csv)))).HasError());

                // Reads only the NAME field of Main's VARIABLE entities to find the imported row.
                var names = (await host.ClientManager.GetSystem()).EnumerateEntities("VARIABLE", new[] { "Main" }, new[] { "NAME" }).Select(e => (string)e["NAME"].Value);
                Assert.Contains("PUMP9", names);
            }
        }

        [Fact]
        public async Task TableDocumentSavesAnAddedRow()
        {
            using (var host = new IdeHost())
            {
                var document = (IEntityDocument)await host.Documents.OpenDocument(new Uri("cit://entities/TREND"), null, CancellationToken.None);
                var trend = document.CreateDefaultEntity();
                trend.UpdateFields(new System.Collections.Generic.Dictionary<string, object> { { "PROJECTNAME", "Main" }, { "NAME", "TR_LEVEL1" }, { "TAG", "LEVEL1" } });
                // Only entities in ModifiedEntities are written by Save; a created default entity
                // that is not added there is not saved.
                document.ModifiedEntities.Add(trend);

                Assert.False((await host.Documents.Save(document)).HasError());
                // xUnit compares the expected array with each read row element by element, so some
                // row must hold exactly these two values in this order.
                Assert.Contains(new[] { "TR_LEVEL1", "LEVEL1" }, JaldeMex.SCADASystem.Tests.TestSystem.ReadTable(Path.Combine(host.Data.ProjectPath("Main"), "TREND.DBF")));
            }
        }

        [Fact]
        public async Task CsvImportRejectsAForeignHeaderOrProject()
        {
            using (var host = new IdeHost())
            {
                var document = (IEntityDocument)await host.Documents.OpenDocument(new Uri("cit://entities/VARIABLE"), null, CancellationToken.None);
                var exported = new MemoryStream();
                await document.Export(exported);
                // This split is on LF alone, so each line may keep a trailing CR; the header is
                // reused as exported.
                var lines = Encoding.UTF8.GetString(exported.ToArray()).Split('\n');
                // Keeps the valid header but moves the PUMP1 row to a project that does not exist.
                var foreign = lines[0] + "\n" + lines.First(l => l.Contains("\"PUMP1\"")).Replace("\"Main\"", "\"Elsewhere\"") + "\n";

                // A header of NAME alone does not match the table's columns, so the import fails
                // before any project is checked.
                var wrongHeader = await document.Import(new MemoryStream(Encoding.UTF8.GetBytes("NAME\nPUMP7\n")));
                var wrongProject = await document.Import(new MemoryStream(Encoding.UTF8.GetBytes(foreign)));

                Assert.Equal(ErrorCode.InvalidHeader, wrongHeader.ErrorCode);
                Assert.Equal(ErrorCode.ProjectNotFound, wrongProject.ErrorCode);
            }
        }

        [Fact]
        public async Task DeploymentSettingsFileKeepsTheActiveServer()
        {
            using (var host = new IdeHost())
            {
                var file = Path.Combine(host.Data.ConfigPath, "DeploymentSettings.xml");
                // Two servers and no active marker; the first, alpha, is still expected as the
                // active server.
                File.WriteAllText(file, "<?xml version=\"1.0\"?><ArrayOfDeploymentServerViewModel>"
                    + "<DeploymentServerViewModel><Address>alpha</Address><Port>443</Port></DeploymentServerViewModel>"
                    + "<DeploymentServerViewModel><Address>beta</Address><Port>8443</Port></DeploymentServerViewModel>"
                    + "</ArrayOfDeploymentServerViewModel>");
                // Open also asks Windows for the local deployment service, which Mono cannot; Discard reads the file alone.
                var identity = new JaldeMex.ValraRio.Services.DocumentService.DocumentService(host.App).Resolve(new Uri("cit://nodes/deploymentsettings"), CancellationToken.None);
                // Builds the document from the resolved identity's factory instead of
                // DocumentManager.OpenDocument; Discard then loads its contents from the XML file.
                var document = (DeploymentSettingsFileDocument)identity.Type.Factory.CreateNewDocument(identity, new AppToIServiceProviderAdapter(host.App));
                await document.Discard();
                Assert.Equal("alpha", document.ActiveServer.Address);

                document.SelectedServer = document.DeploymentServers.Single(s => s.Address == "beta");
                document.SetActiveServer();
                // Saves through the DocumentManager; ActiveServerHelper then reads the stored list
                // back, and only beta may be active.
                await host.Documents.Save(document);

                var saved = ActiveServerHelper.GetDeploymentServerViewModel(host.ClientManager);
                Assert.Equal(new[] { "beta" }, saved.Where(s => s.IsActive).Select(s => s.Address));
            }
        }

        [Fact]
        public async Task ProjectJsonDocumentIsSavedAndReadBack()
        {
            using (var host = new IdeHost())
            {
                // Main's Web folder exists but holds no navigation.json yet, so the opened
                // document starts with a MenuNode whose Title is null.
                var web = Directory.CreateDirectory(Path.Combine(host.Data.ProjectPath("Main"), @"GraphicsV2\Web")).FullName;
                // The query names the content type and its assembly, so the JSON is bound to
                // MenuNode in this test assembly.
                var uri = new Uri("cit://jsonobject/navigation.json?type=IdeServices.Tests.MenuNode&assembly=IdeServices.Tests");
                var document = (JsonDocument)await host.Documents.OpenDocument(uri, null, CancellationToken.None);
                Assert.Null(((MenuNode)document.Content).Title);

                ((MenuNode)document.Content).Title = "Overview";
                Assert.False((await host.Documents.Save(document)).HasError());
                Assert.Contains("\"Overview\"", File.ReadAllText(Path.Combine(web, "navigation.json")));

                ((MenuNode)document.Content).Title = "changed";
                // Discard reloads the saved file and drops the unsaved "changed" title.
                await document.Discard();
                Assert.Equal("Overview", ((MenuNode)document.Content).Title);
            }
        }

        [Fact]
        public async Task IncludedProjectWithABrokenJsonFileIsNotOverwritten()
        {
            using (var host = new IdeHost())
            {
                Directory.CreateDirectory(Path.Combine(host.Data.ProjectPath("Main"), @"GraphicsV2\Web"));
                // Shared's navigation.json is truncated JSON; the test expects opening and saving
                // the included projects to leave it byte for byte.
                var broken = Path.Combine(Directory.CreateDirectory(Path.Combine(host.Data.ProjectPath("Shared"), @"GraphicsV2\Web")).FullName, "navigation.json");
                File.WriteAllText(broken, "{ \"Title\": ");
                var uri = new Uri("cit://jsonobject/navigation.json?type=IdeServices.Tests.MenuNode&assembly=IdeServices.Tests");
                var document = (JsonDocument)await host.Documents.OpenDocument(uri, null, CancellationToken.None);

                await document.OpenIncludedProjects();
                // A file that could not be read is neither reported as an error nor written back
                // by SaveIncludedProjects.
                Assert.False((await document.SaveIncludedProjects()).HasError());

                Assert.Equal("{ \"Title\": ", File.ReadAllText(broken));
            }
        }

        [Fact]
        public async Task ClientManagerGettersFailWhenInitializationFails()
        {
            // Built without IdeHost, whose constructor waits on a successful initialisation;
            // deleting torleren.frm from the bin folder makes InitializeConfig fail.
            using (var data = new JaldeMex.SCADASystem.Tests.TestSystem())
            {
                File.Delete(Path.Combine(data.BinPath, "torleren.frm"));
                var iniPath = Path.Combine(data.Root, "Torleren.ini");
                File.WriteAllLines(iniPath, new[] { "[CtEdit]", "Bin=" + data.BinPath, "User=" + data.SystemPath, "Config=" + data.ConfigPath, "LastDatabase=Main" });
                var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
                var manager = (AsbClientManager)typeof(AsbClientManager).GetConstructor(flags, null, new[] { typeof(JaldeMex.ValraRio.Services.EventAggregator.IEventAggregatorService), typeof(ITorlerenIniFileService) }, null)
                    .Invoke(new object[] { new JaldeMex.ValraRio.Services.EventAggregator.EventAggregatorService(), new TorlerenIniFileService(new JaldeMex.Common.IniFile.TorlerenIniFile(iniPath)) });

                await Assert.ThrowsAnyAsync<Exception>(() => (Task)typeof(AsbClientManager).GetMethod("InitializeConfig", flags).Invoke(manager, new object[] { IntPtr.Zero }));
                var system = manager.GetSystem();

                // GetSystem after the failed initialisation must finish within ten seconds instead
                // of waiting forever; WhenAny returns the system task only if it completed first.
                Assert.Same(system, await Task.WhenAny(system, Task.Delay(10000)));
                Assert.True(system.IsFaulted);
                manager.Dispose();
            }
        }

        [Fact]
        public void GraphicsEditorWrapperOpensAGraphicThroughTheEditorPipe()
        {
            using (var host = new IdeHost())
            using (var editorRuns = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim())
            {
                // The editor's side: it holds its mutex name and answers open requests on its session pipe.
                var editor = new Thread(() => MutexLocker.Run("Scada.Graphics.Editor", () => { editorRuns.Set(); release.Wait(); }, () => { })) { IsBackground = true };
                // The editor thread holds the editor's mutex through MutexLocker.Run until release
                // is set; editorRuns tells the test that the mutex is held.
                editor.Start();
                Assert.True(editorRuns.Wait(TimeSpan.FromSeconds(15)));
                var queue = TaskManager.Default.CreateQueue("editor");
                var listener = new SessionHostListener("Scada.Graphics.Editor", queue, TaskManager.Default, new MessageVersion(1, 0, 0), null);
                // The pipe name ends with the current session id, the same suffix the wrapper's
                // side is expected to connect to.
                listener.AddTransportListener(new NamedPipeListener(queue, "Scada.Graphics.Editor." + Process.GetCurrentProcess().SessionId, "GraphicsEditor", false, null, null));
                string opened = null;
                // Each new session gets a handler that records project/graphic from the
                // OpenMessage and answers Success with the message's TaskId.
                listener.SessionAdded += session =>
                {
                    var proxy = new SessionProxy(session, queue);
                    proxy.RegisterReceivedMessageHandler(typeof(OpenMessage), (s, m, t) =>
                    {
                        opened = ((OpenMessage)m).ProjectName + "/" + ((OpenMessage)m).GraphicName;
                        s.Send(new OpenMessageAck(OpenEditorResult.Success, ((OpenMessage)m).TaskId));
                    });
                    proxy.Attach();
                };
                // Start is waited for so the pipe is listening before the child process tries to
                // connect.
                listener.Start().EnqueueAndWait();

                // The wrapper names its pipe host after the entry assembly, so it runs in a host process of its own.
                var exe = new Uri(typeof(IdeServicesTests).Assembly.CodeBase).LocalPath;
                var mono = Type.GetType("Mono.Runtime") != null;
                // Under Mono the assembly is run through the mono executable with its path as the
                // first argument; either way the arguments are the ini path, Main and Overview,
                // read as args[0] to args[2] by WrapperHost.
                var start = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : string.Empty) + "\"" + host.IniPath + "\" Main Overview")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                };
                try
                {
                    using (var ide = Process.Start(start))
                    {
                        // Standard output is read asynchronously before the wait so the child
                        // cannot block on a full output pipe; after a kill, Result completes once
                        // the stream closes.
                        var output = ide.StandardOutput.ReadToEndAsync();
                        if (!ide.WaitForExit(30000))
                        {
                            ide.Kill();
                        }

                        Assert.Equal(OpenEditorResult.Success, (OpenEditorResult)Enum.Parse(typeof(OpenEditorResult), output.Result));
                        Assert.Equal("Main/Overview", opened);
                    }
                }
                finally
                {
                    // Runs even when an assertion fails, so the listener stops and the editor
                    // thread lets go of the mutex.
                    listener.Stop().EnqueueAndWait();
                    release.Set();
                }
            }
        }
    }

    /// <summary>The IDE process of the graphics-editor test: opens a graphic through the wrapper and prints the result.</summary>
    public static class WrapperHost
    {
        /// <summary>
        /// args[0] is the ini path, args[1] the project and args[2] the graphic; the printed
        /// OpenEditor result is what the parent parses, and the exit code is always 0.
        /// </summary>
        public static int Main(string[] args)
        {
            var iniService = new TorlerenIniFileService(new JaldeMex.Common.IniFile.TorlerenIniFile(args[0]));
            var wrapper = new GraphicsEditorWrapper(iniService, new JaldeMex.ValraRio.Services.EventAggregator.EventAggregatorService());
            Console.WriteLine(wrapper.OpenEditor(args[1], args[2]));
            wrapper.Dispose();
            return 0;
        }
    }

    /// <summary>
    /// JSON content type for the navigation.json tests; Title is its only property and appears as
    /// "Title" in the saved file.
    /// </summary>
    public class MenuNode
    {
        public string Title { get; set; }
    }
}
