using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using ArchestrA.Visualization.Client.Application.View;
using JaldeMex.Common.IniFile;
using JaldeMex.SCADASystem.Tests;
using JaldeMex.ValraRio.Services;
using JaldeMex.ValraRio.Services.DocumentService;
using JaldeMex.ValraRio.Services.EventAggregator;

namespace IdeServices.Tests
{
    /// <summary>
    /// The services as ServicesBootstrap registers them with the host, minus the window-bound ones: a Torleren.ini over
    /// the project-database test system (LastDatabase=Main), the client manager initialised through its in-process
    /// config provider, and the document manager over the document service.
    /// </summary>
    internal sealed class IdeHost : IDisposable
    {
        public IdeHost()
        {
            this.Data = new TestSystem();
            this.IniPath = Path.Combine(this.Data.Root, "Torleren.ini");
            File.WriteAllLines(this.IniPath, new[] { "[CtEdit]", "Bin=" + this.Data.BinPath, "User=" + this.Data.SystemPath, "Config=" + this.Data.ConfigPath, "LastDatabase=Main" });
            this.App.Startup();
            this.IniService = new TorlerenIniFileService(new TorlerenIniFile(this.IniPath));
            this.App.RegisterService(this.IniService);
            this.App.RegisterService(this.Events);
            var dialogs = new DialogServiceProxy(this.IniService);
            this.App.RegisterService(dialogs);
            this.App.RegisterService(this.Navigation);

            // The host builds it through its window-bound constructor; here the window-free one and the
            // initialisation that the window's appearance starts.
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            this.ClientManager = (AsbClientManager)typeof(AsbClientManager).GetConstructor(flags, null, new[] { typeof(IEventAggregatorService), typeof(ITorlerenIniFileService) }, null)
                .Invoke(new object[] { this.Events, this.IniService });
            ((Task)typeof(AsbClientManager).GetMethod("InitializeConfig", flags).Invoke(this.ClientManager, new object[] { IntPtr.Zero })).Wait();
            this.App.RegisterService(this.ClientManager);

            this.App.RegisterService(new RepositoryEntityDocumentType());
            this.App.RegisterService(new JsonDocumentType());
            this.App.RegisterService(new DeploymentSettingsFileDocumentType());
            var documentService = new JaldeMex.ValraRio.Services.DocumentService.DocumentService(this.App);
            this.Documents = new DocumentManager(this.Navigation, dialogs, new IDocumentService[] { documentService }, this.ClientManager, this.Events);
        }

        public TestSystem Data { get; }

        public string IniPath { get; }

        public App App { get; } = new App();

        public TorlerenIniFileService IniService { get; }

        public EventAggregatorService Events { get; } = new EventAggregatorService();

        public NavigationService Navigation { get; } = new NavigationService();

        public AsbClientManager ClientManager { get; }

        public DocumentManager Documents { get; }

        public void Dispose()
        {
            this.ClientManager.Dispose();
            this.Data.Dispose();
        }
    }
}
