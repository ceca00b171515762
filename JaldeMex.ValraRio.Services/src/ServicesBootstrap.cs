using System.ComponentModel.Composition;
using ArchestrA.Visualization.Client.Application;
using ArchestrA.Visualization.Client.Application.View;
using JaldeMex.Common.CommandLine;
using JaldeMex.Common.IniFile;
using JaldeMex.Common.TorlerenRegistry;
using JaldeMex.ValraRio.Services.DocumentService;
using JaldeMex.ValraRio.Services.EventAggregator;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// Registers the IDE services with the host's container when the host loads the plug-in: it runs before the
    /// prioritized AsbClientManager (2000), so the ini file, event aggregator and dialog services it imports are there,
    /// then fetches the client manager from the host and builds the services that use it.
    /// </summary>
    [PrioritizedInstantiatedService(3000)]
    [Export(typeof(IExtension))]
    public sealed class ServicesBootstrap : IExtension
    {
        /// <summary>The command-line switch naming Torleren.ini (-I"path"), as for the graphics editor.</summary>
        private const string IniSwitch = "I";

        [ImportingConstructor]
        public ServicesBootstrap([Import("app")] App app)
        {
            var iniPath = new CommandLine().GetValue(IniSwitch) ?? TorlerenRegistry.GetIniPath("8.40");
            var torlerenIniFile = new TorlerenIniFile(iniPath);
            app.RegisterService(torlerenIniFile);
            var iniFileService = new TorlerenIniFileService(torlerenIniFile);
            app.RegisterService(iniFileService);
            var eventAggregator = new EventAggregatorService();
            app.RegisterService(eventAggregator);
            var dialogService = new DialogServiceProxy(iniFileService);
            app.RegisterService(dialogService);
            app.RegisterService(new AppToIServiceProviderAdapter(app));
            app.RegisterService(new CanHelpService(iniFileService));
            var navigationService = new NavigationService();
            app.RegisterService(navigationService);

            var asbClientManager = (IAsbClientManager)app.GetService(typeof(IAsbClientManager));
            app.RegisterService(new DeploymentService(navigationService, asbClientManager));
            app.RegisterService(new RepositoryEntityDocumentType());
            app.RegisterService(new JsonDocumentType());
            app.RegisterService(new DeploymentSettingsFileDocumentType());
            app.RegisterService(new ScreenProfilesEntityDocumentType());
            var documentService = new DocumentService.DocumentService(app);
            app.RegisterService(documentService);
            app.RegisterService(new DocumentManager(navigationService, dialogService, new IDocumentService[] { documentService }, asbClientManager, eventAggregator));
            app.RegisterService(new GraphicsEditorWrapper(iniFileService, eventAggregator));
            app.RegisterService(new CloudUploaderWrapper(eventAggregator));
            app.RegisterService(new WindowMessageService());
            System.Windows.Application.Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary { Source = new System.Uri("/JaldeMex.ValraRio.Services;component/src/DialogViews.xaml", System.UriKind.Relative) });
        }

        public string ExtensionTypeName
        {
            get { return nameof(ServicesBootstrap); }
        }
    }
}
