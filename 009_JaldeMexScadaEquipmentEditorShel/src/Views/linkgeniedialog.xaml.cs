using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Views
{
    public partial class LinkGenieDialog
    {
        #region Public Properties

        public string GenieName
        {
            get
            {
                // Convert.ToString returns an empty string when nothing is selected. If no genies
                // were passed in, choosing the placeholder entry returns its text as the name.
                return Convert.ToString(_geniesListBox.SelectedItem); 
            }
        }
        #endregion

        #region Constructors

        public LinkGenieDialog(IList<string> importedGenieNames)
        {
            InitializeComponent();
            // The placeholder keeps the list from showing empty.
            if (importedGenieNames.Count > 0)
             {   
                _geniesListBox.ItemsSource=importedGenieNames;
             }
            else
            {
                _geniesListBox.ItemsSource = new[] { "No Genies Available" };
            }
            // Clearing the selection makes the user pick a genie explicitly.
            _geniesListBox.SelectedItem = null;
        }

        #endregion

        #region Private Methods

        private void OnOkClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        #endregion
    }
}
