/*
 * Builds a projects control whose view model wraps the first available app, and disposes that view
 * model once when the control is disposed.
 */
using ArchestrA.Visualization.Client.Application.View;
using System;
using System.Linq;
using System.Windows.Controls;

namespace JaldeMex.ValraRio.Controls
{
    public partial class Projects : UserControl, IDisposable
    {
        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        public Projects()
        {
            var app = App.Apps.FirstOrDefault();
            if (null == app)
            {
                // Without an app, InitializeComponent never runs, leaving no XAML content, data
                // context or keyboard provider.
                return;
            }
            DataContext = new ProjectsViewModel(new AppToIServiceProviderAdapter(app));

            InitializeComponent();

            ProjectsTreeListView.KeyboardCommandProvider =
                new ProjectsKeyboardCommandProvider(ProjectsTreeListView);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Later Dispose calls do nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    (DataContext as IDisposable)?.Dispose();
                }

                disposedValue = true;
            }
        }
        #endregion
    }
}
