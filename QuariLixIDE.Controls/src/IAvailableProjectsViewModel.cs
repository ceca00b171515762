/*
 * Works out which projects a main project includes, orders them, and picks the subset that belongs
 * in the default filter. All of this is packaged as AvailableProjectsArgs. The constructor starts
 * an asynchronous initialization that fetches the project manager and system. GetProjectsAsync
 * awaits that initialization before every query. After initialization, project-change events and
 * project repository changes recompute the result on the UI thread and raise MainProjectChanged or
 * ProjectsChanged. Dispose undoes the subscriptions, and initialization skips them if disposal
 * happened first.
 */
namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using JaldeMex.ValraRio.Services;
    using JaldeMex.ValraRio.Services.DocumentService;
    using JaldeMex.ValraRio.Services.EventAggregator;
    using JaldeMex.ValraRio.Services.Events;
    using JaldeMex.Common.ThrowHelper;
    using JaldeMex.Common.Util;
    using JaldeMex.SCADASystem;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Result of a project query. An instance with an empty main name and empty collections means
    /// "no main project" or "query failed".
    /// </summary>
    public class AvailableProjectsArgs
    {
        public AvailableProjectsArgs()
        {
            // Empty values instead of null let consumers enumerate and compare without null
            // checks.
            this.MainProject = string.Empty;
            this.AvailableProjects = new ReadOnlyCollection<string>(new string[0]);
            this.ProjectsInDefaultFilter = new ReadOnlyCollection<string>(new string[0]);
        }

        public AvailableProjectsArgs(
            string mainProject,
            IReadOnlyCollection<string> availableProjects,
            IReadOnlyCollection<string> projectsInDefaultFilter)
        {
            // Throws on any null argument, so a populated instance never carries null members.
            ThrowHelper.ThrowIfArgumentNull(mainProject, nameof(mainProject));
            ThrowHelper.ThrowIfArgumentNull(availableProjects, nameof(availableProjects));
            ThrowHelper.ThrowIfArgumentNull(projectsInDefaultFilter, nameof(projectsInDefaultFilter));

            this.MainProject = mainProject;
            this.AvailableProjects = availableProjects;
            this.ProjectsInDefaultFilter = projectsInDefaultFilter;
        }

        public string MainProject { get; private set; }

        public IReadOnlyCollection<string> AvailableProjects { get; private set; }

        public IReadOnlyCollection<string> ProjectsInDefaultFilter { get; private set; }
    }

    public class AvailableProjectsViewModel<TProjectChangedEvent> : IAvailableProjectsViewModel, IDisposable where TProjectChangedEvent : class, IProjectChangedEvent
    {
        private readonly Task initializeTask;
        private readonly IEventAggregatorService eventAggregator;

        private readonly Func<IProjectManager, Task<IEntity>> getMainProject;
        private readonly Func<IEnumerable<string>, IEnumerable<string>> orderProjects;
        private readonly Predicate<string> projectInDefaultFilter;

        private bool isDisposed;
        private IProjectManager projectManager;
        private ISystem system;

        public AvailableProjectsViewModel(
            IAsbClientManager asbClientManager,
            IEventAggregatorService eventAggregator,
            Func<IProjectManager, Task<IEntity>> getMainProject,
            Func<IEnumerable<string>, IEnumerable<string>> orderProjects,
            Predicate<string> projectInDefaultFilter)
        {
            ThrowHelper.ThrowIfArgumentNull(asbClientManager, nameof(asbClientManager));
            ThrowHelper.ThrowIfArgumentNull(eventAggregator, nameof(eventAggregator));
            ThrowHelper.ThrowIfArgumentNull(getMainProject, nameof(getMainProject));
            ThrowHelper.ThrowIfArgumentNull(orderProjects, nameof(orderProjects));
            ThrowHelper.ThrowIfArgumentNull(projectInDefaultFilter, nameof(projectInDefaultFilter));

            this.eventAggregator = eventAggregator;
            this.getMainProject = getMainProject;
            this.orderProjects = orderProjects;
            this.projectInDefaultFilter = projectInDefaultFilter;

            // Initialization starts immediately and is not awaited here. Its task is kept so that
            // every GetProjectsAsync call waits for it and sees any exception it raised.
            this.initializeTask = this.Initialize(asbClientManager);
        }

        public event EventHandler<AvailableProjectsArgs> MainProjectChanged;

        public event EventHandler<AvailableProjectsArgs> ProjectsChanged;

        public async Task<AvailableProjectsArgs> GetProjectsAsync()
        {
            await this.initializeTask;

            // The delegate decides which project is the main one (selected or active). It is
            // called on each query, so the answer reflects the current state.
            var mainProject = await this.getMainProject(this.projectManager);
            if (mainProject == null)
            {
                // With no main project there is nothing to include, so the empty result is
                // returned.
                return new AvailableProjectsArgs();
            }

            var mainProjectName = mainProject.GetProjectName();

            IReadOnlyCollection<string> availableProjects;
            try
            {
                // A SCADASystemException here also yields the empty result, so callers cannot tell
                // it apart from having no main project.
                availableProjects = this.system.GetIncludedProjects(mainProjectName, true);
            }
            catch (SCADASystemException)
            {
                return new AvailableProjectsArgs();
            }

            var orderedProjects = this.orderProjects(availableProjects).ToList().AsReadOnly();
            // The main project is always kept by a case-insensitive name match, even if the
            // predicate rejects it. For example, with main A, ordered projects [A, B, Core] and a
            // predicate that rejects everything, the filter is [A].
            var projectsInDefaultFilter = orderedProjects
                .Where(project => string.Equals(project, mainProjectName, StringComparison.OrdinalIgnoreCase) || this.projectInDefaultFilter(project))
                .ToList()
                .AsReadOnly();

            return new AvailableProjectsArgs(mainProjectName, orderedProjects, projectsInDefaultFilter);
        }

        public void Dispose()
        {
            // A repeated Dispose returns here, so unsubscribing happens at most once.
            if (this.isDisposed)
            {
                return;
            }

            this.isDisposed = true;

            // system is still null if Dispose runs before initialization has fetched it.
            if (this.system != null)
            {
                this.system.EntityChangedEvent -= this.OnEntityChanged;
            }

            this.eventAggregator.Unregister<TProjectChangedEvent>(this, this.OnMainProjectChanged);
        }

        private async Task Initialize(IAsbClientManager asbClientManager)
        {
            this.projectManager = await asbClientManager.GetProjectManager();
            this.system = await asbClientManager.GetSystem();

            // if the class has been disposed during async operation
            if (this.isDisposed)
            {
                return;
            }

            this.eventAggregator.Register<TProjectChangedEvent>(this, this.OnMainProjectChanged);
            this.system.EntityChangedEvent += this.OnEntityChanged;
        }

        private void OnMainProjectChanged(TProjectChangedEvent args)
        {
            // A deselection does not trigger a refresh; any other change event recomputes the
            // projects.
            if (args.EventType != ProjectChangedEventType.ProjectDeselected)
            {
                // Runs the refresh on the UI thread, directly if already there. Event subscribers
                // therefore receive MainProjectChanged on that thread.
                DispatcherHelper.CheckBeginInvokeOnUI(async () =>
                {
                    var result = await this.GetProjectsAsync();
                    this.MainProjectChanged?.Invoke(this, result);
                });
            }
        }

        private void OnEntityChanged(object sender, EntityChangedEventArgs args)
        {
            // Only changes whose RepositoryRef equals "ProjectRepository" (exact, case-sensitive)
            // trigger a recompute. Other entity changes are ignored.
            if (args.RepositoryRef == "ProjectRepository")
            {
                DispatcherHelper.CheckBeginInvokeOnUI(async () =>
                {
                    var result = await this.GetProjectsAsync();
                    this.ProjectsChanged?.Invoke(this, result);
                });
            }
        }
    }
}
