// Stand-in for the IDE host SDK (ArchestrA.Visualization.Client.Application): the extension contract and the
// attribute that orders the services the host creates at start-up.
using System;

namespace ArchestrA.Visualization.Client.Application
{
    /// <summary>A service or plug-in part the host creates and keeps by name.</summary>
    public interface IExtension
    {
        string ExtensionTypeName { get; }
    }

    /// <summary>An extension the host initializes once all extensions exist.</summary>
    public interface IInitializableExtension : IExtension
    {
        bool Initialize();
    }

    /// <summary>Marks an exported service that the host creates at start-up; higher priorities first.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class PrioritizedInstantiatedServiceAttribute : Attribute
    {
        public PrioritizedInstantiatedServiceAttribute(int priority)
        {
            this.Priority = priority;
        }

        public int Priority { get; private set; }
    }
}
