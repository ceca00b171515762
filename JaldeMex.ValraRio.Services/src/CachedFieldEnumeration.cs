/*
 * Caches one field's enumeration values for the active project. The first LoadAsync starts a
 * single background read and every later caller shares that task. GetEnumeration returns the
 * result only once the task has completed. An active-project change clears the task, so the next
 * LoadAsync reads again. Dispose removes the project-change registration made in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// The values of one linked field across the active project tree, read once and kept until the active project
    /// changes; shared by every document that shows a field with the same link.
    /// </summary>
    internal sealed class CachedFieldEnumeration : ICachedFieldEnumeration, IDisposable
    {
        private readonly ISystem system;
        private readonly IProjectManager projectManager;
        private readonly IFieldDefinition fieldDefinition;
        private readonly object sync = new object();
        private Task<IList<string>> loading;

        public CachedFieldEnumeration(ISystem system, IProjectManager projectManager, IFieldDefinition fieldDefinition)
        {
            this.system = system;
            this.projectManager = projectManager;
            this.fieldDefinition = fieldDefinition;
            fieldDefinition.TryGetForeignLinkRef(out var foreignLinkRef);
            this.ForeignLinkRef = foreignLinkRef;
            this.projectManager.Register(this, this.OnActiveProjectChanged);
        }

        public string ForeignLinkRef { get; }

        public Task LoadAsync()
        {
            lock (this.sync)
            {
                // Under the lock, concurrent first callers still start only one read.
                return this.loading ?? (this.loading = this.ReadAsync());
            }
        }

        /// <summary>The loaded values; empty until LoadAsync has completed.</summary>
        public IList<string> GetEnumeration()
        {
            Task<IList<string>> current;
            lock (this.sync)
            {
                current = this.loading;
            }

            // The result is returned only when the read ran to completion. While it is running,
            // faulted, cancelled or cleared, a new empty list is returned each time.
            return current != null && current.Status == TaskStatus.RanToCompletion ? current.Result : new List<string>();
        }

        public void Dispose()
        {
            this.projectManager.Unregister(this, this.OnActiveProjectChanged);
        }

        private async Task<IList<string>> ReadAsync()
        {
            var project = await this.projectManager.GetActiveProjectAsync();
            var projectName = project == null ? string.Empty : project.GetProjectName();
            // With no active project the project name is empty. The read runs on the thread pool,
            // using a default entity of the field's entity definition.
            return await Task.Run(() => new LegacyEnumerationProvider(this.system, projectName, int.MaxValue).GetFieldEnumeration(this.fieldDefinition, this.system.GetEntityDefinition(this.fieldDefinition.EntityDefinitionRef).CreateDefaultEntity()));
        }

        private void OnActiveProjectChanged(Events.ActiveProjectChangedEvent args)
        {
            lock (this.sync)
            {
                // A read already in progress still finishes, but its task is no longer referenced,
                // so its values are never returned.
                this.loading = null;
            }
        }
    }
}
