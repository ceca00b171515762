namespace IXRORIO.Model
{
    /// <summary>
    /// The result code of a runtime-data, browse or sign-in operation.
    /// </summary>
    public enum ErrorCode
    {
        Success = 0,
        None = Success,
        Unknown,
        InvalidArgument,
        InvalidTask,
        InvalidValue,
        InvalidIndex,
        InternalError,
        EntityNotFound,
        NoDataAvailable,
        BadType,
        BadNotWritable,
        NoWriteAccess,
        Location,
        OutOfService,
        SrvNoneOutstanding,
        InvalidUserNameOrPassword,
        LogonServerError,
        NotSupported
    }
}
