using System.Collections.Generic;
using System.Diagnostics;

internal abstract partial class GlobalVariables
{
    /// <summary>The registered performance counters, each with whether its category is enabled.</summary>
    public static List<KeyValuePair<PerformanceCounter, bool>> _perfCounters;
}
