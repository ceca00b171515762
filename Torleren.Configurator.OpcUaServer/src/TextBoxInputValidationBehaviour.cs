using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace Torleren.Configurator.OpcUaServer
{
    /// <summary>
    /// Filters typed characters, the space key and pasted text through ValidateCharacter. With no
    /// validator set, nothing is blocked.
    /// </summary>
    public sealed class TextBoxInputValidationBehaviour : Behavior<TextBox>
    {
        /// <summary>
        /// 	<c>Func&lt;char, bool&gt;</c> delegate 
        /// </summary>
        public static readonly DependencyProperty ValidateCharacterProperty = DependencyProperty.Register("ValidateCharacter", typeof(Func<char, bool>), typeof(TextBoxInputValidationBehaviour), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// 	Gets or sets the Func&lt;char, bool&gt; delegate. If the given validator is not defined then the keyboard input will not be ignored.
        /// </summary>
        /// <value>
        /// 	the Func&lt;char, bool&gt; delegate
        /// </value>
        public Func<char, bool> ValidateCharacter
        {
            get
            {
                return (Func<char, bool>)GetValue(ValidateCharacterProperty);
            }

            set
            {
                SetValue(ValidateCharacterProperty, value);
            }
        }

        /// <summary>
        /// 	Called after the behavior is attached to an AssociatedObject.
        /// </summary>
        /// <remarks>
        /// 	Override this to hook up functionality to the AssociatedObject.
        /// </remarks>
        protected override void OnAttached()
        {
            base.OnAttached();

            AssociatedObject.PreviewKeyDown += OnPreviewKeyDown;
            AssociatedObject.PreviewTextInput += OnTextBoxPreviewTextInput;
            DataObject.AddPastingHandler(AssociatedObject, OnTextBoxPasting);
        }

        /// <summary>
        /// 	Called when the behavior is being detached from its AssociatedObject, but before it has actually occurred.
        /// </summary>
        /// <remarks>
        /// 	Override this to unhook functionality from the AssociatedObject.
        /// </remarks>
        protected override void OnDetaching()
        {
            // Unhooks the same three handlers added in OnAttached before the base detaches.
            AssociatedObject.PreviewKeyDown -= OnPreviewKeyDown;
            AssociatedObject.PreviewTextInput -= OnTextBoxPreviewTextInput;
            DataObject.RemovePastingHandler(AssociatedObject, OnTextBoxPasting);
            base.OnDetaching();
        }

        /// <summary>
        /// Space is checked on key-down because a WPF TextBox does not raise PreviewTextInput for
        /// the space key.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space && ValidateCharacter != null && !ValidateCharacter.Invoke(' '))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Disable the input when the TextBox get the typed character (char)
        /// </summary>
        private void OnTextBoxPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (ValidateCharacter == null)
            {
                return;
            }

            // One rejected character rejects the whole text input, e.g. a multi-character
            // composition.
            if (e.Text.Any(c => !ValidateCharacter.Invoke(c)))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Disable the input when the TextBox get the typed character (string)
        /// </summary>
        private void OnTextBoxPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (ValidateCharacter == null)
            {
                return;
            }

            var txt = (string)e.SourceDataObject.GetData(DataFormats.UnicodeText);
            // A paste without Unicode text is left untouched.
            if (txt == null)
            {
                return;
            }

            // Paste is filtered rather than cancelled, e.g. "a1b" with only digits allowed pastes
            // "1". The data is replaced only when something was removed.
            var valid = new string(txt.Where(c => ValidateCharacter(c)).ToArray());
            if (txt.Length != valid.Length)
            {
                e.DataObject = new DataObject(DataFormats.UnicodeText, valid);
            }
        }
    }
}
