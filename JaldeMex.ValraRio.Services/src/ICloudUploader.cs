/*
 * PrepareForUpload and StartUpload take a project name and return a CloudUploadResult, and
 * StartUpload also takes isRetry.
 */
namespace JaldeMex.ValraRio.Services
{
    using Melnovo.Scada.Cloud.Common;

    public interface ICloudUploader
    {
        CloudUploadResult PrepareForUpload(string projectName);
        CloudUploadResult StartUpload(string projectName, bool isRetry);
        void AbortUpload();
        bool CheckUploadingIsPending();
        void Exit();
    }
}
