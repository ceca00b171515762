/*
 * Hosts the languages view, built from the first app in App.Apps, which is wrapped as a service
 * provider for IndustrialLanguagesViewModel. With no app, the constructor returns before setting
 * DataContext or calling InitializeComponent. Dispose disposes a disposable DataContext.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using ArchestrA.Visualization.Client.Application.View;

namespace JaldeMex.ValraRio.Controls
{
    public partial class IndustrialLanguages : UserControl, IDisposable
    {
        private bool disposedValue;

        public IndustrialLanguages()
        {
            var app = App.Apps.FirstOrDefault();
            if (app == null)
            {
                return;
            }

            DataContext = new IndustrialLanguagesViewModel(new AppToIServiceProviderAdapter(app));
            InitializeComponent();
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    (DataContext as IDisposable)?.Dispose();  
                }

                // Set after the first call, so any later Dispose does nothing.
                disposedValue = true;
            }
        }
    }
}
