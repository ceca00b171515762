using System.Collections.Generic;
using System.Linq;
using JaldeMex.Scada.EquipmentEditor.Model;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Util
{
    static class TorlerenProjectExtensions
    {
        /// <summary>
        /// Returns the root first, then every project reachable through IncludedProjects,
        /// de-duplicated and sorted by name; the root is not repeated even if an included project
        /// includes it again.
        /// </summary>
        public static IEnumerable<TorlerenProject> FlattenProjects(this TorlerenProject project)
        {
            List<TorlerenProject> projects = new List<TorlerenProject>() { project };
            projects.AddRange(FlattenProjects(project, true));
            return projects;
        }
        private static IEnumerable<TorlerenProject> FlattenProjects(TorlerenProject project, bool isRoot)
        {
            return FlattenProjects(project, isRoot, new HashSet<TorlerenProject>());
        }
        private static IEnumerable<TorlerenProject> FlattenProjects(TorlerenProject project, bool isRoot, HashSet<TorlerenProject> visited)
        {
            List<TorlerenProject> projects = new List<TorlerenProject>();
            if (!visited.Add(project))
                return projects;

            // The root is added once by the public overload, so the recursion skips it here.
            if (!isRoot)
                projects.Add(project);

            foreach (var child in project.IncludedProjects)
            {
                projects.AddRange(FlattenProjects(child, false, visited));
            }

            // Distinct relies on TorlerenProject equality, so a project included from two parents
            // appears once; ordering happens at every level, and the final order is set by the
            // outermost call.
            return projects.Distinct().OrderBy((p) => p.Name);
        }
    }
}
