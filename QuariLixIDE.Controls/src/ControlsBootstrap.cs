using System;
using System.ComponentModel.Composition;
using ArchestrA.Visualization.Client.Application;
using ArchestrA.Visualization.Client.Application.View;
using JaldeMex.ValraRio.Services;
using JaldeMex.ValraRio.Services.DocumentService;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Joins the controls' extensions to the IDE host after the services (ServicesBootstrap) exist: the navigation
    /// glue, the request hook of the legacy tools, the legacy dispatcher, the command manager and the menu page rename
    /// service. The host initializes the initializable ones once all extensions exist.
    /// </summary>
    [PrioritizedInstantiatedService(1000)]
    [Export(typeof(IExtension))]
    public sealed class ControlsBootstrap : IExtension
    {
        [ImportingConstructor]
        public ControlsBootstrap([Import("app")] App app)
        {
            IServiceProvider serviceProvider = new AppToIServiceProviderAdapter(app);
            var navigationService = (INavigationService)app.GetService(typeof(INavigationService));
            app.RegisterService(new Glue.Glue(serviceProvider, navigationService, (IShowContent)app.GetService(typeof(IShowContent))));
            app.RegisterService(new TorlerenRequestMessageHook.TorlerenRequestMessageHook(serviceProvider, navigationService));
            app.RegisterService(new LegacyDispatcher.LegacyDispatcher(app, serviceProvider, (IAsbClientManager)app.GetService(typeof(IAsbClientManager))));
            app.RegisterService(new CommandManagerService());
            app.RegisterService(new Menu.IndustrialGraphicsMenuPageRenameService((IDocumentManager)app.GetService(typeof(IDocumentManager))));
            System.Windows.Application.Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary { Source = new Uri("/QuariLixIDE.Controls;component/src/DialogViews.xaml", UriKind.Relative) });
        }

        public string ExtensionTypeName => nameof(ControlsBootstrap);
    }
}
