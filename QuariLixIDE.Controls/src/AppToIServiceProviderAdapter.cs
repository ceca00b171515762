using System;
using ArchestrA.Visualization.Client.Application.View;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Exposes the services of the application as an <see cref="IServiceProvider"/>.
    /// </summary>
    internal class AppToIServiceProviderAdapter : IServiceProvider
    {
        /// <summary>
        /// Static field: every instance shares the last app passed in, so constructing a new
        /// adapter redirects all existing ones.
        /// </summary>
        private static App app;

        public AppToIServiceProviderAdapter(App app)
        {
            AppToIServiceProviderAdapter.app = app;
        }

        public object GetService(Type serviceType)
        {
            // Resolution is delegated entirely to the app.
            return app.GetService(serviceType);
        }
    }
}
