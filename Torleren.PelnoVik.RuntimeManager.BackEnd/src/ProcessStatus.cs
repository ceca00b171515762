/*
 * Tracks the run state, progress text and progress value of one process, driven by the messages
 * that process raises through InstanceMessageReceived. instanceMessageReceived maps each message
 * type to a change of State, Message, Gas or the exit flags, and the property setters raise
 * StateChanged or InfoChanged only when a value actually changes. The State setter also classifies
 * how a process ended: a move to NotRunning sets ExceptionExit, AbnormalExit or neither, based on
 * the previous state, SysAbortExit and the process's SystemShutdownFlag. A keepMessage lock set by
 * ProgressTextKeep pins the current text until State enters Online, Failed or ShuttingDown.
 */
namespace Torleren.PelnoVik.RuntimeManager
{
    using Torleren.PelnoVik.PlatformMessages;
    using Torleren.Platform.Logging;
    using Torleren.Platform.Tasks;
    using Torleren.Platform.Transport;
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Raised for RequestStopMessageResponse and ManualRestart messages with the status object and
    /// the response message, but not while the status is Aborted.
    /// </summary>
    public delegate void ProcessStatusAsyncRequestCompletedHandler(ProcessStatus processStatus, RuntimeManagerMessage responseMessage);

    public class ProcessStatus
    {
        private bool abnormalExit;
        private bool exceptionExit;
        private bool sysAbortExit;
        /// <summary>
        /// Kept in 0–100 by the Gas setter, and reset to 0 on every state change and on every
        /// accepted new Message.
        /// </summary>
        private int gas;
        /// <summary>
        /// While true, the Message setter ignores new text, and neither Gas reaching 0 nor a state
        /// change clears the text; only ProgressTextKeep sets it and only a move to Online, Failed
        /// or ShuttingDown clears it.
        /// </summary>
        private bool keepMessage;
        private string message = string.Empty;
        private ITorlerenProcess process;
        /// <summary>
        /// Session that sent ExceptionOnProcess; its Disconnected event moves State to NotRunning,
        /// and it is detached and released when that move comes from Aborted.
        /// </summary>
        private SessionProxy exceptionMailerSession;
        private InstanceStateEnum state;
        private bool inDemoMode = false;

        private ProcessStatus()
        {
            this.gas = 0;
            this.state = InstanceStateEnum.NotRunning;
        }

        /// <summary>
        /// The handler is attached before the process is stored, so a null proc throws
        /// NullReferenceException on the subscription.
        /// </summary>
        public ProcessStatus(ITorlerenProcess proc) : this()
        {
            proc.InstanceMessageReceived += new ReceivedMessageHandler(this.instanceMessageReceived);
            this.process = proc;
        }

        public event EventHandler StateChanged;

        public event EventHandler InfoChanged;

        public event ProcessStatusAsyncRequestCompletedHandler AsyncRequestCompleted;

