/*
 * Combines a set of command statuses into one overall status. The checks run in a fixed
 * precedence: empty, all NotStarted, any NotStarted, any Aborted, all Completed, any Failed, all
 * Faulted, and finally Completed as the fallback. The sequence is enumerated again for each check,
 * so a lazy sequence is re-evaluated each time.
 */
namespace JaldeMex.Alarm.Server.Connection.Manager.Status
{
    using System.Collections.Generic;
    using System.Linq;
    using JaldeMex.AlmCommon;

    public static class Command
    {
        public static CommandStatus GetOverallStatus(IEnumerable<CommandStatus> statuses)
        {
            var count = statuses.Count();

            // No commands
            if (count == 0)
            {
                return CommandStatus.Faulted;
            }

            // All NotStarted
            var notStartedCount = statuses.Where(status => status == CommandStatus.NotStarted).Count();
            if (notStartedCount == count)
            {
                return CommandStatus.NotStarted;
            }

            // Mixed NotStarted and anything else
            if (notStartedCount > 0)
            {
                // A partly started set counts as Aborted; for example {NotStarted, Completed}
                // gives Aborted.
                return CommandStatus.Aborted;
            }

            // Commands with Aborted
            var allAbortedCount = statuses.Where(status => status == CommandStatus.Aborted).Count();
            if (allAbortedCount > 0)
            {
                return CommandStatus.Aborted;
            }

            // All commands are Completed
            var allCompletedCount = statuses.Where(status => status == CommandStatus.Completed).Count();
            if (allCompletedCount == count)
            {
                return CommandStatus.Completed;
            }

            // Commands with Failed
            var failedCount = statuses.Where(status => status == CommandStatus.Failed).Count();
            // This check runs only after the all-Completed check, so {Completed, Failed} gives
            // Failed.
            if (failedCount > 0)
            {
                return CommandStatus.Failed;
            }

            // All commands are Faulted
            var faultedCount = statuses.Where(status => status == CommandStatus.Faulted).Count();
            if (faultedCount == count)
            {
                return CommandStatus.Faulted;
            }

            // Every remaining mix ends here; for example {Completed, Faulted} is neither all
            // Completed nor all Faulted and contains no Failed, so it gives Completed.
            return CommandStatus.Completed;
        }
    }
}
