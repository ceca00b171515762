/*
 * Code-behind for a text control with an editing mode driven by IsEditing; Text and IsEditing are
 * dependency properties so they can take bindings. Handlers wired to a TextBox in the markup run
 * in sequence: becoming visible focuses the box, gaining focus selects all text and keeps a copy
 * in Tag, Escape puts that copy back, and Escape, Return or losing focus each clear IsEditing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JaldeMex.Scada.EquipmentEditor.Shell.Util;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Controls
{
	/// <summary>
	/// Interaction logic for EditableTextBlock.xaml
	/// </summary>
	public partial class EditableTextBlock : UserControl
    {
        /// <summary>
        /// No default value is given, so Text starts as null.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
                    DependencyProperty.Register(
                    "Text",
                        typeof(string),
                        typeof(EditableTextBlock),
                        new UIPropertyMetadata());

        /// <summary>
        /// No default value is given, so IsEditing starts as false.
        /// </summary>
        public static readonly DependencyProperty IsEditingProperty = DependencyProperty.Register(
            "IsEditing",
            typeof(bool),
            typeof(EditableTextBlock),
            new UIPropertyMetadata());

        public EditableTextBlock()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The text.
        /// </summary>
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Indicates whether the edit box is currently visible/being edited.
        /// </summary>
        public bool IsEditing
        {
            get { return (bool)GetValue(IsEditingProperty); }
            set { SetValue(IsEditingProperty, value); }
        }

        private void OnEditableTextLostFocus(object sender, RoutedEventArgs e)
        {
            var box = sender as TextBox;
            if (box != null)
            {
                IsEditing = false;
            }
        }

        /// <summary>
        /// Tag must be filled here before any key handler runs, since Escape reads it back; if the
        /// box never gained focus, Escape has no saved text to restore.
        /// </summary>
        private void OnEditableTextGotFocus(object sender, RoutedEventArgs e)
        {
            var box = sender as TextBox;
            if (box != null)
            {
                box.SelectAll();

                // Put the current text in the Tag incase the user presses ESC.
                box.Tag = box.Text;
            }
        }

        /// <summary>
        /// Focusing here raises the got-focus handler, which then selects the text and saves it.
        /// </summary>
        private void OnEditableTextVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var box = sender as TextBox;
            if (box != null && box.Visibility == Visibility.Visible)
            {
                box.Focus();
            }
        }

        /// <summary>
        /// Return ends editing only on key-up, while Escape is handled both here and on key-down,
        /// repeating the same restore.
        /// </summary>
        private void OnEditableTextKeyUp(object sender, KeyEventArgs e)
        {
            var box = sender as TextBox;
            if (box != null)
            {
                if (e.Key == Key.Escape)
                {
                    box.Text = box.Tag as string;
                    IsEditing = false;
                }
                else if (e.Key == Key.Return)
                {
                    IsEditing = false;
                }
            }
        }

        private void OnEditableTextKeyDown(object sender, KeyEventArgs e)
        {
            var box = sender as TextBox;
            if (box != null)
            {
                if (e.Key == Key.Escape)
                {
                    box.Text = box.Tag as string;
                    IsEditing = false;
                }
            }
        }


    }
}
