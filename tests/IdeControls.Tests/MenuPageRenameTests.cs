using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Threading.Tasks;
using IdeServices.Tests;
using JaldeMex.ValraRio.Controls.Menu;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IdeControls.Tests
{
    public class MenuPageRenameTests
    {
        [Fact]
        public async Task RenamingAPageRenamesItsEntriesInTheMenusOfTheProjectAndItsIncludedLibrary()
        {
            // Mono cannot make this WPF assembly's ResourceManager (its attributes need WPF), so the menu texts are read from
            // the embedded resources directly.
            typeof(Resources).GetField("resourceMan", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new EmbeddedResources(typeof(Resources)));
            using (var host = new IdeHost())
            {
                // Main includes Shared; each has a menu with a branch holding page Main.
                var menus = new[] { "Main", "Shared" };
                for (var i = 0; i < menus.Length; i++)
                {
                    menus[i] = Path.Combine(Directory.CreateDirectory(Path.Combine(host.Data.ProjectPath(menus[i]), @"GraphicsV2\Web")).FullName, "navigation.json");
                    File.WriteAllText(menus[i], "{\"Id\":0,\"Children\":[{\"Id\":1,\"Name\":\"\",\"Children\":[{\"Id\":2,\"Name\":\"Main\",\"ParentId\":1,\"Children\":[]}]},{\"Id\":3,\"Name\":\"Trend\",\"Children\":[]}]}");
                }

                // As ControlsBootstrap joins it: over the host's document manager.
                Assert.True(await new IndustrialGraphicsMenuPageRenameService(host.Documents).RenamePage("Main", "Start"));

                foreach (var menu in menus)
                {
                    var read = JObject.Parse(File.ReadAllText(menu));
                    Assert.Equal("Start", (string)read["Children"][0]["Children"][0]["Name"]);
                    Assert.Equal("Trend", (string)read["Children"][1]["Name"]);
                }
            }
        }

        internal sealed class EmbeddedResources : ResourceManager
        {
            private readonly ResourceSet set;

            public EmbeddedResources(Type resources) => this.set = new ResourceSet(resources.Assembly.GetManifestResourceStream(resources.FullName + ".resources"));

            public override string GetString(string name, CultureInfo culture) => this.set.GetString(name);
        }
    }
}
