/*
 * Carries the boolean answer from the cloud upload exit dialog; the value is set only in the
 * constructor.
 */
namespace JaldeMex.ValraRio.Controls.CloudUpload.Events
{
    /// <summary>
    /// Response from dialog
    /// </summary>
    public class CloudUploadExitResponseEvent
    {
        public CloudUploadExitResponseEvent(bool exitResponse)
        {
            this.ExitResponse = exitResponse;
        }

        public bool ExitResponse { get; private set; }
    }
}
