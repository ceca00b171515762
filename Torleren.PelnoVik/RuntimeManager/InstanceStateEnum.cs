namespace Torleren.PelnoVik.RuntimeManager
{
    /// <summary>
    /// State of a supervised process and of the process manager. The back end, the process status
    /// and the UI name the same states differently; the names of one state share its value.
    /// </summary>
    public enum InstanceStateEnum
    {
        Stopped = 0,
        NotRunning = Stopped,
        Stop = Stopped,

        Starting = 1,
        Offline = Starting,

        Running = 2,
        Online = Running,
        Run = Running,

        Stopping = 3,

        Exception = 4,
        Aborted = Exception,

        NotResponding = 5,
        Hanging = NotResponding,
        Failed = NotResponding,

        Reloading = 6,
        ShuttingDown = Reloading,

        Connecting = 7,
        WaitingForLicensedCpus = Connecting,

        /// <summary>Some processes stopped while the others run.</summary>
        Degraded = 8,
        Upgraded = Degraded,

        /// <summary>All processes run and a new deployment waits.</summary>
        Standby = 9,
        ReadyForDeploy = Standby,

        /// <summary>No back end connected.</summary>
        Disconnected = 10,
        NotConnected = Disconnected,
        PROCESSMGRSTATE_NONE = Disconnected,
    }
}
