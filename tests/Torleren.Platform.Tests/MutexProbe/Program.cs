using System;
using Torleren.Platform.Synchronization;

namespace MutexProbe
{
    /// <summary>
    /// Tells which MutexLocker branch a second process takes for the name given as argument.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            MutexLocker.Run(args[0], () => Console.Write("first"), () => Console.Write("other"));
        }
    }
}
