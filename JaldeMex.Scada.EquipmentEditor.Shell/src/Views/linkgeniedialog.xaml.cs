/*
 * Code-behind for a dialog that picks one imported genie name from a list box. When there are no
 * names, it shows a single placeholder entry and remembers it in _placeholderItems. That field
 * tells OK to close the dialog without a result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Views
{
    public partial class LinkGenieDialog
    {
        /// <summary>
        /// Stays null whenever real genie names were supplied. OkClicked uses that null check to
        /// decide the dialog's result.
        /// </summary>
        private string[] _placeholderItems;

        #region Public Properties

        public string GenieName
        {
            get
            {
                // Convert.ToString returns an empty string when nothing is selected.
                return Convert.ToString(_geniesListBox.SelectedItem); 
            }
        }
        #endregion

        #region Constructors

        public LinkGenieDialog(IList<string> importedGenieNames)
        {
            InitializeComponent();
            if (importedGenieNames.Count > 0)
             {   
                _geniesListBox.ItemsSource=importedGenieNames;
             }
            else
            {
                _placeholderItems = new[] { "No Genies Available" };
                _geniesListBox.ItemsSource = _placeholderItems;
            }
            // Clears the selection, so the user must pick an entry and GenieName stays empty until
            // they do.
            _geniesListBox.SelectedItem = null;
        }

        #endregion

        #region Private Methods

        private void OnOkClicked(object sender, RoutedEventArgs e)
        {
            // The placeholder entry is no genie, so OK on it closes the dialog as cancelled.
            DialogResult = _placeholderItems == null;
            Close();
        }

        #endregion
    }
}
