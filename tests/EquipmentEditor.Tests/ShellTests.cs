/*
 * Loads the shell assembly by name and calls its public static `FlattenProjects` through
 * reflection on a project pair that includes each other. The test checks that the flattened list
 * holds Plant, then Lib, each only once. It also checks that opening Plant does not follow the
 * include from Lib back to Plant.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JaldeMex.Scada.EquipmentEditor.Model;
using Xunit;

namespace EquipmentEditor.Tests
{
    public class ShellTests
    {
        [Fact]
        public void ProjectsIncludingEachOtherAreListedOnceForTheEditors()
        {
            using (var site = new TestSite())
            {
                // Lib now includes Plant while Plant already includes Lib, so the two projects
                // form a loop.
                TestSite.WriteDbf(site.Lib, "include.dbf", new[] { "NAME:64" }, new[] { "Plant" });
                var plant = site.OpenPlant();

                // The shell's TorlerenProjectExtensions.FlattenProjects feeds both editor tabs.
                var flatten = Assembly.Load("JaldeMex.Scada.EquipmentEditor.Shell")
                    .GetType("JaldeMex.Scada.EquipmentEditor.Shell.Util.TorlerenProjectExtensions")
                    .GetMethod("FlattenProjects", BindingFlags.Public | BindingFlags.Static);
                var projects = (IEnumerable<TorlerenProject>)flatten.Invoke(null, new object[] { plant });

                Assert.Equal(new[] { "Plant", "Lib" }, projects.Select(p => p.Name));
                // Lib, reached through Plant, shows no included projects, even though its
                // `include.dbf` names Plant.
                Assert.Empty(plant.IncludedProjects[0].IncludedProjects);
            }
        }
    }
}
