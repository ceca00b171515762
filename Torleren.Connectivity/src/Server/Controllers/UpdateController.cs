/*
 * Handles HTTP calls under api/v1/projectUpdate. A POST calls
 * AigWebServerConfig.TouchAigAppConfigXml and logs whether it reported success, and a GET returns
 * an empty 200.
 */
using Torleren.PSI.PsiConfig;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using System;

namespace Torleren.Connectivity.Server.Controllers
{
    [Route("api/v1/projectUpdate")]
    public class UpdateController : ControllerBase
    {
        private readonly ILogger<UpdateController> logger;

        public UpdateController(ILogger<UpdateController> logger)
        {
            // A null logger stops construction with an ArgumentException.
            this.logger = logger ?? throw new ArgumentException("UpdateController Exception:", nameof(logger));
        }

        [HttpPost]
        public IActionResult Post()
        {
            logger.LogTrace("Enter - UpdateController.Post()");

            // The returned flag only picks the trace message. The response below is 200 whether
            // this succeeded or failed.
            if (AigWebServerConfig.TouchAigAppConfigXml(logger))
            {
                logger?.LogTrace("UpdateController.Post() - Successfully updated AIGWebServerConfig.xml");
            }
            else
            {
                logger?.LogTrace("UpdateController.Post() - Failed to update AIGWebServerConfig.xml");
            }

            logger.LogTrace("Exit - UpdateController.Post() - Success");
            return Ok();
        }

        [HttpGet]
        public IActionResult GetConnectivityStatus()
        {
            // Does no checks and returns 200 with no body.
            return Ok();
        }
    }
}
