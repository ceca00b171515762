/*
 * Each test starts its own ConnectivityServer, opens a session by posting an empty body to the
 * runtime-data or browse session endpoint, and drives read, write, subscription and browse calls
 * by appending the returned session id to the path. Results are checked against the tags seeded by
 * ConnectivityServer.Tags and against the values held by the IO host.
 */
namespace Connectivity.Tests
{
    using System.IO;
    using System.Linq;
    using System.Net.Http.Json;
    using System.Text.Json;
    using System.Threading.Tasks;
    using Xunit;

    /// <summary>
    /// Part 031's providers as the server wires them, through the SDK stand-in's session endpoints, against
    /// the IO server stand-in.
    /// </summary>
    public class ProviderTests
    {
        /// <summary>
        /// Session collection paths; a POST creates a session, and its sessionId is then appended
        /// for its operations.
        /// </summary>
        private const string RuntimeData = "ixrorio/runtimedata/v4/sessions";
        private const string Browse = "ixrorio/browse/v5/sessions";

        [Fact]
        public async Task AnonymousLogonGivesAViewOnlySession()
        {
            using var server = await ConnectivityServer.StartAsync();

            // No /user call is made, so the session stays anonymous; its write is refused with
            // BadNotWritable and Tank.Level keeps its starting 40.
            var session = await server.PostAsync(RuntimeData, new { });
            var write = await server.PostAsync(RuntimeData + "/" + session.GetProperty("sessionId").GetString() + "/write", Items(("Tank.Level", "55", "Int32")));

            Assert.Equal("Success", session.GetProperty("errorCode").GetString());
            Assert.Equal("BadNotWritable", write.GetProperty("results")[0].GetString());
            Assert.Equal(40, server.IoServer["Tank.Level"].Value.Value.ObjectValue);
        }

        [Fact]
        public async Task ReadMapsMeContextAndClusterPrefix()
        {
            using var server = await ConnectivityServer.StartAsync();
            var id = (await server.PostAsync(RuntimeData, new { })).GetProperty("sessionId").GetString();

            // Me.Speed with context Pump1 resolves to Pump1.Speed, the lower-case cluster1 prefix
            // still matches Cluster1 and is dropped, and the Int32 array comes back formatted as
            // [1, 2, 3].
            var read = await server.PostAsync(RuntimeData + "/" + id + "/read", new
            {
                items = new object[] { new { name = "Me.Speed", contextName = "Pump1" }, new { name = "cluster1.Tank.Level" }, new { name = "Line.Counts" } },
            });

            Assert.Equal(new[] { "12.5", "40", "[1, 2, 3]" }, read.EnumerateArray().Select(r => r.GetProperty("value").GetString()));
            Assert.All(read.EnumerateArray(), r => Assert.Equal(0xC0, r.GetProperty("quality").GetInt32()));
        }

        [Fact]
        public async Task SignedInUserWritesTheTag()
        {
            using var server = await ConnectivityServer.StartAsync();
            var id = (await server.PostAsync(RuntimeData, new { })).GetProperty("sessionId").GetString();
            // Posting a user name and token to /user lets the session write.
            await server.PostAsync(RuntimeData + "/" + id + "/user", new { userName = "operator", token = "token-1" });

            // Items gives Me. names the context Tank, so Me.Level writes Tank.Level, changing 40
            // to 55.
            var write = await server.PostAsync(RuntimeData + "/" + id + "/write", Items(("Me.Level", "55", "Int32")));

            Assert.Equal("Success", write.GetProperty("errorCode").GetString());
            Assert.Equal(55, server.IoServer["Tank.Level"].Value.Value.ObjectValue);
        }

        [Fact]
        public async Task SubscriptionPublishesTheValueAndItsChanges()
        {
            using var server = await ConnectivityServer.StartAsync();
            var id = (await server.PostAsync(RuntimeData, new { })).GetProperty("sessionId").GetString();
            await server.PostAsync(RuntimeData + "/" + id + "/user", new { userName = "operator", token = "token-1" });
            var subscription = await server.PostAsync(RuntimeData + "/" + id + "/subscriptions", new { items = new[] { new { name = "Pump1.Speed" } } });
            await server.PostAsync(RuntimeData + "/" + id + "/write", Items(("Pump1.Speed", "20.5", "Double")));

            // Expects the value at subscription time, 12.5, followed by the written 20.5.
            var values = await Poll(server, RuntimeData + "/" + id + "/subscriptions/" + subscription.GetProperty("subscriptionId").GetUInt64() + "/publish", 2);

            Assert.Equal(new[] { "12.5", "20.5" }, values);
        }

