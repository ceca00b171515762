// Stand-in for Microsoft.AspNetCore.Hosting.WindowsServices (not served): WebHostService runs an IWebHost as a
// Windows service. Service mode is Windows-only; here the server runs in console mode (--debug).
namespace Microsoft.AspNetCore.Hosting.WindowsServices
{
    using System.ServiceProcess;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Hosting;

    public class WebHostService : ServiceBase
    {
        private readonly IWebHost host;
        private bool stopRequestedByWindows;

        public WebHostService(IWebHost host)
        {
            this.host = host;
        }

        protected sealed override void OnStart(string[] args)
        {
            OnStarting(args);
            host.Start();
            OnStarted();
            host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopped.Register(() =>
            {
                if (!stopRequestedByWindows)
                {
                    Stop();
                }
            });
        }

        protected sealed override void OnStop()
        {
            stopRequestedByWindows = true;
            OnStopping();
            try
            {
                host.StopAsync().GetAwaiter().GetResult();
            }
            finally
            {
                host.Dispose();
                OnStopped();
            }
        }

        protected virtual void OnStarting(string[] args)
        {
        }

        protected virtual void OnStarted()
        {
        }

        protected virtual void OnStopping()
        {
        }

        protected virtual void OnStopped()
        {
        }
    }
}
