using JaldeMex.ValraRio.Services.Entities;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.SCADASystem;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// Provides SCADA property field enumeration data including the duplicated logic found in the original VBS configuration file.
    /// such as handling a DISKDRV port, or a SerialPortsHelp file type
    /// </summary>
    internal class LegacyEnumerationProvider
        : IEnumerationProvider
    {
        /// <summary>
        /// Provides a SCADAHELP type field key
        /// </summary>
        private const string ScadaHelpTypeField = "TYPE";

        /// <summary>
        /// Provides a SCADAHELP data field key.
        /// </summary>
        private const string ScadaHelpDataField = "DATA";

        /// <summary>
        /// Provides a SCADAHELP filter field key
        /// </summary>
        private const string ScadaHelpFilterField = "FILTER";

        /// <summary>
        /// Provides a SCADA port name field key
        /// </summary>
        private const string PortsNameField = "NAME";

        /// <summary>
        /// Provides a DISKDRV string literal.
        /// </summary>
        private const string DiskDrvPort = "DISKDRV";

        /// <summary>
        /// Provides a SCADA help filter delimiter character
        /// </summary>
        private const char ScadaParameterDelimiter = '.';

        /// <summary>
        /// Provides the quick query data selector
        /// </summary>
        private static readonly IQueryableDataSelector<IEntity, DynamicObject> queryDataSelector
            = new DirectConversionDataSelector<IEntity, DynamicObject>();

        /// <summary>
        /// Holds the contained Torleren system.
        /// </summary>
        private readonly JaldeMex.SCADASystem.ISystem system;

        /// <summary>
        /// Holds the name of the active project.
        /// </summary>
        private readonly string mainProject;

        /// <summary>
        /// Holds the maximum number of enumerations.
        /// </summary>
        private readonly int maxEnumeration;

        /// <summary>
        /// Initializes a new instance of the <see cref="LegacyEnumerationProvider"/> class.
        /// </summary>
        /// <param name="system">The contained SCADA system.</param>
        /// <param name="mainProject">The active project to enumerate.</param>
        /// <param name="maxEnumeration">The maximum number of results allowed.</param>
        public LegacyEnumerationProvider(ISystem system, string mainProject, int maxEnumeration)
        {
            // maxEnumeration is not checked. A value of zero or less makes every Take return
            // nothing.
            ThrowHelper.ThrowIfArgumentNull(system, nameof(system));
            ThrowHelper.ThrowIfArgumentNull(mainProject, nameof(mainProject));

            this.system = system;
            this.mainProject = mainProject;
            this.maxEnumeration = maxEnumeration;
        }

        /// <inheritdoc />
        public Task LoadAsync()
        {
            // There is nothing to preload, so an already completed task is returned.
            return Task.FromResult(false);
        }

        /// <inheritdoc />
        public IList<string> GetFieldEnumeration(IFieldDefinition fieldDefinition, IEntity parentEntity)
        {
            List<string> enumerations = new List<string>();

            if (string.Equals(fieldDefinition.FieldDefinitionRef, "PROJECTNAME", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var projects = system.GetIncludedProjects(mainProject, true);
                    enumerations.AddRange(projects);
                }
                catch (SCADASystemException)
                {
                    // do nothing and return whatever has been collected.
                }

                // Project names are sorted case-insensitively but are not de-duplicated or capped.
                // Any names gathered before a SCADASystemException are still returned.
                return enumerations.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            }

            if (string.Equals(parentEntity.EntityDefinitionRef, "INCLUDE", StringComparison.OrdinalIgnoreCase)
                && string.Equals(fieldDefinition.FieldDefinitionRef, PortsNameField, StringComparison.OrdinalIgnoreCase))
            {
                // For an INCLUDE record, the project that owns the record is left out, so a
                // project is never offered as an include of itself.
                return SystemExtensions.GetProjects(this.system)
                    .Select(x => (string)x["PROJECTNAME"].Value)
                    .Where(x => !string.Equals((string)parentEntity["PROJECTNAME"].Value, x, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            var repositoryLinkPaths = fieldDefinition.RepositoryLinkPath;
            var fieldName = fieldDefinition.RepositoryLinkField;

            var repositories = repositoryLinkPaths
                .Select(name =>
                {
                    // Names that resolve to no repository give null and are filtered out below, so
                    // a missing name is ignored.
                    system.GetRepository(name, out var repository);
                    return repository;
                })
                .Where(x => x != null);

            foreach (var repository in repositories)
            {
                // Unlike the other repository checks, this comparison is case-sensitive.
                if (repository.RepositoryRef == "HELP" || repository.RepositoryRef == "SCADAHELP")
                {
                    // find the help entities where the TYPE matches the fieldName, and the filter is empty or matches the parent entity's path property
                    Expression<Predicate<IEntity>> helpFilter =
                        entity => (string)entity[ScadaHelpTypeField].Value == fieldName
                                  && (string.IsNullOrEmpty(fieldDefinition.RepositoryLinkFilter)
                                      || (string)entity[ScadaHelpFilterField].Value == ((string)parentEntity[fieldDefinition.RepositoryLinkFilter].Value).ToUpperInvariant()
                                      || (((string)entity[ScadaHelpFilterField].Value).Contains(ScadaParameterDelimiter)
                                          && ((string)parentEntity[fieldDefinition.RepositoryLinkFilter].Value).StartsWith((string)entity[ScadaHelpFilterField].Value)));

                    // Only the first maxEnumeration matching help rows are read from this
                    // repository.
                    repository.GetEntities(helpFilter, 0, maxEnumeration, out var enumerationEntities);

                    enumerations.AddRange(enumerationEntities.Select(e => (string)e[ScadaHelpDataField].Value));
                }
                else if (string.Equals(repository.RepositoryRef, "FUNCTIONLIST", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(repository.RepositoryRef, "DRVTYPE", StringComparison.OrdinalIgnoreCase))
                {
                    // return all enumerations for these tables.
                    repository.GetAllEntities(out var enumerationEntities);
                    // Every row is taken with no cap here, so large tables are cut only by the
                    // final Take.
                    enumerations.AddRange(enumerationEntities.Select(x => (string)x[fieldName].Value));
                }
                else
                {
                    // this is a whole bug and annoying, but considering the small amount of fields that have this definition, we should find entities in active projects only.
                    // because of the query error, need to run in seperate try-catch and create queryable in using.
                    var activeProjectAndIncludes = GetProjectsInActiveTree().ToList();
                    if (!activeProjectAndIncludes.Any())
                    {
                        // This break leaves the whole repository loop, not just this repository,
                        // so later repositories in RepositoryLinkPath are skipped and only values
                        // already collected are returned.
                        break;
                    }

                    var result = system.CreateQuery(repository.RepositoryRef, out var entityQueryable);
                    if (result.ErrorCode != ErrorCode.Ok)
                    {
                        // As above, a failed query ends the loop for every remaining repository.
                        break;
                    }

                    using (entityQueryable)
                    {
                        try
                        {
                            var query = entityQueryable.Where(entity => activeProjectAndIncludes.Any(project =>
                                                                  entity["PROJECTNAME"].Value.ToString()
                                                                  .Equals(project, StringComparison.OrdinalIgnoreCase)));

                            if (fieldDefinition.TryParseRepositoryLinkFilter(out var field, out var value))
                            {
                                // The extra field filter is applied only when RepositoryLinkFilter
                                // parses into a field and a value. Otherwise all active-tree rows
                                // qualify.
                                query = query.Where(entity => (string)entity[field].Value == value);
                            }

                            // Skip(0) leaves the rows unchanged. Take limits the rows fetched from
                            // this one repository to maxEnumeration.
                            var fieldValues = query.Select(entity => entity[fieldName])
                                .Skip(0)
                                .Take(this.maxEnumeration)
                                .ToList();

                            enumerations.AddRange(fieldValues.Select(f => f.Value.ToString()));
                        }
                        catch (EntityQueryException)
                        {
                            // silently absorb exception
                            break;
                        }
                        catch (SCADASystemException)
                        {
                            // silently absorb exception
                            break;
                        }
                    }

                    // if we are querying the ports, the Torleren system actually returns disk as US and so never surfaces as an enumeration.
                    if (string.Equals(repository.RepositoryRef, "PORTS", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(fieldName, PortsNameField, StringComparison.OrdinalIgnoreCase))
                    {
                        // This is reached only when the query ran without an exception, because
                        // both catch blocks break out of the loop first. The DISKDRV entry is
                        // skipped if any casing of it is already present, and it counts towards
                        // the cap check below.
                        if (enumerations.All(r => !string.Equals(r, DiskDrvPort, StringComparison.OrdinalIgnoreCase)))
                        {
                            enumerations.Add(DiskDrvPort);
                        }
                    }

                    // The cap is checked only in this branch. The HELP and FUNCTIONLIST/DRVTYPE
                    // branches keep adding values, and the final Take trims them.
                    if (enumerations.Count >= maxEnumeration)
                    {
                        break;
                    }
                }
            }

            // Empty and null values are dropped before sorting. Distinct compares
            // case-sensitively, so "Port1" and "PORT1" both survive. The cap is applied after
            // de-duplication, so duplicates do not use up slots. Example: with maxEnumeration 3,
            // the values "b", "a", "", "a" and "c" become "a", "b", "c".
            return enumerations
                .Where(r => !string.IsNullOrEmpty(r))
                .OrderBy(r => r, StringComparer.OrdinalIgnoreCase)
                .Distinct()
                .Take(this.maxEnumeration)
                .ToList();
        }

        /// <summary>
        /// Gets all projects in the active tree or an empty list if the tree does not exist.
        /// </summary>
        /// <returns>A list of all projects in the active tree</returns>
        private IEnumerable<string> GetProjectsInActiveTree()
        {
            this.system.GetProjectTrees(out var projectTrees);
            // The root is matched case-insensitively against mainProject. Only the first matching
            // tree is used.
            var rootProject = projectTrees.FirstOrDefault(tree => tree.ProjectName.Equals(mainProject, StringComparison.OrdinalIgnoreCase));

            if (rootProject == null)
            {
                return Enumerable.Empty<string>();
            }

            // The result includes the root project itself followed by its includes, in depth-first
            // order.
            return rootProject.DepthFirstTraversal().Select(tree => tree.ProjectName);
        }
    }
}
