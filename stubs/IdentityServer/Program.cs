// Stand-in for the identity manager server: "IdentityServer.exe PORT USER:PASSWORD ..." serves on
// http://127.0.0.1:PORT/identitymanager until Enter or end of input.
using System;
using System.Linq;

namespace IdentityServer
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var users = args.Skip(1).Select(a => a.Split(new[] { ':' }, 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : string.Empty);
            using (var host = IdentityServerHost.Start(users, args.Length > 0 ? int.Parse(args[0]) : 0))
            {
                Console.WriteLine("Identity manager stand-in at " + host.Issuer + "; press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
