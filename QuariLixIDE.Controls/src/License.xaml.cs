/*
 * Hosts the license panel. It wires the panel to a view model built from the first running
 * application and disposes that view model together with the control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using ArchestrA.Visualization.Client.Application.View;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Interaction logic for License.xaml
    /// </summary>
    public partial class License : System.Windows.Controls.UserControl, IDisposable
    {
        public License()
        {
            var app = ArchestrA.Visualization.Client.Application.View.App.Apps.FirstOrDefault();
            // With no application found, the constructor returns early: no DataContext is set and
            // InitializeComponent is not called, so the XAML content is never loaded.
            if (app == null)
            {
                return;
            }

            this.DataContext = new LicenseViewModel(new AppToIServiceProviderAdapter(app));
            InitializeComponent();
        }


        #region IDisposable Support
        /// <summary>
        /// Set after the first dispose, so later calls do nothing.
        /// </summary>
        private bool disposedValue = false;

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Only the public Dispose passes true, which releases the view model when it is
                // disposable.
                if (disposing)
                {
                    (this.DataContext as IDisposable)?.Dispose();
                }
                disposedValue = true;
            }
        }
        #endregion
    }
}
