namespace Torleren.PelnoVik.PlatformMessages
{
    /// <summary>
    /// Kind of a runtime manager message. The sender and the receiver of one message sometimes
    /// name it differently; such names share one value.
    /// </summary>
    public enum RuntimeManagerMessageType
    {
        None = 0,

        // client (UI, deployment service) to back end
        Start,
        Stop,
        Restart,
        ShowKernel,
        Reload,
        ReloadRDB = Reload,
        Dump,
        StartShutdown,
        ShutdownModes = StartShutdown,
        NotifyNewDeploymentAvailable,
        NewDeploymentAvailable = NotifyNewDeploymentAvailable,

        // back end to client
        StartUI,
        DisplayClientLoadProject = StartUI,
        RestartUI,
        DisplayClientRestart = RestartUI,
        DoBeginStopCRM,
        NewDeploymentLoaded = DoBeginStopCRM,
        ConfiguredSecurityMode,
        ConfiguredSecurityModeChanged = ConfiguredSecurityMode,

        // back end to product process
        Shutdown,
        RestoreWindow,
        ForceReLoad,

        // product process to back end
        ProcessOnline,
        ProcessOffline,
        ProcessFailed,
        RequestAbortMessageResponse,
        RequestStopMessageResponse,
        ManualRestart,
        IndeterminateProgress,
        CompletedProgress,
        DeterminateProgress,
        ProgressText,
        ProgressTextKeep,
        ExceptionOnProcess,
        Exception = ExceptionOnProcess,
        InitiateSystemShutdown,
        RuntimeRestart,
        Sweep,
        KernelMessageReceived = Sweep,
        Net2ReloadRDB,
        Net2DumpKernel,

        // runtime process kernel notifications carried on the runtime manager session (006)
        ServerConfiguration_Current,
        ServerConfiguration_Update,
        Shutdown_Current,
        Shutdown_Update,
        LocalVariable_Current,
        LocalVariable_Update,
        StandbyMasterCount_Current,
        StandbyMasterCount_Update,
        RedundancyGroupMemberRequest,
        RedundancyGroupMemberResponse,
        MailboxReceived,
        AlarmActiveNotification,
        AlarmUnackNotification,
        AlarmFilterNotification,
        AlarmCountNotification,
        AlarmReconcileRequest,
        AlarmPointsRequest,
        AlarmAck,
        ReportingMedia_Current,
        ReportingMedia_Update,
        ChangesViewMailboxEvent,
        ChangesConfigurationRequest,
        ClientServerMessage,
        ClearModifiedMessage,
        AlarmStateChangeRequest,
        BulkAlarmValueChange,
        AlarmReconcileV2Request,
        AlarmsV2MasterRequest,
        AlarmStateNotification,
    }
}
