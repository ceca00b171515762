/*
 * A user control whose DataContext is a StylesViewModel, built from the first registered App
 * wrapped in a service-provider adapter. Disposing the control disposes that view model if it
 * implements IDisposable.
 */
using ArchestrA.Visualization.Client.Application.View;
using JaldeMex.ValraRio.Controls.Properties;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Interaction logic for Styles.xaml
    /// </summary>
    public partial class Styles : UserControl, IDisposable
    {
        private bool disposedValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="Styles"/> class.
        /// </summary>
        public Styles()
        {
            App? app = App.Apps.FirstOrDefault();
            if (app == null)
            {
                // With no App, the constructor returns before InitializeComponent, so the control
                // has neither a DataContext nor loaded XAML content.
                return;
            }

            this.DataContext = new StylesViewModel(
                new AppToIServiceProviderAdapter(app));
            this.InitializeComponent();
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    (this.DataContext as IDisposable)?.Dispose();
                }

                // Set even when disposing is false, so later calls to Dispose do nothing.
                disposedValue = true;
            }
        }
    }
}
