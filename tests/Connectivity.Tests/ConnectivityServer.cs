/*
 * Prepares a temporary install folder holding a project configuration that points at an
 * IoServerHost started in the test process, an OPC UA server configuration and a machine
 * configuration. It then runs the built server DLL under dotnet, with environment variables naming
 * the HTTP port and the machine file. Console output and errors are gathered into one buffer, and
 * StartAsync polls that buffer for the server's ready line. Dispose stops the process tree, then
 * releases the HTTP client and IO host and removes the folder.
 */
namespace Connectivity.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Json;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.Json;
    using System.Threading.Tasks;
    using IoServer;

    /// <summary>
    /// Starts the built connectivity server (console mode) in a temporary install folder, on a free port of
    /// 127.0.0.1, with an IO server stand-in for its one cluster.
    /// </summary>
    internal sealed class ConnectivityServer : IDisposable
    {
        /// <summary>
        /// Each entry is name:type=value for the IoServerHost; the provider tests expect these
        /// starting values, such as 12.5 for Pump1.Speed and 40 for Tank.Level.
        /// </summary>
        public static readonly string[] Tags = { "Pump1.Speed:Double=12.5", "Pump1.Running:Boolean=true", "Tank.Level:Int32=40", "Line.Counts:Int32[]=1,2,3", "Line.Name:String=L1" };

        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        private ConnectivityServer(bool opcUaFlagsValid, Action<string> prepare)
        {
            Folder = Directory.CreateTempSubdirectory("connectivity").FullName;
            // The IO host starts before the project JSON is written, since that JSON carries the
            // host's port.
            IoServer = IoServerHost.Start(0, "Cluster1", Tags);
            Port = FreePort();
            OpcUaPort = FreePort();
            var connectivity = Directory.CreateDirectory(Path.Combine(Folder, "run", "Connectivity")).FullName;
            File.WriteAllText(Path.Combine(connectivity, "ProjectConfiguration.json"), ProjectJson(IoServer.Port));
            // With opcUaFlagsValid false, both security policies are written as false.
            File.WriteAllText(Path.Combine(connectivity, "OPCUAServerConfiguration.config"),
                $"<ServiceConfiguration><CustomData><OpcUaConfiguration><BaseAddresses><string>opc.tcp://127.0.0.1:{OpcUaPort}/plantscada</string></BaseAddresses>" +
                $"<NoneSecurityPolicyEnabled>false</NoneSecurityPolicyEnabled><Basic256Sha256SecurityPolicyEnabled>{(opcUaFlagsValid ? "true" : "false")}</Basic256Sha256SecurityPolicyEnabled>" +
                "</OpcUaConfiguration></CustomData></ServiceConfiguration>");
            File.WriteAllText(Path.Combine(Folder, "Machine.config"), "OpcUaServerCertificateThumbprint=0123456789ABCDEF0123456789ABCDEF01234567\n");
            // Runs after the default files exist and before the process starts, so a test can
            // replace or add files in the Connectivity folder.
            prepare?.Invoke(connectivity);

            var start = new ProcessStartInfo("dotnet", "\"" + ServerDll() + "\" --debug")
            {
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The server listens for HTTP on the free port chosen above and finds Machine.config
            // through IXRORIO_CONFIGURATION.
            start.Environment["ASPNETCORE_URLS"] = "http://127.0.0.1:" + Port;
            start.Environment["IXRORIO_CONFIGURATION"] = Path.Combine(Folder, "Machine.config");
            process = Process.Start(start);
            // Data arrives on other threads, so each append locks the buffer, as the Output getter
            // does.
            process.OutputDataReceived += (s, e) => { lock (output) { output.AppendLine(e.Data); } };
            process.ErrorDataReceived += (s, e) => { lock (output) { output.AppendLine(e.Data); } };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + Port + "/"), Timeout = TimeSpan.FromSeconds(60) };
        }

        public string Folder { get; }

        public string ConnectivityFolder => Path.Combine(Folder, "run", "Connectivity");

        public IoServerHost IoServer { get; }

        public int Port { get; }

        public int OpcUaPort { get; }

        public HttpClient Http { get; }

        public string Output
        {
            get
            {
                lock (output)
                {
                    return output.ToString();
                }
            }
        }

        /// <summary>
        /// Waits up to 60 seconds, checking every 100 ms, and returns the server even if the
        /// process exited or the ready line never came, leaving later requests to fail.
        /// </summary>
        public static async Task<ConnectivityServer> StartAsync(bool opcUaFlagsValid = true, Action<string> prepare = null)
        {
            var server = new ConnectivityServer(opcUaFlagsValid, prepare);
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!server.Output.Contains("Connectivity Server is running") && !server.process.HasExited && DateTime.UtcNow < deadline)
            {
                await Task.Delay(100);
            }

            return server;
        }

        public static string ProjectJson(int ioServerPort) =>
            "{\"Clusters\":[{\"Name\":\"Cluster1\",\"Servers\":[{\"Name\":\"IOServer1\",\"HostName\":\"127.0.0.1\",\"IpAddress\":\"127.0.0.1\",\"Port\":" + ioServerPort + "}]}]}";

        /// <summary>
        /// True when a TCP connection to that loopback port succeeds.
        /// </summary>
        public static bool Listening(int port)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public async Task<JsonElement> PostAsync(string path, object body)
        {
            var response = await Http.PostAsJsonAsync(path, body);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, then waits up to 10 seconds for exit.
            if (!process.HasExited)
            {
                process.Kill(true);
                process.WaitForExit(10000);
            }

            process.Dispose();
            Http.Dispose();
            IoServer.Dispose();
            // An IOException leaves the folder behind instead of failing disposal.
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Binding to port 0 lets the system pick an unused port, which is read and released at
        /// once.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The build configuration is the name of the base directory's parent, for example Debug
        /// from bin/Debug/net10.0/; the loop then walks up to the folder holding SCADA.slnx and
        /// builds the server DLL path from there.
        /// </summary>
        private static string ServerDll()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            var configuration = dir.Parent.Name;
            while (!File.Exists(Path.Combine(dir.FullName, "SCADA.slnx")))
            {
                dir = dir.Parent;
            }

            return Path.Combine(dir.FullName, "Torleren.Connectivity", "bin", configuration, "net10.0", "Torleren.Connectivity.dll");
        }
    }
}
