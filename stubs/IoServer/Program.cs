// Stand-in for an IO server: "IoServer PORT CLUSTER TAG:TYPE=VALUE ..." serves the tags (e.g. Pump1.Speed:Double=12.5,
// Line.Counts:Int32[]=1,2,3) to PSI clients on 127.0.0.1:PORT until Enter or end of input.
namespace IoServer
{
    using System;
    using System.Linq;

    internal static class Program
    {
        private static void Main(string[] args)
        {
            using (var server = IoServerHost.Start(args.Length > 0 ? int.Parse(args[0]) : 0, args.Length > 1 ? args[1] : string.Empty, args.Skip(2)))
            {
                Console.WriteLine("IO server stand-in for cluster " + server.Cluster + " on 127.0.0.1:" + server.Port + "; press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
