// Stand-in for the deployment server: "DeploymentServer.exe PORT AIM_ADDRESS CLIENT_ID:SECRET NODE:TYPE,... ..."
// serves on https://127.0.0.1:PORT/ until Enter or end of input. AIM_ADDRESS is the sign-in server
// (e.g. http://127.0.0.1:5000/identitymanager), CLIENT_ID:SECRET the client the IDE signs in with, and
// each NODE:TYPE,... a deployment node and the package types it runs.
using System;
using System.Linq;

namespace DeploymentServer
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var client = args[2].Split(new[] { ':' }, 2);
            var nodes = args.Skip(3).Select(a => a.Split(new[] { ':' }, 2))
                .ToDictionary(p => p[0], p => p.Length > 1 ? p[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[0]);
            using (var host = DeploymentServerHost.Start(args[1], client[0], client.Length > 1 ? client[1] : string.Empty, nodes, int.Parse(args[0])))
            {
                Console.WriteLine("Deployment server stand-in at " + host.Address + "; press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
