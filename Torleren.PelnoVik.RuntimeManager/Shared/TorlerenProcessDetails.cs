namespace Torleren.PelnoVik.RuntimeManager
{
    using System.Collections.Generic;

    /// <summary>
    /// A process to supervise: its components, the CPUs it is bound to, the executable that hosts
    /// it and, when it already runs, its process id.
    /// </summary>
    public class TorlerenProcessDetails
    {
        public TorlerenProcessDetails(string cpus, int processId, TorlerenProcessType type)
        {
            CPUs = cpus ?? string.Empty;
            ProcessId = processId;
            Type = type;
            Components = new List<TorlerenComponent>();
        }

        public string CPUs { get; set; }

        public int ProcessId { get; set; }

        public TorlerenProcessType Type { get; private set; }

        public List<TorlerenComponent> Components { get; private set; }

        public void AddComponent(TorlerenComponent component)
        {
            Components.Add(component);
        }

        /// <summary>The same process when it hosts the same components.</summary>
        public bool IsMatchProcess(TorlerenProcessDetails other)
        {
            return other != null && TorlerenComponent.IsSameComponents(Components.ToArray(), other.Components.ToArray());
        }
    }
}
