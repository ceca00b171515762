namespace Torleren.Platform.Tasks.Diagnostics
{
    using System;
    using System.Diagnostics;
    using Torleren.Platform.Logging;

    public enum AlertLevel
    {
        Information,
        Warning,
        Error
    }

    /// <summary>
    /// A condition worth the operator's attention, raised and later reset through an alert service.
    /// </summary>
    public class Alert
    {
        public string Title { get; set; }

        public string Description { get; set; }

        public AlertLevel Level { get; set; }

        public string Source { get; set; }
    }

    public interface IAlertService
    {
        void RaiseAlert(Alert alert);

        void ResetAlert(Alert alert);
    }

    /// <summary>
    /// Writes log lines for a diagnostic service.
    /// </summary>
    public interface IDiagnosticLogger
    {
        void Write(string title, object message, int priority, TraceEventType severity, string category, params object[] args);
    }

    public interface IDiagnosticService
    {
        IAlertService Alerter { get; }

        IDiagnosticLogger Logger { get; }
    }

    public interface IExceptionManager
    {
        void HandleException(Exception exception);
    }

    /// <summary>
    /// The diagnostic service of a host: alerts are logged and passed on, in order, on the hub's
    /// queue to the host's alert service (if any); log lines go to the platform log.
    /// </summary>
    public class DiagnosticsHub : IDiagnosticService, IAlertService, IDiagnosticLogger
    {
        private readonly ITaskQueue taskQueue;
        private readonly IAlertService alerter;

        public DiagnosticsHub(ITaskQueue taskQueue) : this(taskQueue, null)
        {
        }

        public DiagnosticsHub(ITaskQueue taskQueue, IAlertService alerter)
        {
            this.taskQueue = taskQueue;
            this.alerter = alerter;
        }

        public IAlertService Alerter
        {
            get { return this; }
        }

        public IDiagnosticLogger Logger
        {
            get { return this; }
        }

        public void RaiseAlert(Alert alert)
        {
            taskQueue.Enqueue(new ActionTask(taskQueue, () =>
            {
                Logging.Logger.Write(alert.Title, alert.Description, 0, ToSeverity(alert.Level), alert.Source);
                alerter?.RaiseAlert(alert);
            }));
        }

        public void ResetAlert(Alert alert)
        {
            taskQueue.Enqueue(new ActionTask(taskQueue, () => alerter?.ResetAlert(alert)));
        }

        public void Write(string title, object message, int priority, TraceEventType severity, string category, params object[] args)
        {
            Logging.Logger.Write(title, message, priority, severity, category, args);
        }

        private static TraceEventType ToSeverity(AlertLevel level)
        {
            switch (level)
            {
                case AlertLevel.Error:
                    return TraceEventType.Error;
                case AlertLevel.Warning:
                    return TraceEventType.Warning;
                default:
                    return TraceEventType.Information;
            }
        }
    }
}
