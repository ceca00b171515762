namespace JaldeMex.ValraRio.Controls
{
    using System.Collections.Generic;
    using JaldeMex.Common.DialogService;

    internal sealed class UploadConfirmationDialog : BusyModalDialogBase
    {
        private readonly string activeProjectName;

        /// <summary>
        /// The project name is stored only so the view can display it; this dialog does not start
        /// the upload.
        /// </summary>
        internal UploadConfirmationDialog(string activeProjectName)
            : base(true)
        {
            this.activeProjectName = activeProjectName;
        }

        /// <summary>
        /// Gets the dialog title.
        /// </summary>
        /// <value>The dialog title.</value>
        public override string Title => Resources.UploadToCloudDialog_Title;

        /// <summary>
        /// Gets the active project name.
        /// </summary>
        /// <value>The active project name.</value>
        public string ActiveProjectName => this.activeProjectName;

        /// <summary>
        /// Gets the upload confirmation text.
        /// </summary>
        /// <value>The upload confirmation text.</value>
        public string UploadConfirmationText => Resources.UploadToCloudDialog_ConfirmationText;

        /// <summary>
        /// Gets the response buttons.
        /// </summary>
        /// <value>The response buttons.</value>
        public override IEnumerable<DialogResponseButton> ResponseButtons => new[]
        {
            new DialogResponseButton("OkButton") { Text = Resources.ConfirmButton_Label },
            new DialogResponseButton("CancelButton"),
        };
    }
}
