/*
 * Each test starts its own connectivity server, drives it over HTTP through `server.Http` and then
 * checks the files the server leaves in its connectivity folder or whether its ports accept
 * connections. The project configuration jobs are checked in both directions. A POST must rewrite
 * both `ProjectConfiguration.json` and the gateway XML. A GET must read the active project back
 * out of that XML. Every server sits in a `using` block, so it is disposed when its test ends,
 * whether the asserts pass or fail.
 */
namespace Connectivity.Tests
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Json;
    using System.Text.Json;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using Xunit;

    /// <summary>The connectivity server's REST jobs and its start, through the running server.</summary>
    public class RestTests
    {
        [Fact]
        public async Task ServerStartsOnLoopbackAndCreatesTheGatewayConfig()
        {
            // The gateway XML is checked right after start, before any request, so the server must
            // create it at startup.
            using var server = await ConnectivityServer.StartAsync();

            // `server.Output` is the failure message, so a failed port check also shows what the
            // server printed.
            Assert.True(ConnectivityServer.Listening(server.Port), server.Output);
            Assert.True(File.Exists(Path.Combine(server.ConnectivityFolder, "AIGWebServerConfig.xml")));
        }

        [Fact]
        public async Task PostProjectConfigurationUpdatesJsonAndGatewayXml()
        {
            using var server = await ConnectivityServer.StartAsync();
            // The project folder is created first so that the posted path names a directory that
            // exists.
            var project = Directory.CreateDirectory(Path.Combine(server.Folder, "Deployed")).FullName;

            // The anonymous object is sent as a JSON body with `ProjectPath`, `ProjectName` and
            // `ProjectVersion` properties.
            var response = await server.Http.PostAsJsonAsync("api/v1/projectConfiguration", new { ProjectPath = project, ProjectName = "Plant", ProjectVersion = "3.1" });

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(server.ConnectivityFolder, "ProjectConfiguration.json"))).RootElement;
            Assert.Equal(project, json.GetProperty("ProjectPath").GetString());
            // The request carries no clusters, yet the written JSON must still hold a first
            // cluster named `Cluster1`.
            Assert.Equal("Cluster1", json.GetProperty("Clusters")[0].GetProperty("Name").GetString());
            var xml = XDocument.Load(Path.Combine(server.ConnectivityFolder, "AIGWebServerConfig.xml")).Root;
            // Comparing the three values as one array shows all of them when any one differs.
            Assert.Equal(new[] { project, "Plant", "3.1" }, new[] { xml.Element("ProjectPath").Value, xml.Element("ProjectName").Value, xml.Element("ProjectVersion").Value });
        }

        [Fact]
        public async Task PostProjectConfigurationWithoutPathIsRefused()
        {
            using var server = await ConnectivityServer.StartAsync();

            // Only `ProjectPath` is empty here, so the 400 answer is tied to the missing path.
            var response = await server.Http.PostAsJsonAsync("api/v1/projectConfiguration", new { ProjectPath = "", ProjectName = "Plant", ProjectVersion = "3.1" });

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }

        [Fact]
        public async Task GetProjectConfigurationReturnsTheActiveProject()
        {
            // `prepare` writes a gateway XML into the folder before the server starts, so the GET
            // must read the active project from that file.
            using var server = await ConnectivityServer.StartAsync(prepare: folder => File.WriteAllText(Path.Combine(folder, "AIGWebServerConfig.xml"),
                "<AIGWebServerConfig><ProjectPath>p</ProjectPath><ProjectName>Mine</ProjectName><ProjectVersion>7</ProjectVersion></AIGWebServerConfig>"));

            var details = await server.Http.GetFromJsonAsync<JsonElement>("api/v1/projectConfiguration");

            // The answer uses its own property names, `activeProjectName` and
            // `activeProjectVersion`, not the element names of the XML.
            Assert.Equal("Mine", details.GetProperty("activeProjectName").GetString());
            Assert.Equal("7", details.GetProperty("activeProjectVersion").GetString());
        }

        [Fact]
        public async Task ProjectUpdateTouchesTheGatewayConfigAndAnswersTheProbe()
        {
            using var server = await ConnectivityServer.StartAsync();
            var xml = Path.Combine(server.ConnectivityFolder, "AIGWebServerConfig.xml");
            // The timestamp is moved far into the past so that the check below can only pass if
            // the POST rewrote the file.
            File.SetLastWriteTimeUtc(xml, new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));

            // The POST has no body at all, so the update job needs no content.
            var post = await server.Http.PostAsync("api/v1/projectUpdate", null);
            var get = await server.Http.GetAsync("api/v1/projectUpdate");

            Assert.Equal(HttpStatusCode.OK, post.StatusCode);
            // The five-minute window tolerates a slow run while still failing if the old timestamp
            // is kept.
            Assert.True(File.GetLastWriteTimeUtc(xml) > DateTime.UtcNow.AddMinutes(-5));
            Assert.Equal(HttpStatusCode.OK, get.StatusCode);
        }

        [Fact]
        public async Task OpcUaServerStartsOnTheConfiguredPortWhenItsSecurityFlagsAgree()
        {
            using var server = await ConnectivityServer.StartAsync();

            Assert.True(ConnectivityServer.Listening(server.OpcUaPort), server.Output);
        }

        [Fact]
        public async Task OpcUaServerStaysOffWhenEncryptionLacksSha256()
        {
            // With `opcUaFlagsValid` false the server gets security flags that disagree, and the
            // OPC UA listener must not start.
            using var server = await ConnectivityServer.StartAsync(opcUaFlagsValid: false);

            Assert.False(ConnectivityServer.Listening(server.OpcUaPort));
            // The server's output must name the rule that blocked the start.
            Assert.Contains("SHA-256 must be set when OPCUA encryption enabled", server.Output);
        }
    }
}
