/*
 * A node in a graph of projects in which a node may have several parents and several children.
 * Both traversals start at this node, follow Children only and yield lazily. Each node is marked
 * as seen when it is queued, so a node reachable by more than one path, or through a cycle, is
 * returned only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.SCADASystem
{
    /// <summary>
    /// Represents Aliased Project relationship tree/. 
    /// </summary>
    internal class ProjectTree : IProjectTree
    {
        public ProjectTree(string projectName, IEntity projectEntity)
        {
            this.ProjectName = projectName;
            this.Children = new List<IProjectTree>();
            this.Parents = new List<IProjectTree>();
            this.ProjectEntity = projectEntity;
        }

        #region IProjectTree

        public string ProjectName { get; private set; }
        public IEntity ProjectEntity { get; set; }
        public IList<IProjectTree> Children { get; private set; }
        public IList<IProjectTree> Parents { get; private set; }

        public IEnumerable<IProjectTree> DepthFirstTraversal()
        {
            // Children are pushed in list order, so the last child is visited first: a root with
            // children A then B yields root, then B and its descendants, then A.
            var nodes = new Stack<IProjectTree>(new[] { this });
            var processed = new List<IProjectTree>(new[] { this });
            while (nodes.Any())
            {
                var node = nodes.Pop();
                yield return node;

                foreach (var n in node.Children.Where(childNode => !processed.Contains(childNode)))
                {
                    nodes.Push(n);
                    processed.Add(n);
                }
            }
        }

        public IEnumerable<IProjectTree> BreadthFirstTraversal()
        {
            // Yields level by level in list order, so the same root yields root, A, B.
            var nodes = new Queue<IProjectTree>(new[] { this });
            var processed = new List<IProjectTree>(new[] { this });
            while (nodes.Any())
            {
                var node = nodes.Dequeue();
                yield return node;

                foreach (var n in node.Children.Where(childNode => !processed.Contains(childNode)))
                {
                    nodes.Enqueue(n);
                    processed.Add(n);
                }
            }
        }

        /// <summary>
        /// Compares this node's field value with the list ignoring case, then asks each child in
        /// turn and stops at the first match; Parents are never searched.
        /// </summary>
        public bool ContainsProject(Func<IEntity, string> fieldGetter, List<string> projects)
        {
            if (projects.Contains(fieldGetter(this.ProjectEntity), StringComparer.OrdinalIgnoreCase)) return true;

            foreach (var child in this.Children)
            {
                if (child.ContainsProject(fieldGetter, projects)) return true;
            }

            return false;
        }

        #endregion
    }
}
