/*
 * Filters what a TextBox accepts using a per-character predicate. Typed text is blocked if any
 * character fails, Space is checked at key down, and pasted text is cut down to its passing
 * characters. With no predicate set, all input passes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace JaldeMex.ValraRio.Controls
{
	public sealed class TextBoxInputValidationBehavior : Behavior<TextBox>
	{
		public static readonly DependencyProperty ValidateCharacterProperty = DependencyProperty.Register("ValidateCharacter", typeof(Func<char, bool>), typeof(TextBoxInputValidationBehavior), new FrameworkPropertyMetadata(null));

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

		protected override void OnAttached()
		{
			base.OnAttached();
			AssociatedObject.PreviewKeyDown += OnPreviewKeyDown;
			AssociatedObject.PreviewTextInput += OnTextBoxPreviewTextInput;
			DataObject.AddPastingHandler(AssociatedObject, OnTextBoxPasting);
		}

		protected override void OnDetaching()
		{
			AssociatedObject.PreviewKeyDown -= OnPreviewKeyDown;
			AssociatedObject.PreviewTextInput -= OnTextBoxPreviewTextInput;
			DataObject.RemovePastingHandler(AssociatedObject, OnTextBoxPasting);
			base.OnDetaching();
		}

		private void OnPreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Space is checked at key down because a WPF TextBox does not raise PreviewTextInput
			// for it.
			if (e.Key == Key.Space && ValidateCharacter != null && !ValidateCharacter(' '))
			{
				e.Handled = true;
			}
		}

		private void OnTextBoxPreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			if (ValidateCharacter == null)
			{
				return;
			}
			// One failing character rejects the whole input; with a digits-only predicate, a
			// composition of "a1" is blocked entirely, not trimmed.
			if (e.Text.Any(c => !ValidateCharacter(c)))
			{
				e.Handled = true;
			}
		}

		private void OnTextBoxPasting(object sender, DataObjectPastingEventArgs e)
		{
			if (ValidateCharacter == null)
			{
				return;
			}
			// Only Unicode text is read; paste data without it passes unchanged.
			var sourceText = (string)e.SourceDataObject.GetData(DataFormats.UnicodeText);
			if (sourceText == null)
			{
				return;
			}
			// With a digits-only predicate, pasting "12ab3" inserts "123"; if nothing was removed,
			// the original data object is kept.
			var validText = new string(sourceText.Where(c => ValidateCharacter(c)).ToArray());
			if (sourceText.Length != validText.Length)
			{
				e.DataObject = new DataObject(DataFormats.UnicodeText, validText);
			}
		}
	}
}
