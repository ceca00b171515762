namespace Melnovo.Scada.Cloud.Common
{
    /// <summary>The state or outcome of preparing and uploading a project to the cloud.</summary>
    public enum CloudUploadResult
    {
        NotStarted,
        Success,
        Fail,
        NoUploadNeeded,
        UpToDate,
        PreparationInProgress,
        Prepared,
        PreparationFailed,
        UploadInProgress,
        UploadCompletedSuccess,
        UploadFailed,
        UploadTemporaryFailure,
        UploadConflictError,
        UploadCancelled,
        UploadAborted,
    }

    /// <summary>Why a preparation failed.</summary>
    public enum ErrorReasonCode
    {
        None,
        FileAccessError,
        UnknownError,
    }
}
