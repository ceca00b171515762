// Stands in for the alarm model's data count (the alarm client runtime process, not in the repository):
// it counts the stand-in model's rows that a filter (and an equipment) selects, on Initialize, SetFilter
// and Refresh, and tells the count to its listeners; a listener that registers late is told the last count.
namespace AlarmModel
{
    using System;
    using System.Linq;
    using JaldeMex.AlmCommon;
    using Torleren.Platform.Tasks;

    public class StandInDataCount : IDataCount, IRegisterTaskCallback<IDataCountChangedEventArgs>
    {
        private readonly StandInAlarmModel _model;
        private readonly string _equipment;
        private readonly TaskEvent<IDataCountChangedEventArgs> _countChanged = new TaskEvent<IDataCountChangedEventArgs>();
        private IAlarmFilter _filter;
        private Args _last;

        public StandInDataCount(StandInAlarmModel model, string equipment, int handle)
        {
            _model = model;
            _equipment = equipment;
            Handle = handle;
        }

        public int Handle { get; private set; }

        public IRegisterTaskCallback<IDataCountChangedEventArgs> CountChanged
        {
            get { return this; }
        }

        public ITask Initialize(IAlarmFilter filter)
        {
            return SetFilter(filter);
        }

        public ITask SetFilter(IAlarmFilter filter)
        {
            return new Task(_model.TaskQueue, t =>
            {
                _filter = filter;
                Count();
            });
        }

        public ITask Refresh()
        {
            return new Task(_model.TaskQueue, t => Count());
        }

        public ITask Release()
        {
            return new Task(_model.TaskQueue, t => _filter = null);
        }

        private void Count()
        {
            if (_filter == null)
            {
                return;
            }
            int count = _model.Select(_filter).Count(row => string.IsNullOrEmpty(_equipment) ||
                                                         (row.FieldValue<string>(AlarmFields.EquipmentPath) ?? string.Empty).StartsWith(_equipment, StringComparison.OrdinalIgnoreCase));
            Args args;
            lock (_countChanged)
            {
                args = _last = new Args(this, count, _last == null ? -1 : _last.NewCount);
            }
            _countChanged.EnqueueCallbackTasks(args);
        }

        public void Register(ITaskQueue taskQueue, TaskCallbackMethod<IDataCountChangedEventArgs> callback)
        {
            Register(taskQueue, callback, false);
        }

        public void Register(ITaskQueue taskQueue, TaskCallbackMethod<IDataCountChangedEventArgs> callback, bool removeAfterCall)
        {
            Args last;
            lock (_countChanged)
            {
                last = _last;
                if (last == null || !removeAfterCall)
                {
                    _countChanged.Register(taskQueue, callback, removeAfterCall);
                }
            }
            if (last != null)
            {
                new Task(taskQueue ?? _model.TaskQueue, t => callback(last)).Enqueue();
            }
        }

        public void Unregister(TaskCallbackMethod<IDataCountChangedEventArgs> callback)
        {
            _countChanged.Unregister(callback);
        }

        private sealed class Args : IDataCountChangedEventArgs
        {
            public Args(IDataCount sender, int newCount, int oldCount)
            {
                Sender = sender;
                NewCount = newCount;
                OldCount = oldCount;
            }

            public IDataCount Sender { get; private set; }

            public int NewCount { get; private set; }

            public int OldCount { get; private set; }

            public AlarmPriority? HighestPriority
            {
                get { return null; }
            }

            public DataCountState State
            {
                get { return DataCountState.AccurateCount; }
            }
        }
    }
}
