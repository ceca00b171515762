// Stand-in for the data store Windows service: runs DataStoreServiceHost until Enter or end of input.
using System;

namespace DataStoreService
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            using (DataStoreServiceHost.Start(args.Length > 0 ? args[0] : DataStoreServiceHost.DefaultPipeName))
            {
                Console.WriteLine("Data store stand-in listening; press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
