/*
 * Event data that carries only a read-only collection of project trees, fixed at construction.
 */
using System.Collections.Generic;

namespace JaldeMex.SCADASystem
{
    class ProjectTreeChangedEventArgs
    {
        public ProjectTreeChangedEventArgs(IReadOnlyCollection<IProjectTree> projectTrees)
        {
            this.ProjectTrees = projectTrees;
        }

        public IReadOnlyCollection<IProjectTree> ProjectTrees { get; private set; }
    }
}
