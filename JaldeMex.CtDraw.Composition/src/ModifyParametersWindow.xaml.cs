using JaldeMex.Common.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace JaldeMex.CtDraw.Composition
{
    public partial class ModifyParametersWindow : Window
    {
        /// <summary>
        /// Holds the view model passed to the constructor; OnClosing needs it to unhook the handler
        /// registered on its ParametersViewModel.
        /// </summary>
        private ModifyParametersViewModel viewModel;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="modifyParametersViewModel">The view model of the window.</param>
        public ModifyParametersWindow(ModifyParametersViewModel modifyParametersViewModel) : base()
        {
            InitializeComponent();

            ShowInTaskbar = false;
            viewModel = modifyParametersViewModel;
            DataContext = viewModel;

            // The value template selector and data factory are set before SelectedObject, so the
            // grid builds its rows through ParameterDataAccess from the start.
            ParametersGrid.ValueTemplateSelector = new ParameterValueTemplateSelector(ParametersGrid);
            ParametersGrid.DataFactory = new ParametersGridDataFactory();
            ParametersGrid.SelectedObject = modifyParametersViewModel.ParametersViewModel;

            // This subscription is removed in OnClosing, so the view model does not keep the
            // closed window alive.
            viewModel.ParametersViewModel.PropertyChanged += OnFilterValidParametersChanged;
        }

        /// <summary>
        /// Returns a dictionary of all parameter names with their corrosponding values
        /// </summary>
        public Dictionary<string, object> ParameterValues
        {
            get
            {
                // Reads through DataContext, which the constructor sets to the view model, and
                // returns values where parameters hidden by their dependency carry their defaults.
                return ((ModifyParametersViewModel)DataContext).ParametersViewModel.GetFinalParameterValues();
            }
        }

        /// <summary>
        /// Displays the Modify Parameters window as a dialog.
        /// </summary>
        /// <param name="owner">The Handle of the parent window.</param>
        /// <returns>true on OK, false on Cancel or Close.</returns>
        public bool? ShowDialog(IntPtr owner)
        {
            // Owner is set from a native handle because the editor's parent window is not a WPF
            // Window.
            WindowInteropHelper helper = new WindowInteropHelper(this) { Owner = owner };

            // The native owner is disabled by hand while the dialog runs; OnClosing enables it
            // again.
            NativeMethods.EnableWindow(helper.Owner, false);

            return base.ShowDialog();
        }

        #region Custom Command Handlers

        /// <summary>
        /// Executed on Close or clicking the X (Cancel)
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1801:ReviewUnusedParameters", MessageId = "sender"), SuppressMessage("Microsoft.Performance", "CA1801:ReviewUnusedParameters", MessageId = "e")]
        public void OnCloseCommand(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog, and ShowDialog then returns false.
            DialogResult = false;
        }

        /// <summary>
        /// Executed on Ok
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1801:ReviewUnusedParameters", MessageId = "sender"), SuppressMessage("Microsoft.Performance", "CA1801:ReviewUnusedParameters", MessageId = "e")]
        public void OnOKCommand(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
        #endregion

        protected override void OnClosing(CancelEventArgs e)
        {
            // Unhooking and re-enabling the owner happen here, so they run whether the dialog ends
            // through OK, Cancel, the X button or Escape.
            viewModel.ParametersViewModel.PropertyChanged -= OnFilterValidParametersChanged;
            WindowInteropHelper helper = new WindowInteropHelper(this);
            // The owner is enabled before the window closes, so the owner can take activation
            // back.
            NativeMethods.EnableWindow(helper.Owner, true);

            base.OnClosing(e);
        }

        // Drag and move window (Also by clicking the title bar)
        private void OnTitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DragMove blocks until the button is released, which is why it runs only while
                // the left button is still pressed.
                DragMove();
                e.Handled = true;
            }
        }

        private void OnFilterValidParametersChanged(object sender, PropertyChangedEventArgs args)
        {
            // Only the filter checkbox needs the grid to refilter; validity and other changes are
            // ignored here.
            if (args.PropertyName != "FilterValidParameters")
            {
                return;
            }

            ParametersGrid.RefreshFilter();
        }
    }
}
