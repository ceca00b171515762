/*
 * Code-behind for the compile error grid. After the grid's default columns load, it sorts the grid
 * by error type and hides the project column. It also passes row and cell actions to the
 * CompileErrorsViewModel held in DataContext. A row mouse event starts asynchronous navigation to
 * the error's source, and a cell taking focus updates the view model's help topic from that row's
 * error type. Both handlers return quietly when the sender, cell, row or item is not of the
 * expected type.
 */
namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Input;
    using Telerik.Windows.Controls;
    using Telerik.Windows.Controls.GridView;
    using Telerik.Windows.Data;

    using JaldeMex.ValraRio.Services;
    using JaldeMex.Common.Util;

    /// <summary>
    /// Interaction logic for CompileErrorsControl.xaml
    /// </summary>
    public partial class CompileErrorsControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CompileErrorsControl"/> class.
        /// </summary>
        public CompileErrorsControl()
        {
            InitializeComponent();
            // The handler is registered on the control itself, not on each cell, so focus events
            // bubbling up from any grid cell reach OnGridViewCellGotFocus, which reads the cell
            // from OriginalSource.
            this.AddHandler(GotFocusEvent, new RoutedEventHandler(this.OnGridViewCellGotFocus));
            this.errorGridView.DefaultColumnsLoaded += this.DefaultColumnsLoaded;
        }

        private void DefaultColumnsLoaded(object sender, EventArgs e)
        {
            SortDescriptor sd = new SortDescriptor() { Member = CompileErrorsViewModel.DefaultSortColumn, SortDirection = ListSortDirection.Ascending };
            // Existing sort descriptors are cleared first, so the ascending error-type sort is the
            // only one after each default column load.
            this.errorGridView.ClearSorting();
            this.errorGridView.SortDescriptors.Add(sd);
            // The column is hidden again each time default columns load; a grid without a
            // PROJECTNAME column would fail on this line.
            this.errorGridView.Columns["PROJECTNAME"].IsVisible = false;
        }

        private void OnGoToErrorContext(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is GridViewRow gridViewRow))
            {
                return;
            }

            if (!(gridViewRow.Item is IClientEntity errorEntity))
            {
                return;
            }

            // DataContext must be a CompileErrorsViewModel, or this cast throws. Navigation is
            // queued on the UI dispatcher and not awaited, and the mouse event is marked handled
            // at once so it stops routing.
            CompileErrorsViewModel viewModel = (CompileErrorsViewModel)this.DataContext;
            DispatcherHelper.CheckBeginInvokeOnUIAsync(async () =>
            {
                await viewModel.GoToErrorContext(errorEntity); });
            e.Handled = true;
        }

        private void OnGridViewCellGotFocus(object sender, RoutedEventArgs e)
        {
            if (!(e.OriginalSource is GridViewCell gridViewCell))
            {
                return;
            }

            if (!(gridViewCell.ParentRow is GridViewRow gridViewRow))
            {
                return;
            }

            if (!(gridViewRow.Item is IClientEntity clientEntity))
            {
                return;
            }

            CompileErrorsViewModel viewModel = (CompileErrorsViewModel)this.DataContext;

            // HelpTopicId is needed only when JITA (Just In Time Activation) is called.
            // Hence, no execution flow is needed to be waited.
            viewModel.SetHelpTopicId(clientEntity);
        }
    }
}
