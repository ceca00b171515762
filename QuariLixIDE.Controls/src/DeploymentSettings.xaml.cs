/*
 * Hosts the deployment settings grid over a DeploymentSettingsViewModel, which is built from the
 * first App with false as its second argument. Finished cell edits with new data mark the view
 * model dirty. The view model's Saving event commits any cell still being edited. Disposing passes
 * on to the DataContext once.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using ArchestrA.Visualization.Client.Application.View;
using Telerik.Windows.Controls;

namespace JaldeMex.ValraRio.Controls
{
    public partial class DeploymentSettings : UserControl, IDisposable
    {
        #region Private fields
        private bool disposedValue;
        #endregion
      #region Constructor
      public DeploymentSettings()
      {
         VisualStudio2013Palette.LoadPreset(VisualStudio2013Palette.ColorVariation.Light);
         InitializeComponent();
         var app = App.Apps.FirstOrDefault() as App;
         if (app == null)
            return;

         var viewModel = new DeploymentSettingsViewModel(new AppToIServiceProviderAdapter(app), false);
         viewModel.Saving += ViewModelOnSaving;
         DataContext = viewModel;
         deploymentSettingsRadGridView.CellEditEnded += (sender, args) =>
            {
               // Both values are typed as object, so == compares references. Two equal values held
               // in separate instances still count as a change.
               if (args.NewData == null || args.NewData == args.OldData)
               {
                  return;
               }
               viewModel.IsDirty = true;
            };
        }
        #endregion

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
                disposedValue = true;
            }
        }
        #endregion Protected methods
        #region Private methods

        private void ViewModelOnSaving(object sender, EventArgs args)
        {
            // Commits any cell still in edit mode so that its value is pushed to the bound item.
            deploymentSettingsRadGridView.CommitEdit();
        }
      #endregion
   }
}
