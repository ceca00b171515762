/*
 * Serves the project configuration API. POST records a newly deployed project path, name and
 * version, and GET reports the active project name and version. Both actions read and write the
 * IProjectConfiguration singleton, which holds the active project state shared across requests.
 * Because MVC creates a controller per request, the constructor re-reads the active project
 * details from the web server config XML on every call. It copies them into that singleton before
 * either action runs.
 */
using System;

using Torleren.Connectivity.Server.DTOs;
using Torleren.PSI.IxrorioClient;
using Torleren.PSI.PsiConfig;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Torleren.Connectivity.Server.Controllers
{
    /// <summary>
    /// Config Controller class.
    /// </summary>
    [Route("api/v1/projectConfiguration")]
    public class ConfigController : ControllerBase
    {
        private readonly IProjectConfiguration projectConfiguration;
        private readonly IServiceProvider serviceProvider;
        private readonly ILogger<ConfigController> logger;
        /// <summary>
        /// A per-instance response object that only GET fills; it is created fresh with each
        /// controller.
        /// </summary>
        private readonly ActiveProjectDetailsDto projectDetails;

        /// <summary>
        /// Initializes a new instance of the ConfigController.
        /// </summary>
        /// <param name="projectConfiguration">Config class instance.</param>
        /// <param name="logger">Logger instance.</param>
        /// <param name="serviceProvider">The serviceProvide instance.</param>
        public ConfigController(IProjectConfiguration projectConfiguration, ILogger<ConfigController> logger, IServiceProvider serviceProvider)
        {
            this.projectConfiguration = projectConfiguration ?? throw new ArgumentException("ConfigController Exception:", nameof(projectConfiguration));
            this.logger = logger ?? throw new ArgumentException("ConfigController Exception:", nameof(logger));
            this.serviceProvider = serviceProvider ?? throw new ArgumentException("ConfigController Exception:", nameof(serviceProvider));

            this.projectDetails = new ActiveProjectDetailsDto();
            // The shared name and version are overwritten only when reading succeeds; otherwise
            // the singleton keeps its previous values.
            if (AigWebServerConfig.ReadActiveProjectDetails(this.logger))
            {
                this.projectConfiguration.ActiveProjectName = AigWebServerConfig.ProjectName;
                this.projectConfiguration.ActiveProjectVersion = AigWebServerConfig.ProjectVersion;
            }
        }

        /// <summary>
        /// Post method to post projectPath to Connectivity server.
        /// </summary>
        /// <param name="projectConfigDto">Holds the updated project path.</param>
        /// <returns>It returns Ok code(200) after successful updation.</returns>
        [HttpPost]
        public IActionResult Post([FromBody] ProjectConfigurationDto projectConfigDto)
        {
            if (projectConfigDto == null)
            {
                throw new ArgumentNullException(nameof(projectConfigDto));
            }

            this.logger.LogTrace("Enter - ConfigController.Post()");

            // A null or empty path returns 400 before any file is touched; a whitespace-only path
            // passes this check.
            if (projectConfigDto.ProjectPath == null || projectConfigDto.ProjectPath == string.Empty)
            {
                this.logger.LogTrace("Exit - ConfigController.Post() - failed");
                return this.BadRequest("Project path is null or empty");
            }

            // Active connections are dropped only when the JSON file was updated and
            // CompareServerConfiguration reports false. An unchanged server setting therefore
            // keeps the existing runtime data clients.
            if (this.projectConfiguration.UpdateProjectConfigurationJsonFile(projectConfigDto.ProjectPath))
            {
                this.logger.LogTrace("ConfigController.Post() - Updated project configuration json.");
                if (!this.projectConfiguration.CompareServerConfiguration())
                {
                    this.logger.LogTrace("ConfigController.Post() - Dispose active runtime data client connections.");
                    ActiveClientsHandler.DisposeActiveConnections(this.logger, this.serviceProvider);
                }
            }

            // The XML update runs even if the JSON update failed. The shared name and version
            // change only when it succeeds, and the request returns 200 either way.
            if (AigWebServerConfig.UpdateAigWebServerConfigXml(projectConfigDto.ProjectPath, projectConfigDto.ProjectName, projectConfigDto.ProjectVersion, this.logger))
            {
                this.projectConfiguration.ActiveProjectName = projectConfigDto.ProjectName;
                this.projectConfiguration.ActiveProjectVersion = projectConfigDto.ProjectVersion;
                this.logger?.LogTrace("ConfigController.Post() - Successfully updated the deployed project path: {0} in AIGWebServerConfig.xml", projectConfigDto.ProjectPath);
            }
            else
            {
                this.logger?.LogWarning("ConfigController.Post() - Error while updating deployed project path: {0} in AIGWebServerConfig.xml", projectConfigDto.ProjectPath);
            }

            this.logger.LogTrace("Exit - ConfigController.Post() - Success");
            return this.Ok();
        }

        /// <summary>
        /// Get method gets the active project details.
        /// </summary>
        /// <returns>It returns active project name and version details.</returns>
        [HttpGet]
        public IActionResult GetConnectivityStatusAndActiveProjectDetails()
        {
            // Copies the current shared values at request time, so a preceding POST that updated
            // the singleton is reflected immediately.
            this.projectDetails.ActiveProjectName = this.projectConfiguration.ActiveProjectName;
            this.projectDetails.ActiveProjectVersion = this.projectConfiguration.ActiveProjectVersion;
            return this.Ok(this.projectDetails);
        }
    }
}
