/*
 * Exposes the application's service lookup through the standard IServiceProvider interface by
 * forwarding each GetService call to an imported App instance.
 */
using System;
using System.ComponentModel.Composition;
using ArchestrA.Visualization.Client.Application;
using ArchestrA.Visualization.Client.Application.View;
using ArchestrA.Visualization.Client.Common;

namespace JaldeMex.ValraRio.Services
{
  public class AppToIServiceProviderAdapter : IServiceProvider, IExtension
  {
    /// <summary>
    /// Static, so every adapter instance shares whichever App was passed to the most recently
    /// constructed one.
    /// </summary>
    private static App app;

    public AppToIServiceProviderAdapter([Import("app")] App app)
    {
      ThrowHelper.ThrowIfArgumentNull(app, "app");
      AppToIServiceProviderAdapter.app = app;
    }

    public string ExtensionTypeName
    {
      get { return "AppToIServiceProviderAdapter"; }
    }

    public object GetService(Type serviceType)
    {
      return app.GetService(serviceType);
    }
  }
}
