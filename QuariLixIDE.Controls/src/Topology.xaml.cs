/*
 * Creates the topology control's view model from the first entry in App.Apps, shows the machine
 * view by default, keeps the machine and cluster view buttons from both being checked at once, and
 * disposes the view model when the control is disposed.
 */
namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using ArchestrA.Visualization.Client.Application.View;
    using GalaSoft.MvvmLight.Messaging;
    using Telerik.Windows.Controls;
    using JaldeMex.ValraRio.Asb.Web.CommonV1;
    /// <summary>
    /// Interaction logic for the Topology UI
    /// </summary>
    public partial class Topology : UserControl, IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Topology"/> class.
        /// </summary>
        public Topology()
        {
            var app = App.Apps.FirstOrDefault();

            // With no app available the constructor returns before InitializeComponent, so the
            // control is left with no loaded content, no DataContext and no button handlers.
            if (app == null)
            {
                return;
            }

            this.InitializeComponent();

            DataContext = new TopologyViewModel(new AppToIServiceProviderAdapter(app));
            this.toggleButtonMachineView.IsChecked = true;
            // Each handler clears the other button only when the sender reports itself checked; a
            // null IsChecked counts as checked because of the ?? true fallback.
            this.toggleButtonClusterView.Checked += (sender, args) =>
            {
                if ((sender as System.Windows.Controls.RadioButton).IsChecked ?? true)
                {
                    this.toggleButtonMachineView.IsChecked = false;
                }
            };
            this.toggleButtonMachineView.Checked += (sender, args) =>
            {
                if ((sender as System.Windows.Controls.RadioButton).IsChecked ?? true)
                {
                    this.toggleButtonClusterView.IsChecked = false;
                }
            };
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <inheritdoc/>
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <inheritdoc/>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    // Only a DataContext that implements IDisposable is disposed, and
                    // disposedValue makes any later Dispose call do nothing.
                    if (this.DataContext is IDisposable d)
                    {
                        d.Dispose();
                    }
                }

                this.disposedValue = true;
            }
        }
        #endregion
    }
}
