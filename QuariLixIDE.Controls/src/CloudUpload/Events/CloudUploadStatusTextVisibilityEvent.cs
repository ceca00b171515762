namespace JaldeMex.ValraRio.Controls.CloudUpload.Events
{
    /// <summary>
    /// Event to hide or show status text after successful Cloud Upload.
    /// </summary>
    public class CloudUploadStatusTextVisibilityEvent
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the CloudUploadStatusTextVisibilityEvent class.
        /// </summary>
        public CloudUploadStatusTextVisibilityEvent(bool showStatusText)
        {
            // The value is fixed at construction because the setter is private. True asks
            // receivers to show the upload result text, and false asks them to hide it.
            this.ShowStatusText = showStatusText;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets a value indicating whether text should display the result of the Cloud Upload. 
        /// </summary>
        public bool ShowStatusText { get; private set; }
        #endregion
    }
}
