#if NETFRAMEWORK
namespace Torleren.Platform.Tasks.Performance
{
    using Torleren.Platform.Instrumentation;

    public class TaskManagerCounters : CounterCategoryBase<TaskManagerCounters>
    {
        protected override string CategoryName => "Torleren Task Manager";

        protected override string[] CounterNames => new[] { "Task Queues", "Tasks Executed/sec" };
    }

    public class TaskQueueCounters : CounterCategoryBase<TaskQueueCounters>
    {
        protected override string CategoryName => "Torleren Task Queue";

        protected override string[] CounterNames => new[] { "Tasks Queued", "Tasks Executed/sec" };
    }

    public class TaskThreadCounters : CounterCategoryBase<TaskThreadCounters>
    {
        protected override string CategoryName => "Torleren Task Thread";

        protected override string[] CounterNames => new[] { "Busy Time %" };
    }
}
#endif
