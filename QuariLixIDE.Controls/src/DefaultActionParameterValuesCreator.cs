/*
 * Produces one default value per parameter of an action definition, in parameter order. Any
 * parameter named "ActiveProject" gets the active project's name, and every other parameter gets
 * its declared default value. The project name is fetched from the project manager,
 * asynchronously, when it is first needed, and is reused while it is non-null.
 */
namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading.Tasks;
    using ArchestrA.Visualization.Controls;
    using JaldeMex.Asb.Operate.ProviderV1;
    using Common.ThrowHelper;
    using SCADASystem;
    using Services;
    using Telerik.Windows.Controls;

    internal class DefaultActionParameterValuesCreator : IActionParameterValuesCreator
    {
        /// <summary>
        /// May be null, and is only required when the action has a parameter named "ActiveProject";
        /// otherwise that parameter throws InvalidOperationException.
        /// </summary>
        private readonly IProjectManager projectManager;

        public DefaultActionParameterValuesCreator(IProjectManager projectManager)
        {
            this.projectManager = projectManager;
        }

        /// <inheritdoc cref="IActionParameterValuesCreator.GetActionParameterValuesAsync" />
        public async Task<IReadOnlyCollection<object>> GetActionParameterValuesAsync(ActionDefinition actionDefinition)
        {
            ThrowHelper.ThrowIfArgumentNull(actionDefinition, "actionDefinition");

            string activeProjectName = null;

            IReadOnlyCollection<ActionParameterDefinition> actionParameters = actionDefinition.Parameters;

            // A null parameter list yields an empty array rather than an exception.
            if (actionParameters == null)
            {
                return new object[] { };
            }

            var defaultParameterValues = new List<object>(actionParameters.Count);

            foreach (ActionParameterDefinition param in actionParameters)
            {
                // The comparison is ordinal and case-sensitive. The null check lets a second
                // "ActiveProject" parameter reuse the name that has already been fetched.
                if (param.Name.Equals("ActiveProject") && activeProjectName == null)
                {
                    if (this.projectManager == null)
                    {
                        throw new InvalidOperationException("ProjectManager should be given to get active project name");                        
                    }
                    
                    var activeProject = await this.projectManager.GetActiveProjectAsync();

                    if (activeProject == null)
                    {
                        throw new InvalidOperationException("No active project");
                    }
                    
                    activeProjectName = activeProject.GetProjectName();
                }

                // The result stays aligned by index with actionParameters. For example, the
                // parameters (ActiveProject, Timeout) give (project name, Timeout's default
                // value).
                defaultParameterValues.Add(param.Name.Equals("ActiveProject") ? activeProjectName : param.DefaultValue);
            }

            return defaultParameterValues;
        }
    }
}
