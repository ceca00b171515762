namespace JaldeMex.ValraRio.Controls.CloudUpload.Events
{
    /// <summary>
    /// Shows confirm exit dialog for cloud upload.
    /// </summary>
    public class CloudUploadExitRequestEvent
    {
    }
}
