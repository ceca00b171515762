/*
 * Keeps process-wide statics: a log prefix holding this process's ID, and a performance-counter
 * list that the static constructor creates empty.
 */
using System.Collections.Generic;
using System.Diagnostics;

internal abstract partial class GlobalVariables
{
    public static string _procIDInfo = "ProcID:" + System.Diagnostics.Process.GetCurrentProcess().Id.ToString() + " ";

    static GlobalVariables()
    {
        _perfCounters = new List<KeyValuePair<PerformanceCounter, bool>>();
    }
}
