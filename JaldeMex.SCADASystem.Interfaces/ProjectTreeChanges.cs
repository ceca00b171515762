using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.SCADASystem
{
    /// <summary>A project present before and after a change, with different field values.</summary>
    public class ProjectChange
    {
        public IEntity OldProject { get; set; }

        public IEntity NewProject { get; set; }
    }

    /// <summary>What differs between two sets of project trees.</summary>
    public class TreeChange
    {
        public List<IEntity> AddedProjects { get; } = new List<IEntity>();

        public List<IEntity> DeletedProjects { get; } = new List<IEntity>();

        public List<ProjectChange> ModifiedProjects { get; } = new List<ProjectChange>();

        /// <summary>True when some project's includes (children) changed.</summary>
        public bool StructureChanged { get; set; }
    }

    public static class ProjectTreeExtensions
    {
        /// <summary>
        /// Matches the projects of both sets by entity id: unmatched ones are added or deleted, matched ones
        /// that the comparer finds different are modified.
        /// </summary>
        public static TreeChange GetProjectTreeChanges(this IReadOnlyCollection<IProjectTree> oldTrees, IReadOnlyCollection<IProjectTree> newTrees, IEqualityComparer<IEntity> comparer)
        {
            var change = new TreeChange();
            var oldById = oldTrees.GroupBy(t => t.ProjectEntity.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var newIds = new HashSet<string>(newTrees.Select(t => t.ProjectEntity.Id), StringComparer.OrdinalIgnoreCase);
            foreach (var newTree in newTrees)
            {
                if (!oldById.TryGetValue(newTree.ProjectEntity.Id, out IProjectTree oldTree))
                {
                    change.AddedProjects.Add(newTree.ProjectEntity);
                    continue;
                }

                if (!comparer.Equals(oldTree.ProjectEntity, newTree.ProjectEntity))
                {
                    change.ModifiedProjects.Add(new ProjectChange { OldProject = oldTree.ProjectEntity, NewProject = newTree.ProjectEntity });
                }

                var oldChildren = new HashSet<string>(oldTree.Children.Select(c => c.ProjectName), StringComparer.OrdinalIgnoreCase);
                if (!oldChildren.SetEquals(newTree.Children.Select(c => c.ProjectName)))
                {
                    change.StructureChanged = true;
                }
            }

            change.DeletedProjects.AddRange(oldTrees.Where(t => !newIds.Contains(t.ProjectEntity.Id)).Select(t => t.ProjectEntity));
            return change;
        }
    }
}
