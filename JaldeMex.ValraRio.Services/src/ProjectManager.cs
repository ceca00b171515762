using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using JaldeMex.Asb.Web.OperateV1;
using JaldeMex.ValraRio.Asb;
using JaldeMex.ValraRio.Services.EventAggregator;
using JaldeMex.ValraRio.Services.Events;
using JaldeMex.Common.IniFile;
using JaldeMex.Common.RequestQueue;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// Class that is responsible for the active and selected project.
    /// </summary>
    public class ProjectManager : IProjectManager, IDisposable
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectManager"/> class.
        /// </summary>
        /// <param name="asbClientManager">The asb client manager.</param>
        /// <param name="eventAggregatorService">The event aggregator service.</param>
        public ProjectManager(IAsbClientManager asbClientManager, IEventAggregatorService eventAggregatorService)
        {
            this.asbClientManager = asbClientManager;
            this.eventAggregatorService = eventAggregatorService;

            // The constructor returns before loading finishes; every public request awaits this
            // task first, so none of them sees the empty project list.
            initializeTask = InitializeAsync();
        }

        #endregion

        #region IProjectManager implementation

        /// <summary>
        /// Schedules a request for the active project.
        /// </summary>
        /// <returns>
        /// The project entity.
        /// </returns>
        public async Task<IEntity> GetActiveProjectAsync()
        {
            // Waiting on initialization before queuing keeps a caller from reading the active
            // project before it is loaded from the ini file.
            await initializeTask;

            return await requestQueue.QueueRequest(() =>
            {
                // A clone goes out so callers cannot change the cached entity that later
                // comparisons and events rely on.
                return CloneEntity(activeProject);
            });
        }

        /// <summary>
        /// Schedules a request for the selected project.
        /// </summary>
        /// <returns>
        /// The project entity.
        /// </returns>
        public async Task<IEntity> GetSelectedProjectAsync()
        {
            await initializeTask;

            return await requestQueue.QueueRequest(() =>
            {
                return CloneEntity(selectedProject);
            });
        }

        /// <summary>
        /// Schedules a request to set the system active project.
        /// </summary>
        /// <param name="projectName">The project name.</param>
        /// <returns>
        /// True if successful, false otherwise. Also returns active project.
        /// </returns>
        public async Task<Tuple<OperationStatus, IEntity>> SetActiveProjectAsync(string projectName)
        {
            await initializeTask;

            return await requestQueue.QueueRequest(() =>
            {
                try
                {
                    IEntity project = GetProjectEntity(projectName);

                    if (project == null)
                    {
                        OperationStatus failedResult = new OperationStatus();
                        failedResult.Success = false;
                        return Tuple.Create(failedResult, CloneEntity(activeProject));
                    }

                    // The blocking wait is acceptable here only because the delegate runs on
                    // the request queue. Blocking keeps the whole set-active step as one queued
                    // unit.
                    IOperateClient operateClient = asbClientManager.GetConfigOperateClient().GetAwaiter().GetResult();

                    List<object> parameters = new List<object>();
                    parameters.Add(project);
                    OperationStatus result = operateClient.ExecuteActionAsync("ConfigProvider", "Project.SetActive", parameters).GetAwaiter().GetResult();

                    // The cached active project and the change event are updated only when the
                    // provider reports success. A failed call returns the previous active project
                    // beside the failed status.
                    if (result.Success == true)
                    {
                        // Names are compared ignoring case, so setting the current project again
                        // sends no second NewProject event.
                        if (activeProject == null || 
                            !activeProject.GetProjectName().Equals(project.GetProjectName(), StringComparison.OrdinalIgnoreCase))
                        {
                            activeProject = project;
                            eventAggregatorService.Send(new ActiveProjectChangedEvent(ProjectChangedEventType.NewProject, CloneEntity(activeProject)));
                        }
                    }

                    return Tuple.Create(result, CloneEntity(activeProject));
                }
                catch (SCADASystemException)
                {
                    OperationStatus loadFailedResult = new OperationStatus();
                    loadFailedResult.Success = false;
                    return Tuple.Create(loadFailedResult, CloneEntity(activeProject));
                }
            });
        }

        /// <summary>
        /// Schedules a request to set the selected project.
        /// Selected and active projects can be different (e.g. a read-only project where we do not want to set it as the active project).
        /// </summary>
        /// <param name="projectName">The project name.</param>
        /// <returns>
        /// True if successful, false otherwise. Also returns the selected project.
        /// </returns>
        public async Task<Tuple<OperationStatus, IEntity>> SetSelectedProjectAsync(string projectName)
        {
            await initializeTask;

            return await requestQueue.QueueRequest(() =>
            {
                // An unchanged selection, compared by name ignoring case, skips the lookup and
                // reports success without raising an event.
                if (selectedProject == null || !selectedProject.GetProjectName().Equals(projectName, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        IEntity project = GetProjectEntity(projectName);

                        if (project == null)
                        {
                            OperationStatus failedResult = new OperationStatus();
                            failedResult.Success = false;
                            return Tuple.Create(failedResult, CloneEntity(selectedProject));
                        }
                        // Setting the selection is local only and makes no provider call. This is
                        // why the selected project can differ from the active one.
                        selectedProject = project;
                        eventAggregatorService.Send(new SelectedProjectChangedEvent(ProjectChangedEventType.NewProject, CloneEntity(selectedProject)));
                        OperationStatus result = new OperationStatus();
                        result.Success = true;
                        return Tuple.Create(result, CloneEntity(selectedProject));
                    }
                    catch (SCADASystemException)
                    {
                        OperationStatus failedResult = new OperationStatus();
                        failedResult.Success = false;
                        return Tuple.Create(failedResult, CloneEntity(selectedProject));
                    }
                }
                // This is reached only when the requested name already matches the current
                // selection.
                OperationStatus defaultResult = new OperationStatus();
                defaultResult.Success = true;
                return Tuple.Create(defaultResult, CloneEntity(selectedProject));
            });
        }

        /// <summary>
        /// Schedules a request for a project.
        /// </summary>
        /// <param name="projectName">The project name.</param>
        /// <returns>
        /// The project entity.
        /// </returns>
        public async Task<IEntity> GetProjectAsync(string projectName)
        {
            await initializeTask;

            return await requestQueue.QueueRequest(() =>
            {
                return CloneEntity(GetProjectEntity(projectName));
            });
        }

        /// <summary>
        /// Registers a recipient for events of the specified type and provides a callback to be called when an event occurs.
        /// </summary>
        /// <param name="recipient">The recipient.</param>
        /// <param name="callBackAction">The action to call.</param>
        public void Register(object recipient, Action<ActiveProjectChangedEvent> callBackAction)
        {
            eventAggregatorService.Register(recipient, callBackAction);
        }

        /// <summary>
        /// Registers a recipient for events of the specified type and provides a callback to be called when an event occurs.
        /// </summary>
        /// <param name="recipient">The recipient.</param>
        /// <param name="callBackAction">The action to call.</param>
        public void Register(object recipient, Action<SelectedProjectChangedEvent> callBackAction)
        {
            eventAggregatorService.Register(recipient, callBackAction);
        }

        /// <summary>
        /// Unregisters a recipient for events of the specified type.
        /// </summary>
        /// <param name="recipient">The recipient.</param>
        /// <param name="callBackAction">The action to call.</param>
        public void Unregister(object recipient, Action<ActiveProjectChangedEvent> callBackAction)
        {
            eventAggregatorService.Unregister(recipient, callBackAction);
        }

        /// <summary>
        /// Unregisters a recipient for events of the specified type.
        /// </summary>
        /// <param name="recipient">The recipient.</param>
        /// <param name="callBackAction">The action to call.</param>
        public void Unregister(object recipient, Action<SelectedProjectChangedEvent> callBackAction)
        {
            eventAggregatorService.Unregister(recipient, callBackAction);
        }

        #endregion

        #region IDisposable methods

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Running on the queue orders unsubscription after any pending initialization or
            // refresh. The isDisposed flag makes a repeated Dispose a no-op.
            requestQueue.QueueRequestAndWait(() =>
            {
                if (isDisposed)
                {
                    return;
                }

                isDisposed = true;

                if (system != null)
                {
                    system.EntityChangedEvent -= OnEntityChanged;
                }
            });
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Clones the entity.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <returns>
        /// Cloned entity. Can be null.
        /// </returns>
        private static IEntity CloneEntity(IEntity entity)
        {
            if (entity != null)
            {
                return entity.Clone();
            }

            return null;
        }

        /// <summary>
        /// Initializes the manager asynchronously.
        /// </summary>
        /// <returns>the active project.</returns>
        private async Task<IEntity> InitializeAsync()
        {
            ISystem system = await asbClientManager.GetSystem();

            return await requestQueue.QueueRequest(() =>
            {
                // If Dispose already ran, the handler must not be attached, because nothing would
                // detach it later.
                if (isDisposed)
                {
                    return null;
                }

                this.system = system;
                this.system.EntityChangedEvent += OnEntityChanged;

                IIniFile iniFile = asbClientManager.IniFile;
                // The last opened project comes from the LastDatabase key in the CtEdit section.
                // An empty default matches no project, so the active project stays null.
                string lastOpenedProject = iniFile.GetString("CtEdit", "LastDatabase", String.Empty);
                try
                {
                    LoadProjects();
                    // If loading throws, the active project keeps its null value, and the event
                    // below still sends a null project.
                    activeProject = GetProjectEntity(lastOpenedProject);
                }
                catch (SCADASystemException)
                {
                    // do nothing
                }

                IEntity clonedProject = CloneEntity(activeProject);
                // Registered listeners get an initial NewProject event even when no project was
                // found.
                eventAggregatorService.Send(new ActiveProjectChangedEvent(ProjectChangedEventType.NewProject, clonedProject));
                return clonedProject;
            });
        }

        /// <summary>
        /// Called when a project configuration has changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The arguments.</param>
        private void OnEntityChanged(object sender, EntityChangedEventArgs args)
        {
            // Only changes to the project repository reload the list; all other entity changes are
            // ignored.
            if (args.RepositoryRef != "ProjectRepository")
            {
                return;
            }

            // The refresh is queued without waiting, so the event-raising thread never blocks on
            // the queue.
            requestQueue.QueueRequest(() =>
            {
                try
                {
                    LoadProjects();

                    // With no active project, the selected project is not refreshed either,
                    // because of this early return.
                    if (activeProject == null)
                    {
                        return;
                    }

                    // Active project
                    IEntity project = GetProjectEntity(activeProject);

                    // The project is looked up again by Path, not by name. A missing project, or
                    // any changed field, raises an event.
                    if (project == null || !entityFieldComparer.Equals(project, activeProject))
                    {
                        // The same name after reload means ProjectChanged. A project that
                        // disappeared (null) or was renamed counts as NewProject.
                        ProjectChangedEventType eventType =
                            (project != null && activeProject != null && activeProject.GetProjectName() == project.GetProjectName()) ?
                            ProjectChangedEventType.ProjectChanged :
                            ProjectChangedEventType.NewProject;

                        // A project removed from the list sets the cached active project to null.
                        activeProject = project;

                        eventAggregatorService.Send(new ActiveProjectChangedEvent(eventType, CloneEntity(activeProject)));
                    }

                    // Selected project
                    IEntity selectedProject;
                    if (this.selectedProject != null)
                    {
                        selectedProject = GetProjectEntity(this.selectedProject);
                    }
                    else
                    {
                        selectedProject = null;
                    }

                    // A null selection also passes this test, so a NewProject event with a null
                    // entity is sent on every project-repository change while nothing is selected.
                    if (selectedProject == null || !entityFieldComparer.Equals(selectedProject, this.selectedProject))
                    {
                        ProjectChangedEventType eventType =
                            (selectedProject != null && this.selectedProject != null && this.selectedProject.GetProjectName() == selectedProject.GetProjectName()) ?
                            ProjectChangedEventType.ProjectChanged :
                            ProjectChangedEventType.NewProject;

                        this.selectedProject = selectedProject;

                        eventAggregatorService.Send(new SelectedProjectChangedEvent(eventType, CloneEntity(this.selectedProject)));
                    }
                }
                catch (SCADASystemException)
                {
                    // Do nothing if unable to load.
                }
            });
        }

        /// <summary>
        /// Gets a project entity by checking projects. 
        /// </summary>
        /// <param name="projectName">The project name.</param>
        /// <returns>A project entity from the list of projects which matches the specified project name. Can return null.</returns>
        private IEntity GetProjectEntity(string projectName)
        {
            // This matches by name ignoring case and returns the first match, or null if there is
            // none.
            return projects.FirstOrDefault(x => string.Equals(x.GetProjectName(), projectName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gets a project entity by checking projects list projects. 
        /// </summary>
        /// <param name="project">The project entity.</param>
        /// <returns>A project entity from the list of projects which matches the specified project entity. Can return null.</returns>
        private IEntity GetProjectEntity(IEntity project)
        {
            // This matches by the "Path" field ignoring case, so a rename keeps the match. It
            // assumes both entities have a non-null Path value.
            return projects.FirstOrDefault(x => string.Equals(x["Path"].Value.ToString(), project["Path"].Value.ToString(), StringComparison.OrdinalIgnoreCase));
        }

        private void LoadProjects()
        {
            IEntityDefinition entityDefinition;
            IReadOnlyCollection<IEntity> projects;
            // Check() throws on a failed status, which is the SCADASystemException the callers
            // catch. On failure, the previous list is kept.
            system.GetProjects(out entityDefinition, out projects).Check();
            this.projects = projects;
        }

        #endregion

        #region Member variables

        // Do not compare project names; instead compare all project fields
        private static readonly IEqualityComparer<IEntity> entityFieldComparer = new EntityFieldComparer();

        private readonly IEventAggregatorService eventAggregatorService;
        private readonly IAsbClientManager asbClientManager;

        private readonly Task<IEntity> initializeTask;

        private readonly RequestQueue requestQueue = new RequestQueue("ValraRio.Services.ProjectManager");

        private bool isDisposed;

        private ISystem system;

        //Active project
        private IEntity activeProject;

        // Selected project
        private IEntity selectedProject;
        /// <summary>
        /// The list starts empty rather than null, so a name lookup before the first load returns
        /// null instead of throwing.
        /// </summary>
        private IReadOnlyCollection<IEntity> projects = new IEntity[] { };


        #endregion
    }
}
