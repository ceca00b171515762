/*
 * Runs each task through the base TaskManager and, if it throws, logs a header and the exception
 * at Error level, stops the Logger, then rethrows the exception wrapped in an
 * InvalidOperationException.
 */
namespace Torleren.PelnoVik.RuntimeManager
{
    using Torleren.Platform.Logging;
    using Torleren.Platform.Tasks;
    using System;
    using System.Diagnostics;

    public class TaskManagerWithExceptionLogging : TaskManager
    {
        protected override void ExecuteTask(ITask task, bool shouldLogTaskExecution)
        {
            try
            {
                base.ExecuteTask(task, shouldLogTaskExecution);
            }
            catch (Exception exception)
            {
                Logger.Write("The following unhandled exception has occured while executing a task, this resulted in the process exiting:", 0, TraceEventType.Error, "RuntimeManager");
                Logger.Write(exception, 0, TraceEventType.Error, "RuntimeManager");
                Logger.Stop();
                // The original exception becomes the inner exception, so callers still see the
                // task's own failure.
                throw new InvalidOperationException("Unhandled Exception occured", exception);
            }
        }
    }
}
