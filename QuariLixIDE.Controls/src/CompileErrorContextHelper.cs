/*
 * Takes an error-log entity and opens the place in the project that its error refers to.
 * GoToErrorContext first checks that the entity comes from the ERRLOG definition. It then
 * classifies the E_TABLE path with GetErrorTableType and dispatches on the result. Cicode and
 * Basic files run a "Config.GoToCicode" action with a line number. Navigation JSON errors open a
 * navigation location, and an empty table path opens the graphic editor. Any other path is treated
 * as a database table: its directory is matched to a project, the linked entity is fetched, and
 * either a "Config.GoToGraphic" action runs or the repository's entity view is opened.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ArchestrA.Visualization.Client.Application.View;
using JaldeMex.Asb.Web.OperateV1;
using JaldeMex.ValraRio.Services;
using JaldeMex.ValraRio.Services.Entities;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Controls
{
    internal static class CompileErrorContextHelper
    {
        /// <summary>
        /// Matches only at the start of the context text, so "Line[42] bad token" yields group
        /// "line" = "42", while text with "Line[" anywhere else yields no match.
        /// </summary>
        private static readonly Regex lineNumberRegex = new Regex("^Line\\[(?<line>[0-9]+)\\]", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly IQueryableDataSelector<IEntity, System.Dynamic.DynamicObject> queryableEntitySelector = new DirectConversionDataSelector<IEntity, System.Dynamic.DynamicObject>();

        private static readonly IReadOnlyList<string> topologyRepositories = new List<string> { "CLUSTER", "NETADDR", "ALMSRV", "TRNSRV", "REPSRV", "SCANNER", "OPCSRV" };
        private const string ErrorLogEntity = "ERRLOG";
        private const string CicodeFileExtension = ".CI";
        private const string BasicFileExtension = ".BAS";
        private const string NavigationJson = "Navigation.json";
        private const string ErrorTable = "E_TABLE";
        private const string ErrorRecord = "E_REC";
        private const string LinkedEntityIdField = "LINKEDENTITYID";
        private const string ErrorContext = "E_CONTEXT";
        private const string ErrorTag = "E_TAG";
        private const string ErrorField = "E_FIELD";
        private const string ErrorPage = "E_PAGE";
        private const string AnField = "AN";
        private const string PageField = "PAGE";
        private const string PageNameField = "NAME";
        private const string ProjectNameField = "PROJECTNAME";
        private const string PathField = "PATH";
        private const string ConType = "CON_TYPE";
        private const string ParentPage = "PARENT";
        /// <summary>
        /// Sentinel passed to GoToCicode whenever no usable line number is known, so the file still
        /// opens.
        /// </summary>
        private const int UndefinedLineNumber = -1;
        /// <summary>
        /// Parsed line numbers at or above this bound are replaced by UndefinedLineNumber.
        /// </summary>
        private const int MaxCicodeLineNumber = 65500;
        private const string EntityUriFormat = "cit://entities/{0}";
        private const string TopologyUri = "cit://nodes/Topology";

        /// <summary>
        /// ThrowHelper rejects a null client manager or entity, and rejects any entity whose
        /// definition reference is not ERRLOG (ignoring case), before any client call is made.
        /// </summary>
        public static async Task GoToErrorContext(IAsbClientManager clientManager, INavigationService navigationService, IClientEntity entity)
        {
            ThrowHelper.ThrowIfArgumentNull(clientManager, "clientManager");
            ThrowHelper.ThrowIfArgumentNull(entity, "entity");
            ThrowHelper.ThrowArgumentException(string.Compare(entity.EntityDefinition.EntityDefinitionRef, ErrorLogEntity, StringComparison.OrdinalIgnoreCase) != 0, "entity", "the entity is not from errlog repository");

            if (clientManager != null)
            {
                // Fetched before the switch because the Cicode, Basic and table branches all
                // execute actions on this client.
                var operateClient = await clientManager.GetConfigOperateClient();

                var errorTable = (string)entity[ErrorTable].Value;
                var errorRecord = (string)entity[ErrorRecord].Value;
                var errorTableType = GetErrorTableType(errorTable);
                switch (errorTableType)
                {
                    case ErrorTableType.Cicode:
                        {
                            // For Cicode files the line comes from E_CONTEXT; for example
                            // "Line[12]" gives 12, and unparsable text gives -1.
                            var lineNumber = ParseErrorLineNumberFromContext((string)entity[ErrorContext].Value);
                            await GoToCicodeErrorContext(operateClient, errorTable, lineNumber);
                            break;
                        }

                    case ErrorTableType.Basic:
                        {
                            int lineNumber;
                            // For Basic files the line comes from E_REC instead; a non-numeric
                            // record falls back to -1.
                            if (!int.TryParse(errorRecord, out lineNumber))
                            {
                                lineNumber = UndefinedLineNumber;
                            }

                            await GoToCicodeErrorContext(operateClient, errorTable, lineNumber);
                            break;
                        }

                    case ErrorTableType.Dbf:
                        {
                            int lineNumber;
                            // For table errors E_REC is the record number and must be numeric;
                            // otherwise an InvalidOperation is raised and nothing is opened.
                            if (!int.TryParse(errorRecord, out lineNumber))
                            {
                                ThrowHelper.ThrowInvalidOperation(string.Format(CultureInfo.CurrentCulture, "Invalid record number"));
                            }

                            // E_TABLE is a table file path; for example "C:\Proj\Demo\PAGES.DBF"
                            // gives repository "PAGES" and directory "C:\Proj\Demo", which
                            // GetProjectNameFromDirectory maps to a project name.
                            var repositoryName = Path.GetFileNameWithoutExtension(errorTable);
                            var projectDirectory = Path.GetDirectoryName(errorTable);
                            var errorField = (string)entity[ErrorField].Value;
                            var entityId = (string)entity[LinkedEntityIdField].Value;
                            var system = await clientManager.GetSystem();
                            await GoToDbfErrorContext(system, operateClient, navigationService, GetProjectNameFromDirectory(system, projectDirectory), repositoryName, entityId, errorField, lineNumber);
                            break;
                        }

                    case ErrorTableType.AigNavigation:
                        {
                            // Errors without an E_PAGE value are skipped, and no navigation
                            // happens.
                            if (string.IsNullOrEmpty((string)entity[ErrorPage].Value))
                            {
                                break;
                            }

                            // Runs synchronously; the navigation target is looked up and opened
                            // immediately.
                            GoToAigNavigationErrorContext(navigationService, errorRecord);
                            break;
                        }

                    case ErrorTableType.AigGraphic:
                        {
                            // Reached when E_TABLE is null or empty, because GetErrorTableType
                            // maps those cases to AigGraphic.
                            var errorTag = (string)entity[ErrorTag].Value;
                            var errorPage = (string)entity[ErrorPage].Value;

                            // Uses the first running App; with none, no editor opens.
                            var app = ArchestrA.Visualization.Client.Application.View.App.Apps.FirstOrDefault();
                            if (app != null)
                            {
                                await
                                    AigHelper.OpenEditor(errorTag, errorPage,
                                        new AppToIServiceProviderAdapter(app));
                            }

                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Sends the file path and the line number (-1 when unknown) as two positional arguments to
        /// the "Config.GoToCicode" action of "ConfigProvider".
        /// </summary>
        private static async Task GoToCicodeErrorContext(IOperateClient operateClient, string cicodeFilePath, int lineNumber)
        {
            await
                    operateClient.ExecuteActionAsync(
                        "ConfigProvider",
                        "Config.GoToCicode",
                        new ReadOnlyCollection<object>(
                            new List<object> { cicodeFilePath, lineNumber }));
        }

        /// <summary>
        /// Resolves the linked entity and chooses between the graphic editor and the entity view.
        /// An InvalidOperation is raised, in this order, for an empty id, an unknown repository, a
        /// failed lookup or a missing definition.
        /// </summary>
        private static async Task GoToDbfErrorContext(ISystem system, IOperateClient operateClient, INavigationService navigationService, string project, string repositoryName, string entityId, string field, int lineNumber)
        {
            if (string.IsNullOrEmpty(entityId))
            {
                ThrowHelper.ThrowInvalidOperation(string.Format(CultureInfo.CurrentCulture, "Invalid entity id, the entity id is empty."));
            }

            var repository = system.GetRepository(repositoryName);
            if (repository == null)
            {
                ThrowHelper.ThrowInvalidOperation(string.Format(CultureInfo.CurrentCulture, "Invalid repository name: {0}", repositoryName));
            }

            IEntity entity = null;
            var status = repository.GetEntityById(entityId, out entity);
            if (status.ErrorCode != ErrorCode.Success || entity == null)
            {
                ThrowHelper.ThrowInvalidOperation(string.Format(CultureInfo.CurrentCulture, "Unable to get entity from repository: Repository={0}, EntityId={1}", repositoryName, entityId));
            }

            var entityDef = system.GetEntityDefinition(entity.EntityDefinitionRef);
            if (entityDef == null)
            {
                ThrowHelper.ThrowInvalidOperation(string.Format(CultureInfo.CurrentCulture, "Unable to get entity definition: EntityDefinitionRef={0}", entity.EntityDefinitionRef));
            }

            // Field references are compared case-sensitively with "AN" and "PAGE"; an entity needs
            // both fields to count as placed on a graphic page.
            bool hasAnField = entityDef.FieldDefinitions.Any(f => f.FieldDefinitionRef == AnField);
            bool hasPageField = entityDef.FieldDefinitions.Any(f => f.FieldDefinitionRef == PageField);
            // In PAGES, errors on the CON_TYPE or PARENT field go to the entity view instead of
            // the graphic.
            bool isConnectionField = field.ToUpperInvariant() == ConType || field.ToUpperInvariant() == ParentPage;
            bool isPagesRepository = repository.RepositoryRef.ToUpperInvariant() == "PAGES";

            // Entities on a graphic page navigate to the graphic.
            if ((hasAnField & hasPageField) || (isPagesRepository && !isConnectionField))
            {
                // goto graphic by page name
                var pageName = isPagesRepository ? (string)entity[PageNameField].Value : (string)entity[PageField].Value;
                // AN defaults to 0 when the entity has no AN field or the value does not parse as
                // a short; "70000", for example, overflows short and becomes 0.
                short anValue;
                if (!hasAnField || !short.TryParse((string)entity[AnField].Value, out anValue))
                {
                    anValue = 0;
                }

                // The six arguments are positional: page name, repository, project, field, AN
                // value and record number.
                await
                    operateClient.ExecuteActionAsync(
                        "ConfigProvider",
                        "Config.GoToGraphic",
                        new ReadOnlyCollection<object>(
                            new List<object>
                            {
                                pageName, repositoryName, project, field,
                                anValue, lineNumber
                            }));

                // Returns so the entity-view navigation below is not also attempted.
                return;
            }

            // goto view of the entity.
            var targetUri = BuildNavigationUri(repositoryName, entityId, field);
            // Only the URI path part is compared, ignoring case, so a location whose path is
            // "/pages" matches the target built for "PAGES".
            var targetLocation =
                navigationService.FindAllLocations(
                    location =>
                        location.ContentUri != null
                        && Uri.Compare(
                            location.ContentUri,
                            targetUri,
                            UriComponents.Path,
                            UriFormat.UriEscaped,
                            StringComparison.OrdinalIgnoreCase) == 0)
                    .FirstOrDefault();

            // When no registered location matches, the method ends without navigating and without
            // raising an error.
            if (targetLocation != null)
            {
                var para = new EntityGotoParameter { Project = project, Field = field };

                // For PAGES the view receives the page's NAME value as its id rather than the
                // linked entity id.
                if (isPagesRepository)
                {
                    para.EntityId = (string)entity[PageNameField].Value;
                }
                else
                {
                    para.EntityId = entityId;
                }

                // The target view reads the parameter under the key "GotoParameter".
                var param = new Dictionary<string, object> { { "GotoParameter", para } };
                navigationService.NavigateTo(targetLocation, param);
            }
        }

        /// <summary>
        /// Opens the first location whose second URI segment is "Navigation.json" (ignoring case),
        /// such as a URI with path "/Navigation.json", and passes E_REC as the entity id; with no
        /// such location it returns silently.
        /// </summary>
        private static void GoToAigNavigationErrorContext(INavigationService navigationService, string errorRecord)
        {
            var targetLocation =
                navigationService.FindAllLocations(
                    location =>
                        location.ContentUri != null
                        && string.Equals(location.ContentUri.Segments[1], NavigationJson, StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault();
            if (targetLocation == null)
            {
                return;
            }

            var para = new EntityGotoParameter { EntityId = errorRecord };
            var param = new Dictionary<string, object> { { "GotoParameter", para } };
            navigationService.NavigateTo(targetLocation, param);
        }

        /// <summary>
        /// Maps a table's directory to a project name by comparing it with each project's PATH
        /// value; it raises an InvalidOperation when there are no projects or no match.
        /// </summary>
        private static string GetProjectNameFromDirectory(ISystem system, string projectDirectory)
        {
            system.GetProjects(out IEntityDefinition entityDef, out IReadOnlyCollection<IEntity> entities).Check();
            if (entities == null || entities.Any() == false)
            {
                ThrowHelper.ThrowInvalidOperation("System.GetProjects() returns empty.");
            }

            string projectPath;
            try
            {
                // Normalises the directory to an absolute path without trailing separators, so
                // "C:\Proj\Demo\" and "C:\Proj\Demo" compare equal.
                projectPath = Path.GetFullPath(projectDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch (Exception exception)
            {
                // Path-format exceptions are turned into an InvalidOperation that names the
                // directory; any other exception is rethrown unchanged.
                if (exception is ArgumentException || exception is SecurityException
                    || exception is NotSupportedException || exception is PathTooLongException)
                {
                    ThrowHelper.ThrowInvalidOperation(string.Format(CultureInfo.CurrentCulture, "Error getting full path for: {0}", projectDirectory));
                }

                throw;
            }

            // Takes the first project whose PATH, with trailing separators trimmed, equals the
            // normalised path ignoring case. Stored paths are not passed through GetFullPath, so
            // they match only if already written in the same absolute form.
            var project = entities.FirstOrDefault(p =>
            {
                var proPath = (string)p[PathField].Value;
                return string.Compare(projectPath, proPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) == 0;
            });

            if (project == null)
            {
                ThrowHelper.ThrowInvalidOperation(string.Format(CultureInfo.CurrentCulture, "Unknown project path: {0}", projectPath));
            }

            return (string)project[ProjectNameField].Value;
        }

        /// <summary>
        /// Checks run in order: extension ".CI" gives Cicode and ".BAS" gives Basic. A file named
        /// "Navigation.json" gives AigNavigation. Any other non-empty path, such as "PAGES.DBF",
        /// gives Dbf, and a null or empty path gives AigGraphic.
        /// </summary>
        private static ErrorTableType GetErrorTableType(string errorTablePath)
        {
            var extension = Path.GetExtension(errorTablePath);
            if (string.Compare(extension, CicodeFileExtension, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return ErrorTableType.Cicode;
            }

            if (string.Compare(extension, BasicFileExtension, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return ErrorTableType.Basic;
            }

            var fileName = Path.GetFileName(errorTablePath);
            if (string.Compare(fileName, NavigationJson, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return ErrorTableType.AigNavigation;
            }

            if (!string.IsNullOrEmpty(errorTablePath))
            {
                return ErrorTableType.Dbf;
            }

            return ErrorTableType.AigGraphic;
        }

        /// <summary>
        /// The pattern accepts digits only, so negatives never match. "Line[12]" gives 12,
        /// "Line[70000]" exceeds the bound and gives -1, and a value too large for int fails
        /// TryParse and also gives -1.
        /// </summary>
        private static int ParseErrorLineNumberFromContext(string errorContext)
        {
            var match = lineNumberRegex.Match(errorContext);
            if (match.Success)
            {
                var lineStr = match.Groups["line"].Value;
                var lineNumber = 0;
                if (int.TryParse(lineStr, out lineNumber))
                {
                    if ((lineNumber < 0) || (lineNumber >= MaxCicodeLineNumber))
                    {
                        return UndefinedLineNumber;
                    }

                    return lineNumber;
                }
            }

            return UndefinedLineNumber;
        }

        private static Uri BuildNavigationUri(string repositoryName, string entityId, string columnName)
        {
            var uri = string.Format(CultureInfo.InvariantCulture, EntityUriFormat, repositoryName);

            return new Uri(uri);
        }

        /// <summary>
        /// Chosen by GetErrorTableType and dispatched by the switch in GoToErrorContext.
        /// </summary>
        private enum ErrorTableType
        {
            Dbf,
            Cicode,
            Basic,
            AigGraphic,
            AigNavigation
        }
    }
}
