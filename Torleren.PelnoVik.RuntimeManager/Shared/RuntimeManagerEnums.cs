namespace Torleren.PelnoVik.RuntimeManager
{
    using System;

    /// <summary>
    /// How the runtime is shut down. The low values are modes (the UI's client modes share the
    /// values of the back end's: shut down all exits, restart all stops and starts again);
    /// ShutdownModeAbort and ShutdownModeExitWithoutHostManagerTerminate are flags a process adds
    /// to a Shutdown request.
    /// </summary>
    [Flags]
    public enum ShutdownModes
    {
        None = 0,
        Exit = 1,
        ShutdownClient = Exit,
        ExitWindows = 2,
        Shutdown = 3,
        Reboot = 4,
        LogOff = 5,
        RebootAndNoForce = 7,
        StopCRM = 8,
        Restart = StopCRM,
        ShutdownAndRestartClient = StopCRM,
        BeginStopCRM = 9,
        ExitNoStop = 10,
        Immediate = 11,
        SweepingEntireCSM = 12,
        ShutdownModeAbort = 0x100,
        ShutdownModeExitWithoutHostManagerTerminate = 0x200,
    }

    /// <summary>When the runtime takes up a new deployment.</summary>
    public enum DeployRestartMode
    {
        /// <summary>Stop and restart everything with the new deployment.</summary>
        Normal = 0,
        /// <summary>Each process takes the deployment on without a restart (sent for Online and ServerOnly).</summary>
        Force = 1,
        /// <summary>Restart the servers only.</summary>
        ServerOnly = 2,
        /// <summary>Take the deployment on without a restart.</summary>
        Online = 3,
        Restart = 4,
        Now = 5,
        OnNextStop = 6,
        NoRestart = 7,
    }

    /// <summary>Which executable hosts a supervised process.</summary>
    public enum TorlerenProcessType
    {
        None = 0,
        /// <summary>Torleren32.exe.</summary>
        Torleren32 = 1,
        Client = Torleren32,
        Host = 2,
        /// <summary>Bin (x64)\Torleren.exe.</summary>
        Torleren64 = 3,
        Virtual = Torleren64,
        X64CtAPI = Torleren64,
        /// <summary>MELTALIX.OPC.DaServer.Host.exe.</summary>
        OpcDaServer = 4,
        OpcDA = OpcDaServer,
    }

    public enum SecurityMode
    {
        Insecure = 0,
        Migration = 1,
        Encrypted = 2,
    }

    public enum ComputerRole : short
    {
        Unknown = 0,
        ProdActive = 1,
        ProdStandby = 2,
    }
}