        [Fact]
        public async Task BrowseReturnsNodesWithContinuationPoints()
        {
            using var server = await ConnectivityServer.StartAsync();
            var id = (await server.PostAsync(Browse, new { })).GetProperty("sessionId").GetString();

            // Node 0 with relationship 1 lists the top level; maxItems 2 returns Line and Pump1
            // with a continuation point, browseNext returns the remaining Tank, and a continuation
            // point of 0 there marks the end.
            var first = await server.PostAsync(Browse + "/" + id + "/browse", new { relationshipId = 1, nodeId = 0, maxItems = 2 });
            var next = await server.PostAsync(Browse + "/" + id + "/browseNext", new { continuationPoint = first.GetProperty("continuationPoint").GetUInt64(), maxItems = 2 });
            var pump = first.GetProperty("nodes").EnumerateArray().Single(n => n.GetProperty("uniqueName").GetString() == "Pump1");
            // Browsing Pump1's nodeId lists its two tags as leaves, Running before Speed, which is
            // not the order they have in Tags.
            var leaves = await server.PostAsync(Browse + "/" + id + "/browse", new { relationshipId = 1, nodeId = pump.GetProperty("nodeId").GetUInt64(), maxItems = 10 });

            Assert.Equal(new[] { "Line", "Pump1" }, first.GetProperty("nodes").EnumerateArray().Select(n => n.GetProperty("uniqueName").GetString()));
            Assert.Equal(new[] { "Tank" }, next.GetProperty("nodes").EnumerateArray().Select(n => n.GetProperty("uniqueName").GetString()));
            Assert.Equal(0UL, next.GetProperty("continuationPoint").GetUInt64());
            Assert.Equal(new[] { "Pump1.Running:Leaf", "Pump1.Speed:Leaf" }, leaves.GetProperty("nodes").EnumerateArray().Select(n => n.GetProperty("uniqueName").GetString() + ":" + n.GetProperty("kind").GetString()));
        }

        [Fact]
        public async Task BrowseWorksWithTheOpcUaServerOff()
        {
            // With both OPC UA security policies written as false, browsing still returns all
            // three top-level nodes.
            using var server = await ConnectivityServer.StartAsync(opcUaFlagsValid: false);
            var id = (await server.PostAsync(Browse, new { })).GetProperty("sessionId").GetString();

            var nodes = await server.PostAsync(Browse + "/" + id + "/browse", new { relationshipId = 1, nodeId = 0, maxItems = 10 });

            Assert.Equal(new[] { "Line", "Pump1", "Tank" }, nodes.GetProperty("nodes").EnumerateArray().Select(n => n.GetProperty("uniqueName").GetString()));
        }

        [Fact]
        public async Task ProjectChangeDropsActiveClientsOnlyWhenServersChange()
        {
            using var server = await ConnectivityServer.StartAsync();
            var id = (await server.PostAsync(RuntimeData, new { })).GetProperty("sessionId").GetString();
            // The responses of the project posts below are not checked; only the later reads show
            // their effect.
            var project = Directory.CreateDirectory(Path.Combine(server.Folder, "Deployed")).FullName;
            var read = new { items = new[] { new { name = "Pump1.Speed" } } };

            // The same servers keep the session; other servers drop it.
            await server.Http.PostAsJsonAsync("api/v1/projectConfiguration", new { ProjectPath = project, ProjectName = "Plant", ProjectVersion = "1" });
            var kept = await server.PostAsync(RuntimeData + "/" + id + "/read", read);
            // Port + 1 makes the project's only IO server differ from the running one, so version
            // 2 drops the session and the read returns a null value.
            File.WriteAllText(Path.Combine(project, "ProjectConfiguration.json"), ConnectivityServer.ProjectJson(server.IoServer.Port + 1));
            await server.Http.PostAsJsonAsync("api/v1/projectConfiguration", new { ProjectPath = project, ProjectName = "Plant", ProjectVersion = "2" });
            var dropped = await server.PostAsync(RuntimeData + "/" + id + "/read", read);

            Assert.Equal("12.5", kept[0].GetProperty("value").GetString());
            Assert.Equal(JsonValueKind.Null, dropped[0].GetProperty("value").ValueKind);
        }

        /// <summary>
        /// Builds a one-item write body; names starting with Me. get context Tank, and any other
        /// name gets a null context.
        /// </summary>
        private static object Items((string Name, string Value, string Type) item) =>
            new { items = new[] { new { name = item.Name, contextName = item.Name.StartsWith("Me.") ? "Tank" : null, value = item.Value, type = item.Type } } };

        /// <summary>
        /// Makes up to 100 publish requests 50 ms apart and stops once count values are collected;
        /// one response can carry several values, so the result can hold more than count, or fewer
        /// if time runs out.
        /// </summary>
        private static async Task<string[]> Poll(ConnectivityServer server, string path, int count)
        {
            var values = new System.Collections.Generic.List<string>();
            for (int i = 0; i < 100 && values.Count < count; i++)
            {
                values.AddRange((await server.Http.GetFromJsonAsync<JsonElement>(path)).EnumerateArray().Select(v => v.GetProperty("value").GetString()));
                await Task.Delay(50);
            }

            return values.ToArray();
        }
    }
}
