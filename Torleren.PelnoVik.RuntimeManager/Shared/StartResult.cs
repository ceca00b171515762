/*
 * Enumerates the outcomes a start request can have, with several aliases per outcome so that each
 * side can use its own names.
 */
namespace Torleren.PelnoVik.RuntimeManager
{
    /// <summary>
    /// Outcome of a start request. The back end, the proxy and the UI name some outcomes
    /// differently; the names of one outcome share its value.
    /// </summary>
    public enum StartResult
    {
        /// <summary>
        /// A member without a value counts on from the member written just before it, aliases
        /// included. So NotCompiled is 1, and NoProjectSelected, which follows an alias of 1, is 2.
        /// Adding a member in the middle renumbers every later one, and
        /// RuntimeManagerStartCRMMessageAck carries these numbers.
        /// </summary>
        Ok = 0,
        /// <summary>
        /// Because aliases share a value, ToString on such a value may give any of its names, so
        /// compare values rather than strings.
        /// </summary>
        OK = Ok,
        START_OK = Ok,
        Success = Ok,

        /// <summary>Nothing was started, and nothing needs to be reported.</summary>
        NotCompiled,
        Failed_NotStartingAllProcesses = NotCompiled,

        NoProjectSelected,
        Failed_NoProjectSelected = NoProjectSelected,
        NoProject = NoProjectSelected,

        TorlerenModuleNotFound,
        NoTorleren = TorlerenModuleNotFound,

        Exception,
        Failed = Exception,

        Duplicate,
        DuplicateServer = Duplicate,

        WrongUIArchitecture,
        X64ProcessOn32BitOperatingSystem = WrongUIArchitecture,
        NotSupportedOn32Bit = WrongUIArchitecture,

        RunCopyOfWrongProject,
        ProjChanged = RunCopyOfWrongProject,
        ProcessStartUpCancelled_IncorrectRestartProject = RunCopyOfWrongProject,

        CouldNotConnectToService,
        Failed_CouldNotCommunicateWithBackEnd = CouldNotConnectToService,

        ProjectAccessDenied,

        CannotRunStartRuntime,
        Failed_CannotStartRuntime = CannotRunStartRuntime,
        ProjectSetupWizardNeedsToBeRun = CannotRunStartRuntime,

        ProfileNotFound,
        Failed_ProfileNotFound = ProfileNotFound,

        TorlerenConfigurationChanged,
        ConfigurationChanged = TorlerenConfigurationChanged,

        UnexpectedError,
        InvalidStartRequest = UnexpectedError,
        VersionMismatch = UnexpectedError,
        CouldNotMonitorProcessesExiting = UnexpectedError,

        CannotEncryptProjectDueToNotBeingDongleServer,

        CannotCreateRunCopyBecauseProjectHasBeenEncrypted,
        Failed_RunCopyConflictWithDeployment = CannotCreateRunCopyBecauseProjectHasBeenEncrypted,

        SecurityConfigurationInvalid,

        /// <summary>
        /// Client_DebugIniNotFoundDebugLevel ends the sequence at 17.
        /// </summary>
        Client_DebugIniNotFoundDebugLevel,
    }
}
