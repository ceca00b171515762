namespace JaldeMex.ValraRio.Controls.CloudUpload.Events
{
    /// <summary>
    /// Event to hide or show progress dialog for CloudUpload.
    /// </summary>
    public class CloudUploadProgressDialogVisibilityEvent
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the CloudUploadProgressDialogVisibilityEvent class.
        /// </summary>
        public CloudUploadProgressDialogVisibilityEvent(bool showDialog)
        {
            // The value is fixed at construction. True asks receivers to show the progress dialog,
            // and false asks them to hide it.
            this.ShowDialog = showDialog;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets a value indicating whether dialog to be shown or not.
        /// </summary>
        public bool ShowDialog { get; private set; }
        #endregion
    }
}
