/*
 * Defines the result codes and severities of the project database, and TorlerenError, the IError
 * implementation that pairs them with a message, a project and a table. HasError treats a result
 * as a failure according to its code and its severity together. SCADASystemException wraps such an
 * error so that calls returning values can throw it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JaldeMex.SCADASystem
{
    /// <summary>
    /// Result codes of the project database. Several names stand for one value (the callers use the
    /// names of different generations of the API): every success spelling is 0.
    /// </summary>
    public enum ErrorCode
    {
        Success = 0,
        NoError = Success,
        E_OK = Success,
        OK = Success,
        Ok = Success,
        ERR_OK = Success,
        ERR_NONE = Success,
        SUCCESS = Success,
        BrowseProviderOk = Success,
        /// <summary>
        /// Implicit values count on from the previous member, so Warning is 1 after the aliases of
        /// 0, Error is 2, PartialSuccess is 3 and EntityNotFound is 4; aliases do not advance the
        /// count, and inserting a member anywhere shifts every later value.
        /// </summary>
        Warning,
        Error,
        PartialSuccess,
        E_PartialSuccess = PartialSuccess,
        EntityNotFound,
        E_EntityNotFound = EntityNotFound,
        /// <summary>
        /// E_FileAccess is 5 and File_Access shares that value; the names below keep counting up by
        /// one from here.
        /// </summary>
        E_FileAccess,
        File_Access = E_FileAccess,
        E_FileAccessDenied,
        File_Permissions = E_FileAccessDenied,
        E_ObjectDisposed,
        E_BadKey,
        E_ReadFailed,
        E_RecordNotFound,
        E_UpdateFailed,
        E_InvalidPropertyName,
        BrowseProviderAborted,
        BrowseProviderUpdateFailed,
        BulkFetchRequired,
        BulkUpdateMixedEntities,
        DataValueTooLong,
        DBAPIUnexpected,
        DBLocked,
        Empty,
        EntityAlreadyExists,
        GeneralInvalidFile,
        GetComputerListFailed,
        IllegalOperation,
        IndexerFileAccessError,
        IndexerPartialIndex,
        InternalError,
        InvalidDataInFile,
        InvalidEntityDefinition,
        InvalidHeader,
        InvalidPrimaryKeyForFileName,
        IOError,
        ItemNotFound,
        LongTransaction,
        NoPermissionToIndexData,
        NothingToImport,
        NotSupported,
        ProjectFileIsInUseByAnotherApplication,
        ProjectFileLinkFailed,
        ProjectFileLinkFileFromProtectedConfiguration,
        ProjectFileNoAccessPermission,
        ProjectMasterFileNotFound,
        ProjectNotFound,
        ProjectUpdatePropertyError,
        ReferenceParsingError,
        RepositoryAccessFailed,
        RepositoryIsDisposing,
        SaveDocumentCancelled,
        SaveFailedWarningOnly,
        SystemDisposed,
        TagDatabaseRepositoryDoesNotSupportProjects,
        TorlerenObjectOrMethodNotSupported,
        TransactionProcessorDoesntExist,
        UnsupportedOperation,
    }

    public enum ErrorSeverity
    {
        /// <summary>
        /// Error is 0, so the default value of this type is Error.
        /// </summary>
        Error = 0,
        Information,
        Warning,
        /// <summary>
        /// WARNING equals Warning (2), so HasError excludes either spelling.
        /// </summary>
        WARNING = Warning,
        Recoverable,
        NonRecoverable,
        UserError,
        ConfigurationError,
    }

    /// <summary>
    /// The outcome of an operation: a code, a severity, a message and the errors it gathers.
    /// </summary>
    public interface IError
    {
        ErrorCode ErrorCode { get; }

        ErrorSeverity Severity { get; }

        string Message { get; }

        int HResult { get; }

        string ProjectName { get; }

        string EntityDefinitionRef { get; }

        string RepositoryRef { get; }

        IReadOnlyCollection<IError> InnerErrors { get; }

        /// <summary>True for any code but success, unless the severity is only a warning or information.</summary>
        bool HasError();
    }

    public class TorlerenError : IError
    {
        private IReadOnlyCollection<IError> innerErrors = new List<IError>();

        public TorlerenError()
            : this(ErrorCode.Success)
        {
        }

        /// <param name="userMessage">Message text; a format taking <paramref name="userMessageArg"/>.</param>
        /// <param name="messageArg">Detail kept for diagnosis (the file or item concerned).</param>
        public TorlerenError(ErrorCode errorCode, string userMessage = null, string userMessageArg = null, string messageArg = null)
        {
            this.ErrorCode = errorCode;
            this.Severity = ErrorSeverity.Error;
            // The message is a composite format: with userMessage "Cannot open {0}" and
            // userMessageArg "a.dbf" it reads "Cannot open a.dbf"; a null message gives an empty
            // string, and this constructor always sets the severity to Error.
            this.Message = userMessage == null ? string.Empty : string.Format(CultureInfo.CurrentCulture, userMessage, userMessageArg);
            this.Detail = messageArg;
        }

        /// <summary>
        /// This overload sets HResult but leaves Detail null and InnerErrors empty.
        /// </summary>
        public TorlerenError(ErrorCode errorCode, int hresult, ErrorSeverity severity, string message, string projectName, string entityDefinitionRef)
        {
            this.ErrorCode = errorCode;
            this.HResult = hresult;
            this.Severity = severity;
            this.Message = message;
            this.ProjectName = projectName;
            this.EntityDefinitionRef = entityDefinitionRef;
        }

        public ErrorCode ErrorCode { get; set; }

        public ErrorSeverity Severity { get; set; }

        public string Message { get; set; }

        public int HResult { get; set; }

        public string ProjectName { get; set; }

        public string EntityDefinitionRef { get; set; }

        /// <summary>
        /// There is no separate field: the repository reference reads the table reference.
        /// </summary>
        public string RepositoryRef => this.EntityDefinitionRef;

        public string Detail { get; set; }

        public IReadOnlyCollection<IError> InnerErrors
        {
            get => this.innerErrors;
            // A null assignment becomes an empty list, so InnerErrors is never null.
            set => this.innerErrors = value ?? new List<IError>();
        }

        public bool HasError()
        {
            // E_ReadFailed with severity Warning is not an error, but with Recoverable it is;
            // Success is never an error, whatever its severity.
            return this.ErrorCode != ErrorCode.Success && this.Severity != ErrorSeverity.Warning && this.Severity != ErrorSeverity.Information;
        }

        public override string ToString()
        {
            // Gives "E_BadKey: message" or the bare code name; for a value with aliases, such as
            // 0, the printed name can be any of them.
            return string.IsNullOrEmpty(this.Message) ? this.ErrorCode.ToString() : this.ErrorCode + ": " + this.Message;
        }
    }

    /// <summary>
    /// Carries an <see cref="IError"/> out of calls that return values rather than errors.
    /// </summary>
    [Serializable]
    public class SCADASystemException : Exception
    {
        public SCADASystemException(IError error)
            : base(error?.Message)
        {
            this.Error = error;
        }

        public IError Error { get; }

        /// <summary>
        /// Uses the error's message and falls back to its code name; with a null error it yields
        /// null.
        /// </summary>
        public override string Message => string.IsNullOrEmpty(this.Error?.Message) ? this.Error?.ErrorCode.ToString() : this.Error.Message;
    }
}
