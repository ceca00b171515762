/*
 * Defines a resizable modal dialog that shows save warnings as one newline-joined string and
 * offers Yes, No and Cancel buttons, with Yes as the default.
 */
namespace JaldeMex.Graphics.Editor
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using JaldeMex.Common.DialogService;
    using JaldeMex.Graphics.Editor.Resources;

    internal sealed class SaveValidationDialog : ModalDialogBase
    {
        public SaveValidationDialog(IEnumerable<string> warnings)
        {
            // Each warning becomes its own line; an empty sequence gives an empty string.
            this.Warnings = string.Join(Environment.NewLine, warnings);

            this.Width = 520;
            this.Height = 350;
            this.MinWidth = 520;
            this.MinHeight = 300;
            // Only the maximum width is lifted here, so the dialog can widen without limit; the
            // starting width equals the 520 minimum.
            this.MaxWidth = int.MaxValue;
        }

        public string Warnings { get; private set; }

        public override bool CanResize
        {
            get { return true; }
        }

        /// <summary>
        /// Manual sizing keeps the size set in the constructor instead of fitting the content,
        /// which suits a dialog the user can resize.
        /// </summary>
        public override SizeToContent SizeToContent
        {
            get { return SizeToContent.Manual; }
        }

        public override string Title
        {
            get { return Strings.SaveValidationDialog_Title; }
        }

        public override string DefaultResponseButtonId
        {
            // The id of the button that should be used as the form default
            get { return "YesButton"; }
        }

        public override IEnumerable<DialogResponseButton> ResponseButtons
        {
            get
            {
                yield return new DialogResponseButton("YesButton");
                yield return new DialogResponseButton("NoButton");
                yield return new DialogResponseButton("CancelButton");
            }
        }
    }
}