        public InstanceStateEnum State
        {
            get => 
                this.state;
            set
            {
                if (this.state != value)
                {
                    InstanceStateEnum newState = value;
                    InstanceStateEnum oldState = this.state;
                    if (Logger.ShouldLog(0, TraceEventType.Information, "RuntimeManager"))
                    {
                        Logger.Write(string.Format("Process(Id={0}, Components={1}) changed state from {2} to {3}.", this.process.ProcessID, this.process.ToString(), oldState, newState), 0, TraceEventType.Information, "RuntimeManager");
                    }
                    // Exit flags are set before the state field changes, so InfoChanged handlers
                    // they fire still read the old State. Example: Online to NotRunning with
                    // SystemShutdownFlag false sets AbnormalExit; Stopping to NotRunning sets
                    // neither flag.
                    if (newState == InstanceStateEnum.NotRunning)
                    {
                        // An immediate system shutdown suppresses both exit classifications.
                        if (!this.SysAbortExit)
                        {
                            if (oldState == InstanceStateEnum.Aborted)
                            {
                                if (this.exceptionMailerSession != null)
                                {
                                    this.exceptionMailerSession.Detach();
                                    this.exceptionMailerSession.Disconnected -= new SessionClientEventHandler(this.exceptionMailerExited);
                                    this.exceptionMailerSession = null;
                                }
                                this.ExceptionExit = true;
                            }
                            else if ((oldState != InstanceStateEnum.Failed) && ((oldState != InstanceStateEnum.Stopping) && !this.process.SystemShutdownFlag))
                            {
                                this.AbnormalExit = true;
                            }
                        }
                    }
                    else
                    {
                        // Entering any state other than NotRunning clears all three exit flags,
                        // each raising InfoChanged only if it was set.
                        this.ExceptionExit = false;
                        this.AbnormalExit = false;
                        this.SysAbortExit = false;
                    }
                    this.state = value;
                    // Gas is zeroed through the field, so this reset raises no event of its own.
                    this.gas = 0;
                    this.onStateChanged();
                    // Only Online, Failed and ShuttingDown release text pinned by
                    // ProgressTextKeep; the other listed states leave keepMessage as it is, and an
                    // unlisted value throws ArgumentOutOfRangeException.
                    switch (this.state)
                    {
                        case InstanceStateEnum.Online:
                        case InstanceStateEnum.Failed:
                        case InstanceStateEnum.ShuttingDown:
                            this.keepMessage = false;
                            break;

                        case InstanceStateEnum.NotRunning:
                        case InstanceStateEnum.Offline:
                        case InstanceStateEnum.Stopping:
                        case InstanceStateEnum.Aborted:
                        case InstanceStateEnum.WaitingForLicensedCpus:
                            break;

                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                    // With the lock off, every state change clears the text and raises
                    // InfoChanged, even if the text was already empty.
                    if (!this.keepMessage)
                    {
                        this.message = string.Empty;
                        this.onInfoChanged();
                    }
                }
            }
        }

        public bool AbnormalExit
        {
            get => 
                this.abnormalExit;
            set
            {
                if (this.abnormalExit != value)
                {
                    this.abnormalExit = value;
                    this.onInfoChanged();
                }
            }
        }

        public bool ExceptionExit
        {
            get => 
                this.exceptionExit;
            set
            {
                if (this.exceptionExit != value)
                {
                    this.exceptionExit = value;
                    this.onInfoChanged();
                }
            }
        }

        public bool SysAbortExit
        {
            get => 
                this.sysAbortExit;
            set
            {
                if (this.sysAbortExit != value)
                {
                    this.sysAbortExit = value;
                    this.onInfoChanged();
                }
            }
        }

        public string Message
        {
            get => 
                this.message;
            set
            {
                // An accepted change also zeroes Gas without a separate event.
                if (!this.keepMessage && (this.message != value))
                {
                    this.message = value;
                    this.gas = 0;
                    this.onInfoChanged();
                }
            }
        }

        public int Gas
        {
            get => 
                this.gas;
            set
            {
                // For example 150 stores 100 and -5 stores 0; a value that clamps to the current
                // one raises nothing.
                int clampedValue = (value < 0) ? 0 : value;
                clampedValue = (clampedValue > 100) ? 100 : clampedValue;
                if (this.gas != clampedValue)
                {
                    this.gas = clampedValue;
                    // Dropping to 0 also clears unpinned text without its own event; the single
                    // InfoChanged below covers both changes.
                    if ((this.gas == 0) && !this.keepMessage)
                    {
                        this.message = string.Empty;
                    }
                    this.onInfoChanged();
                }
            }
        }

        public ITorlerenProcess Process =>
            this.process;

        public bool InDemoMode
        {
            get
            {
                return this.inDemoMode;
            }
            set
            {
                if (this.inDemoMode != value)
                {
                    this.inDemoMode = value;

                    // A change in demo mode fires a StateChanged event so that the UI updates
                    this.onStateChanged();
                }
            }
        }

        /// <summary>
        /// For example State(Online, , 0) when no text is set.
        /// </summary>
        public override string ToString() => 
            $"State({this.state.ToString()}, {this.message}, {this.gas.ToString()})";

        private void instanceMessageReceived(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            // The cast throws InvalidCastException for a message that is not a
            // RuntimeManagerMessage; types not matched below are ignored.
            RuntimeManagerMessage runtimeMessage = (RuntimeManagerMessage) message;
            if (runtimeMessage.Type == RuntimeManagerMessageType.ProcessOnline)
            {
                this.State = InstanceStateEnum.Online;
            }
            else if (runtimeMessage.Type == RuntimeManagerMessageType.ProcessOffline)
            {
                this.State = InstanceStateEnum.Offline;
            }
            else if (runtimeMessage.Type == RuntimeManagerMessageType.ProcessFailed)
            {
                this.State = InstanceStateEnum.Failed;
            }
            else if (runtimeMessage.Type == RuntimeManagerMessageType.RequestAbortMessageResponse)
            {
                // Once Aborted, stop and abort responses cannot change the state, so the exception
                // path keeps control of it.
                if (this.State != InstanceStateEnum.Aborted)
                {
                    this.State = InstanceStateEnum.ShuttingDown;
                }
            }
            else if (runtimeMessage.Type == RuntimeManagerMessageType.RequestStopMessageResponse)
            {
                if (this.State != InstanceStateEnum.Aborted)
                {
                    // Passing through Stopping means the later NotRunning is not counted as
                    // abnormal; AsyncRequestCompleted fires after the StateChanged for Stopping.
                    this.State = InstanceStateEnum.Stopping;
                    if (this.AsyncRequestCompleted != null)
                    {
                        this.AsyncRequestCompleted(this, runtimeMessage);
                    }
                }
            }
            else if (runtimeMessage.Type == RuntimeManagerMessageType.ManualRestart)
            {
                if ((this.State != InstanceStateEnum.Aborted) && (this.AsyncRequestCompleted != null))
                {
                    this.AsyncRequestCompleted(this, runtimeMessage);
                }
            }
            else if ((runtimeMessage.Type == RuntimeManagerMessageType.IndeterminateProgress) || (runtimeMessage.Type == RuntimeManagerMessageType.CompletedProgress))
            {
                this.Gas = 0;
            }
            else if (runtimeMessage.Type == RuntimeManagerMessageType.ProgressText)
            {
                this.Message = runtimeMessage.StringField;
            }
            else if (runtimeMessage.Type == RuntimeManagerMessageType.ProgressTextKeep)
            {
                // The lock is lifted so the Message setter accepts this text, then set again to
                // pin it.
                this.keepMessage = false;
                this.Message = runtimeMessage.StringField;
                this.keepMessage = true;
            }
            else if (runtimeMessage.Type == RuntimeManagerMessageType.DeterminateProgress)
            {
                this.Gas = runtimeMessage.IntField;
            }
            else if (runtimeMessage.Type == RuntimeManagerMessageType.ExceptionOnProcess)
            {
                // The sender is remembered and watched; when it disconnects, exceptionMailerExited
                // moves to NotRunning and the State setter records ExceptionExit.
                this.State = InstanceStateEnum.Aborted;
                this.exceptionMailerSession = sender;
                sender.Disconnected += new SessionClientEventHandler(this.exceptionMailerExited);
            }
            else if (runtimeMessage.Type == RuntimeManagerMessageType.InitiateSystemShutdown)
            {
                ShutdownModes shutdownMode = (ShutdownModes) runtimeMessage.IntField;
                // Only Immediate shutdowns set SysAbortExit; other modes leave the flags
                // unchanged.
                if (shutdownMode == ShutdownModes.Immediate)
                {
                    this.SysAbortExit = true;
                }
            }
        }

        private void exceptionMailerExited(SessionProxy session)
        {
            this.State = InstanceStateEnum.NotRunning;
        }

        private void onStateChanged()
        {
            if (this.StateChanged != null)
            {
                this.StateChanged(this, EventArgs.Empty);
            }
        }

        private void onInfoChanged()
        {
            if (this.InfoChanged != null)
            {
                this.InfoChanged(this, EventArgs.Empty);
            }
        }
    }
}
