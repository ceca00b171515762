/*
 * Exercises IDE control code that runs without WPF, each test building its own objects and
 * asserting on what they produce or read back. The only state shared across tests is the read-only
 * Rows table used by the copy writers and the menu nodes' static id counter, which the menu test
 * sets before creating nodes. One test round-trips a close request through the messenger to a hook
 * it initialises and disposes. Another drives a page whose load fails through IdeHost.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using IdeServices.Tests;
using JaldeMex.Asb.Deployment.Core.Model;
using JaldeMex.ScreenProfiles.Model;
using JaldeMex.ValraRio.Controls;
using JaldeMex.ValraRio.Controls.Menu;
using Newtonsoft.Json;
using Torleren.PelnoVik.RuntimeManager;
using Xunit;

namespace IdeControls.Tests
{
    // The parts of the IDE controls that run without WPF (Mono has none): the copy writers of the configuration
    // tables, the server-user password hash, the naming rules, the menu model, the deployment settings of a package
    // instance and the screen profile model. (ResourceManager cannot read this WPF assembly's attributes on Mono, so
    // the tests that read the resource texts read them from the embedded resources.)
    public class IdeControlsTests
    {
        /// <summary>
        /// The expected writer outputs below are built from exactly these two rows.
        /// </summary>
        private static readonly List<List<string>> Rows = new List<List<string>>
        {
            new List<string> { "NAME", "COMMENT" },
            new List<string> { "Pump1", "Main pump" },
        };

        [Fact]
        public void CopiedCellsAreWrittenAsSeparatedValues()
        {
            // CSV separates cells with commas and TextWriter with tabs. Every row, the last
            // included, ends with Environment.NewLine.
            Assert.Equal("NAME,COMMENT" + Environment.NewLine + "Pump1,Main pump" + Environment.NewLine, new CsvWriter(Rows).Render());
            Assert.Equal("NAME\tCOMMENT" + Environment.NewLine + "Pump1\tMain pump" + Environment.NewLine, new JaldeMex.ValraRio.Controls.TextWriter(Rows).Render());
        }

        [Fact]
        public void CopiedCellsAsHtmlCarryTheClipboardOffsets()
        {
            var html = new HtmlWriter(Rows).Render();
            // The clipboard offsets count UTF-8 bytes, so every check slices the encoded bytes,
            // not the string.
            var bytes = Encoding.UTF8.GetBytes(html);

            // EndHTML must equal the whole payload's byte length.
            Assert.Equal(bytes.Length, Offset(html, "EndHTML"));
            Assert.StartsWith("<html>", Encoding.UTF8.GetString(bytes, Offset(html, "StartHTML"), bytes.Length - Offset(html, "StartHTML")));
            // StartFragment must point at the table, past the html and body openings.
            Assert.StartsWith("<table><tr><td>NAME</td>", Encoding.UTF8.GetString(bytes, Offset(html, "StartFragment"), bytes.Length - Offset(html, "StartFragment")));
        }

        [Fact]
        public void ServerUserPasswordHashIsTheSeededHmacFollowedByTheTime()
        {
            var password = new SecureString();
            foreach (var c in "Secret1")
            {
                password.AppendChar(c);
            }

            var seed = ServerUserHelper.GenerateSeed();
            // This and the upper bound give a two-minute window around the call for the time
            // stamped into the hash.
            var before = DateTime.UtcNow.AddMinutes(-1);
            var encoded = ServerUserHelper.StrEncryptPasswordEx(password, seed, ServerUserHelper.PasswordVersionEnum.HmacSha1);

            // The expected value is HMAC-SHA1 keyed by the ASCII seed over the ASCII password,
            // written as uppercase hex. Its 20 bytes become 40 characters.
            var expected = string.Concat(new HMACSHA1(Encoding.ASCII.GetBytes(seed)).ComputeHash(Encoding.ASCII.GetBytes("Secret1")).Select(b => b.ToString("X2")));
            Assert.Equal(32, seed.Length);
            Assert.Equal(expected, encoded.Substring(0, 40));
            // The rest of the string is a hex file time. It is parsed unsigned and cast to long
            // for FromFileTimeUtc.
            var fileTime = (long)ulong.Parse(encoded.Substring(40), NumberStyles.AllowHexSpecifier);
            Assert.InRange(DateTime.FromFileTimeUtc(fileTime), before, DateTime.UtcNow.AddMinutes(1));
        }

        [Fact]
        public void GraphicNamesFollowTheNamingRules()
        {
            // The comparer ignores case, so "PAGE1" counts as taken.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Page1" };
            // The predicate reports a name as free when it is not taken. The maximum length is 32
            // and "AND" is reserved.
            var naming = new NamingService(n => !taken.Contains(n), 32, new[] { "AND" });

            Assert.Equal(ValidateNameResult.Success, naming.ValidateName("Pump1"));
            Assert.Equal(ValidateNameResult.ContainsNoLetters, naming.ValidateName("123"));
            // The reserved word matches despite the different case.
            Assert.Equal(ValidateNameResult.MatchesReservedWord, naming.ValidateName("and"));
            Assert.Equal(ValidateNameResult.NotUnique, naming.ValidateName("PAGE1"));
            // 33 characters is one over the limit of 32.
            Assert.Equal(ValidateNameResult.TooLong, naming.ValidateName(new string('P', 33)));
            // "Page1" is taken, so the proposed default for the base "Page" is "Page2".
            Assert.Equal("Page2", naming.GenerateDefaultName("Page"));
        }

        [Fact]
        public void MenuNodesTakeIdsAfterTheLoadedMenuAndKeepTheirTreeInJson()
        {
            // The counter is static, so it is set before any node is built. The next two nodes
            // then receive 7 + 1 = 8 and 9.
            IndustrialGraphicsMenuNode.SetCurrentId(7);
            var branch = new IndustrialGraphicsMenuNode("Plant");
            // The parent id is set by hand from the branch's id.
            var item = new IndustrialGraphicsMenuNode("Overview page") { Name = "Overview", ParentId = branch.Id };
            branch.Children.Add(item);

            // Read back as JSON: a node's default constructor reads its name from the resources, which Mono cannot.
            var read = Newtonsoft.Json.Linq.JObject.Parse(JsonConvert.SerializeObject(branch));

            Assert.Equal(new[] { 8, 9 }, new[] { branch.Id, item.Id });
            Assert.Equal("Overview", (string)read["Children"][0]["Name"]);
            // The child's ParentId is serialized as the branch's id, 8.
            Assert.Equal(8, (int)read["Children"][0]["ParentId"]);
        }

        [Fact]
        public void PackageInstanceSettingsAreReadFromItsBlob()
        {
            // The blob holds the profile name and restart mode as JSON.
            var instance = new PackageInstanceEntity
            {
                PackageId = "p1",
                Blob = JsonConvert.SerializeObject(new { ProfileName = "Night", DeployRestartMode = DeployRestartMode.OnNextStop }),
            };
            // This instance has no blob, so its getters fall back to defaults.
            var bare = new PackageInstanceEntity { PackageId = "p1" };

            // The profile name matches regardless of case ("Night" against "NIGHT"); the restart
            // mode must match exactly.
            Assert.True(instance.IsMatching("p1", "NIGHT", DeployRestartMode.OnNextStop));
            Assert.False(instance.IsMatching("p1", "Night", DeployRestartMode.Online));
            // Without a blob, the profile name is empty and the mode is Online.
            Assert.Equal(string.Empty, bare.GetProfileName());
            Assert.Equal(DeployRestartMode.Online, bare.GetDeployRestartMode());
        }

        [Fact]
        public void ScreenProfileKeepsItsScreensAndTheirNeighbours()
        {
            var profile = new ScreenProfile("1");
            var left = new Screen(profile) { Name = "Left", Resolution = new Size(1920, 1080) };
            var right = new Screen(profile) { Name = "Right", Resolution = new Size(1280, 1080) };
            profile.Screens.AddRange(new[] { left, right });
            profile.Primary = right;
            var leftArea = new Rect(0, 0, 1920, 1080);
            // The right area starts at x = 1920, where the left one ends, at the same y. The two
            // touch along that edge without overlapping.
            var rightArea = new Rect(1920, 0, 1280, 1080);
            left.Relationships.Add(ScreenRelationship.Create(leftArea, rightArea, right));

            var stream = new MemoryStream();
            profile.Save(stream);
            var read = new ScreenProfile("1");
            // A new stream over the saved bytes starts reading at position 0.
            read.Load(new MemoryStream(stream.ToArray()));

            var relationship = read.Screens[0].Relationships.Single();
            Assert.Equal("Right", read.Primary.Name);
            // Same checks that the neighbour is resolved to the loaded screen object itself.
            Assert.Same(read.Screens[1], relationship.Neighbor);
            Assert.Equal(ScreenRelationshipDirection.Left, relationship.Direction);
            Assert.Equal(ScreenRelationshipAlignment.AllTop, relationship.Alignment);
            Assert.True(ScreenRelationship.IsTouching(leftArea, rightArea));
            Assert.False(ScreenRelationship.IsOverlapping(leftArea, rightArea));
            // Input that is not XML fails with the profile's own exception type.
            Assert.Throws<ScreenProfileSerializationException>(() => new ScreenProfile("2").Load(new MemoryStream(Encoding.UTF8.GetBytes("not xml"))));
        }

        [Fact]
        public void HostToolsAskingWhetherTheIdeMayCloseGetAnAnswer()
        {
            // NoServices answers null for every service the hook asks for.
            var hook = new JaldeMex.ValraRio.Controls.TorlerenRequestMessageHook.TorlerenRequestMessageHook(new NoServices(), new JaldeMex.ValraRio.Services.NavigationService());
            Assert.Equal("TorlerenRequestMessageHook", hook.ExtensionTypeName);
            Assert.True(hook.Initialize());
            try
            {
                // This sends the can-close request by name and waits for the hook initialised
                // above to answer it.
                var answer = JaldeMex.Common.Util.TorlerenMessengerWrapper.SendRequest("ValraRio_TorlerenRequest", new JaldeMex.Common.Util.TorlerenRequestMessageCanCloseArgs(), 10000);

                Assert.True(answer.CanClose);
            }
            finally
            {
                // Disposing in finally releases the hook even when an assertion fails.
                hook.Dispose();
            }
        }

        [Fact]
        public async Task APageWhoseLoadFailsIsNoLongerBusy()
        {
            using (var host = new IdeHost())
            {
                host.App.RegisterService(new BrowsePagesDeleteTests.Commands());
                host.Navigation.NavigateTo(host.Navigation.RootLocations.SelectMany(l => l.SelfAndDescendants).First(l => l.ContentUri?.AbsoluteUri == "cit://nodes/Projects"));
                var page = new PageWhoseLoadFails(new AppToIServiceProviderAdapter(host.App));

                // The faulted load task surfaces its IOException to the awaiting caller.
                await Assert.ThrowsAsync<IOException>(() => page.InitializeAsync());

                // After the failure the page must leave its busy state and allow Initialize to run
                // again.
                Assert.False(page.IsInitializing);
                Assert.True(page.InitializeCommand.CanExecute(null));
            }
        }

        // A page whose load fails, as one does when a file it reads is gone.
        private sealed class PageWhoseLoadFails : NavigatableViewModelBase
        {
            public PageWhoseLoadFails(IServiceProvider serviceProvider)
                : base(serviceProvider)
            {
            }

            protected override void OnRegisterCommands()
            {
            }

            /// <summary>
            /// Task.FromException returns a faulted task instead of throwing synchronously, so the
            /// failure appears only when the task is awaited.
            /// </summary>
            protected override Task<bool> OnInitializeAsync() => Task.FromException<bool>(new IOException("The page's file is gone."));
        }

        private sealed class NoServices : IServiceProvider
        {
            public object GetService(Type serviceType) => null;
        }

        /// <summary>
        /// This finds "name:" in the header and parses the 8 characters after the colon. For
        /// example, "StartHTML:00000105" gives 105.
        /// </summary>
        private static int Offset(string html, string name)
        {
            var start = html.IndexOf(name + ":", StringComparison.Ordinal) + name.Length + 1;
            return int.Parse(html.Substring(start, 8));
        }
    }
}
