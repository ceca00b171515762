/*
 * Hosts the deployment build grid. The constructor gives the grid a custom keyboard command
 * provider, then, when an App instance exists, creates a DeploymentBuildViewModel through an
 * adapter and makes it the DataContext. Disposing passes on to the DataContext when it is
 * disposable, and does so only once.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using ArchestrA.Visualization.Client.Application.View;

namespace JaldeMex.ValraRio.Controls
{
    public partial class DeploymentBuild : UserControl, IDisposable
    {       
        #region Private fields

        private bool disposedValue;

        #endregion

        #region Constructor

        public DeploymentBuild()
        {
            InitializeComponent();
            gridview1.KeyboardCommandProvider = new DeploymentKeyboardCommandProvider(gridview1);
            var app = App.Apps.FirstOrDefault() as App;
            // When no App is found, this control sets no DataContext of its own.
            if (app == null)
                return;
            var viewModel = new DeploymentBuildViewModel(new AppToIServiceProviderAdapter(app));
            DataContext = viewModel;
        }

        #endregion Constructor

        #region Protected methods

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
                // This flag is set even when disposing is false, so any later call does nothing.
                disposedValue = true;
            }
        }

        #endregion Protected methods
    }
}
