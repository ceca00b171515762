// Stand-in for the IDE host SDK (ArchestrA.Visualization.Client.Common): argument checks.
using System;

namespace ArchestrA.Visualization.Client.Common
{
    public static class ThrowHelper
    {
        public static void ThrowIfArgumentNull(object argument, string name)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        public static void ThrowIfArgumentNullOrWhiteSpace(string argument, string name)
        {
            if (string.IsNullOrWhiteSpace(argument))
            {
                throw new ArgumentException("The value must not be empty.", name);
            }
        }

        public static void ThrowIfArgumentOutOfRange(bool outOfRange, string name)
        {
            if (outOfRange)
            {
                throw new ArgumentOutOfRangeException(name);
            }
        }
    }
}

namespace ArchestrA.Visualization.Client.Common.Properties
{
    /// <summary>The host's common settings (the plug-ins only import the namespace).</summary>
    public static class CommonSettings
    {
        public const string ProductName = "ArchestrA Visualization";
    }
}

namespace ArchestrA.Visualization.Client.Application.Service.Support
{
    /// <summary>The host's service-support helpers (the plug-ins only import the namespace).</summary>
    public static class ServiceSupport
    {
        public const string AppContractName = "app";
    }
}
