/*
 * Keeps an in-memory list of composite genie templates per project, parsed from the XML files
 * under each project's "Composite Genies" folder, and answers count, entity and field queries
 * against that list. A change in the project repository triggers a rebuild. The rebuild drops
 * projects that have disappeared, creates a file watcher for each new project and loads that
 * project's templates. Watcher events then add, reload, remove or re-path single entries. All
 * reads and writes of the shared dictionaries run as work items on the request queue: queries wait
 * for their item to finish, while project and file events are queued without waiting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Torleren.Platform.Logging;
using JaldeMex.Common.FileWatcher;
using JaldeMex.Common.RequestQueue;
using JaldeMex.CtDraw.Composition.Model;
using JaldeMex.CtDraw.Composition.VisualTemplate;
using JaldeMex.SCADASystem;
using static Torleren.Platform.Logging.Logger;

namespace JaldeMex.CtDraw.Composition
{
    internal sealed class TemplateRepository : GenericRepository, JaldeMex.SCADASystem.IEntityQueryableSource
    {
        private readonly IRequestQueue requestQueue;
        private readonly IFileWatcherFactory fileWatcherFactory;
        private readonly ICtLibraryInfo ctLibraryInfo;
        /// <summary>
        /// A filter built from query criteria is looked up by equality, so an equal filter created
        /// earlier is returned instead of the new one; entries are added but never removed.
        /// </summary>
        private readonly Dictionary<IEntityFilter, IEntityFilter> filters = new Dictionary<IEntityFilter, IEntityFilter>();

        /// <summary>
        /// Holds the template entities of each project, keyed by project name without regard to
        /// case. A key is created for each project that was new in a rebuild, even when it has no
        /// template folder, so later file events can add to its list.
        /// </summary>
        private readonly Dictionary<string, List<TemplateEntity>> templateEntitesByProjects =
            new Dictionary<string, List<TemplateEntity>>(StringComparer.OrdinalIgnoreCase);
        
        /// <summary>
        /// Maps project name to project root path; it is cleared and refilled on every successful
        /// rebuild and is the source IsInTemplateFolder searches.
        /// </summary>
        private readonly Dictionary<string, string> projectPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds one watcher per project; watchers are created for new projects and have their
        /// handlers detached and are disposed when the project disappears.
        /// </summary>
        private readonly Dictionary<string, IWatcher> projectWatchers = new Dictionary<string, IWatcher>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Subscribes to project changes first and then asks for an initial load; that load is only
        /// queued, so the constructor returns before any template is read.
        /// </summary>
        public TemplateRepository(IRequestQueue requestQueue, IRepository projectRepository, IFileWatcherFactory fileWatcherFactory, ICtLibraryInfo ctLibraryInfo)
        {
            this.requestQueue = requestQueue;
            this.fileWatcherFactory = fileWatcherFactory;
            this.ctLibraryInfo = ctLibraryInfo;
            RepositoryRef = "TemplateRepository";
            // The sender is cast to IRepository and the event arguments are ignored; each change
            // causes a full comparison of project names.
            projectRepository.EntityChangedEvent += (sender, args) => OnProjectChangedEvent((IRepository)sender);
            OnProjectChangedEvent(projectRepository);
        }

        public string Name => RepositoryRef;

        /// <summary>
        /// Blocks until the queued item has run and always returns Success. Entities that failed
        /// with an invalid library item are parsed again before counting, so the count reflects the
        /// current library.
        /// </summary>
        public IError GetEntityCount(IEntityQueryCriteria criteria, out int count)
        {
            IError result = new TorlerenError(ErrorCode.Success);
            int entityCount = 0;
            requestQueue.QueueRequestAndWait(() =>
            {
                RefreshEntitiesWithInvalidLibraryItems();

                IEntityFilter filter = GetFilter(criteria);
                // Flattens the lists of all projects, so the filter sees every template regardless
                // of project.
                entityCount = filter.Filter(templateEntitesByProjects.SelectMany(kvp => kvp.Value)).Count();
            }, CancellationToken.None);
            count = entityCount;
            return result;
        }

        public IError GetEntities(IEntityQueryCriteria criteria, out IReadOnlyCollection<IEntity> entities)
        {
            IError result = new TorlerenError(ErrorCode.Success);
            IReadOnlyCollection<IEntity> filteredEntities = null;
            requestQueue.QueueRequestAndWait(() =>
            {
                RefreshEntitiesWithInvalidLibraryItems();

                IEntityFilter filter = GetFilter(criteria);
                // ToList runs inside the queued item, so the shared lists are enumerated before
                // control returns to the caller's thread.
                filteredEntities = filter.Filter(templateEntitesByProjects.SelectMany(kvp => kvp.Value)).ToList();
            }, CancellationToken.None);
            entities = filteredEntities;
            return result;
        }

        public IError GetFields(IEntityQueryCriteria criteria, out IReadOnlyCollection<IField> fields)
        {
            IError result = new TorlerenError(ErrorCode.Success);
            IReadOnlyCollection<IField> filteredFields = null;
            requestQueue.QueueRequestAndWait(() =>
            {
                RefreshEntitiesWithInvalidLibraryItems();

                IEntityFilter filter = GetFilter(criteria);
                // Each matching entity yields its field for criteria.SelectedField, so the result
                // has one field per matching entity, in filter order.
                filteredFields = filter.Filter(templateEntitesByProjects.SelectMany(kvp => kvp.Value))
                    .Select(entity => entity[criteria.SelectedField]).ToList();
            }, CancellationToken.None);
            fields = filteredFields;
            return result;
        }

        /// <summary>
        /// Loads every *.xml file beneath path, including subfolders. A file that cannot be read or
        /// parsed is logged and skipped. An enumeration failure ends the walk but keeps the
        /// documents loaded so far, and returns an empty list when the folder cannot be listed at
        /// all.
        /// </summary>
        private static List<XDocument> GetXmlDocuments(string path)
        {
            List<XDocument> documents = new List<XDocument>();
            try
            {
                foreach (string file in Directory.EnumerateFiles(path, "*.xml", SearchOption.AllDirectories))
                {
                    string filename = Path.GetFileName(file);
                    try
                    {
                        // SetBaseUri is required because AddTemplateEntity and the path matching
                        // of the entities work from the document's base URI.
                        documents.Add(SecureXDocument.Load(file, LoadOptions.SetBaseUri | LoadOptions.SetLineInfo));
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is XmlException)
                    {
                        Logger.Write(string.Format("Exception reading template file {0}:\n{1}", filename, e), 0, TraceEventType.Error, "Composition");
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Logger.Write(string.Format("Exception enumerating template files in {0}:\n{1}", path, e),
                    0, TraceEventType.Error, "Composition");
            }
            return documents;
        }

        /// <summary>
        /// Parses again the stored documents of entities whose error is InvalidLibraryItem; the
        /// files themselves are not reread. For example, entities [A ok, B invalid, C invalid] are
        /// walked from the end: C and then B are removed, and both are parsed again and appended,
        /// giving [A, C, B] if both still succeed or fail in the same way.
        /// </summary>
        private void RefreshEntitiesWithInvalidLibraryItems()
        {
            Write("Refreshing templates with invalid library items", 0, TraceEventType.Information, "Composition");
            foreach (string projectName in templateEntitesByProjects.Keys)
            {
                List<TemplateEntity> entities = templateEntitesByProjects[projectName];
                List<XDocument> documentsToRefresh = new List<XDocument>();
                // Walking backwards keeps RemoveAt from shifting the entries not yet visited.
                for (int i = entities.Count - 1; i >= 0; i--)
                {
                    VisualTemplateException exception = entities[i].GetException();
                    if (exception != null && exception.ErrorType == VisualTemplateErrorType.InvalidLibraryItem)
                    {
                        documentsToRefresh.Add(entities[i].Document);
                        entities.RemoveAt(i);
                    }
                }
                // Documents are added back only after the scan, so the entries appended here are
                // not revisited in this pass.
                foreach (XDocument document in documentsToRefresh)
                {
                    AddTemplateEntity(projectName, document);
                }
            }
        }

        /// <summary>
        /// On success, appends a parsed entity to the project's list. On any failure the error is
        /// logged, and an entity is kept only if the error is a VisualTemplateException and a
        /// template GUID can be read from the document; that error entity keeps the document so a
        /// later refresh can parse it again. Other failures leave no entry.
        /// </summary>
        private void AddTemplateEntity(string projectName, XDocument document)
        {
            // The file name comes from the document's base URI, so documents must be loaded with
            // SetBaseUri; this line runs outside the try block.
            string filename = Path.GetFileName(new Uri(document.BaseUri).LocalPath);
            try
            {
                IVisualTemplate template = TemplateParser.Parse(document, ctLibraryInfo);
                templateEntitesByProjects[projectName].Add(new TemplateEntity(projectName, template));
                Write(string.Format("Added template {0} ({1}) from {2} in project {3}", 
                    template.Name, template.Guid, filename, projectName), 0, TraceEventType.Information, "Composition");
            }
            catch (Exception e)
            {
                Logger.Write(string.Format("Exception parsing template file {0} in {1}:\n{2}", filename, projectName, e),
                    0, TraceEventType.Error, "Composition");
                if (e is VisualTemplateException exception && TemplateParser.TryPeekTemplateId(document, out Guid templateId))
                {
                    templateEntitesByProjects[projectName].Add(new TemplateEntity(projectName, templateId, document, exception));
                }
            }
        }

        /// <summary>
        /// Queues a rebuild. If the project entities cannot be read, the queue thread sleeps 100 ms
        /// and queues another attempt, with no retry limit.
        /// </summary>
        private void OnProjectChangedEvent(IRepository projectRepository)
        {
            requestQueue.QueueRequest(() =>
            {
                Write("Updating template repository on startup or project change", 0, TraceEventType.Information, "Composition");
                IError error = projectRepository.GetAllEntities(out IReadOnlyCollection<IEntity> entities);
                if (error.ErrorCode != ErrorCode.Success)
                {
                    Write("Error retrieving project entities: " + error.Message, 0, TraceEventType.Error, "Composition");
                    Thread.Sleep(100);
                    OnProjectChangedEvent(projectRepository);
                    return;
                }

                projectPaths.Clear();
                foreach (IEntity project in entities)
                {
                    string projectName = (string)project["PROJECTNAME"].Value;
                    string projectPath = (string)project["Path"].Value;
                    // Project names are compared without regard to case, so for two projects whose
                    // names differ only in case, the later one's path wins.
                    projectPaths[projectName] = projectPath;
                }

                // Remove templates of deleted projects
                List<string> removedProjects = templateEntitesByProjects.Keys.Except(projectPaths.Keys).ToList();
                // Only projects that appear or disappear by name are handled; a project present
                // before and after keeps its entities and watcher unchanged.
                List<string> newProjects = projectPaths.Keys.Except(templateEntitesByProjects.Keys).ToList();

                foreach (string projectName in removedProjects)
                {
                    Write($"Removing templates for deleted project {projectName}", 0, TraceEventType.Information, "Composition");
                    templateEntitesByProjects.Remove(projectName);
                    // Handlers are detached before disposal so that no further events arrive for a
                    // project whose list has been removed.
                    if (projectWatchers.TryGetValue(projectName, out IWatcher watcher))
                    {
                        watcher.Created -= OnProjectFileCreated;
                        watcher.Changed -= OnProjectFileChanged;
                        watcher.Renamed -= OnProjectFileRenamed;
                        watcher.Deleted -= OnProjectFileDeleted;
                        watcher.Dispose();
                        projectWatchers.Remove(projectName);
                    }
                }

                // Find templates of new projects
                if (newProjects.Any())
                {
                    foreach (string projectName in newProjects)
                    {
                        // The watcher covers the whole project path, so each handler must use
                        // IsInTemplateFolder to filter out events outside the template folder.
                        IWatcher watcher = fileWatcherFactory.CreateFileWatcher(projectPaths[projectName], true);
                        projectWatchers[projectName] = watcher;
                        watcher.Created += OnProjectFileCreated;
                        watcher.Changed += OnProjectFileChanged;
                        watcher.Renamed += OnProjectFileRenamed;
                        watcher.Deleted += OnProjectFileDeleted;

                        List<TemplateEntity> templateEntities = new List<TemplateEntity>();
                        // The list is registered before loading because AddTemplateEntity indexes
                        // the dictionary by project name.
                        templateEntitesByProjects[projectName] = templateEntities;
                        // This folder name must match the one IsInTemplateFolder builds, or file
                        // events and the initial load would disagree about which files are
                        // templates.
                        string compositeGeniePath = Path.Combine(projectPaths[projectName], "Composite Genies");
                        if (Directory.Exists(compositeGeniePath))
                        {
                            Write("Looking for composite genie templates in " + compositeGeniePath, 0, 
                                TraceEventType.Information, "Composition");
                            List<XDocument> templateDocuments = GetXmlDocuments(compositeGeniePath);

                            if (templateDocuments.Count > 0)
                            {
                                foreach (XDocument document in templateDocuments)
                                {
                                    AddTemplateEntity(projectName, document);
                                }
                            }
                            else
                            {
                                Write("No valid template files found in " + compositeGeniePath, 0, 
                                    TraceEventType.Information, "Composition");
                            }
                        }
                        else
                        {
                            Write("No composite genie templates for " + projectName + ", template folder does not exist", 0,
                                TraceEventType.Information, "Composition");
                        }
                    }
                }
                else
                {
                    Write("No new projects detected", 0,
                        TraceEventType.Information, "Composition");
                }
                // Raised after every successful rebuild, even when nothing changed, with a Query
                // action and an empty string.
                OnEntityChanged(new EntityChangedEventArgs(EntityChangedEventAction.Query, RepositoryRef, string.Empty));
            }, CancellationToken.None);
        }

        /// <summary>
        /// Returns either the cached equal filter or the new one after caching it, so repeated
        /// queries with equal criteria share one filter instance.
        /// </summary>
        private IEntityFilter GetFilter(IEntityQueryCriteria criteria)
        {
            EntityQueryableFilter filter = new EntityQueryableFilter(criteria);
            if (filters.TryGetValue(filter, out IEntityFilter lookupFilter))
            {
                return lookupFilter;
            }
            filters[filter] = filter;
            return filter;
        }
        /// <summary>
        /// Reloads a changed file. Events for paths without an extension are ignored, but any
        /// extension is accepted here, unlike the .xml checks in the created and renamed handlers.
        /// </summary>
        private void OnProjectFileChanged(object sender, FileSystemEventArgs args)
        {
            requestQueue.QueueRequest(() =>
            {
                if (Path.GetExtension(args.FullPath) == string.Empty || !IsInTemplateFolder(args.FullPath, out string projectName))
                {
                    return;
                }
                Write("Detected changed composite genie template " + args.Name + " in " + projectName, 0, TraceEventType.Information, "Composition");
                // Existing entries for the path are removed before the reload, so a file that can
                // no longer be read or parsed ends up with no entry, or only an error entity.
                templateEntitesByProjects[projectName].RemoveAll(entity => entity.GetPath().Equals(args.FullPath, StringComparison.OrdinalIgnoreCase));
                try
                {
                    XDocument document = SecureXDocument.Load(args.FullPath, LoadOptions.SetBaseUri | LoadOptions.SetLineInfo);
                    AddTemplateEntity(projectName, document);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is XmlException)
                {
                    Logger.Write(string.Format("Exception reading template file {0}:\n{1}", args.Name, e), 0, TraceEventType.Error, "Composition");
                }
            }, CancellationToken.None);
        }

        /// <summary>
        /// A created folder inside a template folder contributes every *.xml file beneath it, a
        /// created .xml file contributes itself, and anything else is ignored. Each path's old
        /// entries are removed before loading so that no duplicates appear.
        /// </summary>
        private void OnProjectFileCreated(object sender, FileSystemEventArgs args)
        {
            requestQueue.QueueRequest(() =>
            {
                if (!IsInTemplateFolder(args.FullPath, out string projectName))
                {
                    return;
                }
                List<string> newTemplatePaths = new List<string>();
                if (Directory.Exists(args.FullPath))
                {
                    Write("Detected new composite genie folder " + args.Name + " in " + projectName + ", looking for template files", 0, 
                        TraceEventType.Information, "Composition");
                    try
                    {
                        newTemplatePaths.AddRange(Directory.EnumerateFiles(args.FullPath, "*.xml", SearchOption.AllDirectories));
                        if (newTemplatePaths.Count == 0)
                        {
                            Write("No valid template files found in " + args.FullPath, 0, TraceEventType.Information, "Composition");
                        }
                    }
                    catch (Exception e) when(e is IOException || e is UnauthorizedAccessException)
                    {
                        Logger.Write(string.Format("Exception enumerating template files in {0}:\n{1}", args.FullPath, e),
                            0, TraceEventType.Error, "Composition");
                    }
                }
                else if (Path.GetExtension(args.FullPath).Equals(".xml", StringComparison.OrdinalIgnoreCase))
                {
                    Write("Detected new composite genie template " + args.Name + " in " + projectName, 0,
                        TraceEventType.Information, "Composition");
                    newTemplatePaths.Add(args.FullPath);
                }

                foreach (string path in newTemplatePaths)
                {
                    try
                    {
                        string file = path;
                        templateEntitesByProjects[projectName].RemoveAll(entity => entity.GetPath().Equals(file, StringComparison.OrdinalIgnoreCase));
                        XDocument document = SecureXDocument.Load(path, LoadOptions.SetBaseUri | LoadOptions.SetLineInfo);
                        AddTemplateEntity(projectName, document);
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is XmlException)
                    {
                        Logger.Write(string.Format("Exception reading template file {0}:\n{1}", Path.GetFileName(path), e), 0, 
                            TraceEventType.Error, "Composition");
                    }
                }
            }, CancellationToken.None);
        }

        /// <summary>
        /// A deleted path can no longer be checked for being a folder, so it is treated as a folder
        /// whenever some entity lies beneath it. For example, deleting the "Composite Genies"
        /// folder itself matches by equality in IsInTemplateFolder and then removes every entity
        /// below it. Otherwise only an exact path match is removed.
        /// </summary>
        private void OnProjectFileDeleted(object sender, FileSystemEventArgs args)
        {
            requestQueue.QueueRequest(() =>
            {
                if (!IsInTemplateFolder(args.FullPath, out string projectName))
                {
                    return;
                }
                DirectoryInfo removedDirectory = new DirectoryInfo(args.FullPath);
                if (templateEntitesByProjects[projectName].Any(entity => IsFileInDirectory(new FileInfo(entity.GetPath()), removedDirectory)))
                {
                    Write("Detected deleted composite genie folder " + args.Name + " in " + projectName + ", removing templates", 0,
                        TraceEventType.Information, "Composition");
                    // Iterates over a copy because entries are removed from the live list inside
                    // the loop.
                    foreach (TemplateEntity templateEntity in templateEntitesByProjects[projectName].ToList())
                    {
                        FileInfo templateFileInfo = new FileInfo(templateEntity.GetPath());
                        if (IsFileInDirectory(templateFileInfo, removedDirectory))
                        {
                            templateEntitesByProjects[projectName].Remove(templateEntity);
                        }
                    }
                }
                else
                {
                    Write("Detected deleted composite genie template " + args.Name + " in " + projectName, 0,
                        TraceEventType.Information, "Composition");
                    templateEntitesByProjects[projectName].RemoveAll(entity => entity.GetPath().Equals(args.FullPath, StringComparison.OrdinalIgnoreCase));
                }
            }, CancellationToken.None);
        }

        private void OnProjectFileRenamed(object sender, RenamedEventArgs args)
        {
            requestQueue.QueueRequest(() =>
            {
                if (!IsInTemplateFolder(args.FullPath, out string projectName))
                {
                    // A rename whose new path is outside every template folder but whose old path
                    // was inside one removes the entries at or beneath the old path from that
                    // project's list.
                    if (IsInTemplateFolder(args.OldFullPath, out string removedFromProjectName))
                    {
                        Write("Detected renamed composite genie folder " + args.Name + " in " + removedFromProjectName + ", removing templates", 0,
                            TraceEventType.Information, "Composition");
                        DirectoryInfo movedDirectory = new DirectoryInfo(args.OldFullPath);
                        templateEntitesByProjects[removedFromProjectName].RemoveAll(entity => // Rename to outside, treat as deletion of the moved path
                            entity.GetPath().Equals(args.OldFullPath, StringComparison.OrdinalIgnoreCase) ||
                            IsFileInDirectory(new FileInfo(entity.GetPath()), movedDirectory));
                    }
                    return;
                }
                // A renamed folder inside a template folder rewrites, through UpdatePath, the
                // paths of the new project's entities that lie beneath the old path; the templates
                // are not parsed again.
                if (Directory.Exists(args.FullPath))
                {
                    // Detect incorrect handling of move/copy into directory: treat as new folder
                    if (!IsInTemplateFolder(args.OldFullPath, out string _))
                    {
                        // RenamedEventArgs is a FileSystemEventArgs, so the created handler can
                        // take it; that handler queues its own item, which runs after this one
                        // finishes.
                        OnProjectFileCreated(sender, args);
                        return;
                    }
                    Write("Detected renamed composite genie folder " + args.Name + " in " + projectName + ", updating templates", 0,
                        TraceEventType.Information, "Composition");
                    foreach (TemplateEntity templateEntity in templateEntitesByProjects[projectName])
                    {
                        string currentPath = templateEntity.GetPath();
                        string updatedPath = UpdatePath(currentPath, args.OldFullPath, args.FullPath);
                        if (!currentPath.Equals(updatedPath, StringComparison.OrdinalIgnoreCase))
                        {
                            templateEntity.SetPath(updatedPath);
                        }
                    }
                }
                else
                {
                    // A renamed file keeps its parsed template and only has its path replaced. A
                    // rename to an .xml path with no matching old entry is loaded as a new
                    // template.
                    TemplateEntity renamedEntity = templateEntitesByProjects[projectName].FirstOrDefault(entity =>
                        entity.GetPath().Equals(args.OldFullPath, StringComparison.OrdinalIgnoreCase));
                    if (renamedEntity != null)
                    {
                        Write("Detected renamed composite genie template " + args.Name + " in " + projectName, 0,
                            TraceEventType.Information, "Composition");
                        renamedEntity.SetPath(args.FullPath);
                    }
                    else if (Path.GetExtension(args.FullPath).Equals(".xml", StringComparison.OrdinalIgnoreCase))
                    {
                        Write("Detected new composite genie template " + args.Name + " in " + projectName, 0,
                            TraceEventType.Information, "Composition");
                        templateEntitesByProjects[projectName].RemoveAll(entity => entity.GetPath().Equals(args.FullPath, StringComparison.OrdinalIgnoreCase));
                        try
                        {
                            XDocument document = SecureXDocument.Load(args.FullPath, LoadOptions.SetBaseUri | LoadOptions.SetLineInfo);
                            AddTemplateEntity(projectName, document);
                        }
                        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is XmlException)
                        {
                            Logger.Write(string.Format("Exception reading template file {0}:\n{1}", args.Name, e), 0, TraceEventType.Error, "Composition");
                        }
                    }
                }
            }, CancellationToken.None);
        }

        /// <summary>
        /// Returns the first project whose template folder equals filePath or contains it at any
        /// depth. For example, with project path C:\P, both C:\P\Composite Genies and
        /// C:\P\Composite Genies\a\b.xml match. The equality check is needed because
        /// IsFileInDirectory only tests the ancestors of a path, never the path itself.
        /// </summary>
        private bool IsInTemplateFolder(string filePath, out string belongingProject)
        {
            foreach (string projectName in projectPaths.Keys)
            {
                string projectPath = projectPaths[projectName];
                DirectoryInfo templateFolder = new DirectoryInfo(Path.Combine(projectPath, "Composite Genies"));
                // Compares against the normalized FullName, so a filePath with a trailing
                // separator or a relative form does not match here.
                if (filePath.Equals(templateFolder.FullName, StringComparison.OrdinalIgnoreCase))
                {
                    belongingProject = projectName;
                    return true;
                }

                FileInfo fileInfo = new FileInfo(filePath);
                if (IsFileInDirectory(fileInfo, templateFolder))
                {
                    belongingProject = projectName;
                    return true;
                }
            }
            belongingProject = null;
            return false;
        }

        /// <summary>
        /// Walks from the file's containing directory up to the root, comparing full names without
        /// regard to case; a file directly inside the directory matches, and so does one any number
        /// of levels below it.
        /// </summary>
        private bool IsFileInDirectory(FileInfo file, DirectoryInfo directory)
        {
            for (DirectoryInfo parent = file.Directory; parent != null; parent = parent.Parent)
            {
                if (parent.FullName.Equals(directory.FullName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rebuilds target with oldPath replaced by newPath when oldPath is one of its ancestor
        /// folders, and otherwise returns target unchanged. For example, with target
        /// C:\P\CG\old\sub\t.xml, old path C:\P\CG\old and new path C:\P\CG\new, the ancestors are
        /// popped from the root down. C:\P\CG\old matches and starts the new path, "sub" is
        /// appended, and then t.xml, giving C:\P\CG\new\sub\t.xml.
        /// </summary>
        private string UpdatePath(string target, string oldPath, string newPath)
        {
            FileInfo fileInfo = new FileInfo(target);

            // The stack reverses the upward walk so that the folders are visited from the root
            // down to the file's own folder.
            Stack<DirectoryInfo> directoryStack = new Stack<DirectoryInfo>();
            for (DirectoryInfo parent = fileInfo.Directory; parent != null; parent = parent.Parent)
            {
                directoryStack.Push(parent);
            }

            bool pathFound = false;
            string newTargetPath = target;
            while (directoryStack.Count > 0)
            {
                DirectoryInfo directory = directoryStack.Pop();
                // oldPath is compared with full names as given, so it must be in the same
                // normalized form as FullName for a match.
                if (directory.FullName.Equals(oldPath, StringComparison.OrdinalIgnoreCase))
                {
                    newTargetPath = newPath;
                    pathFound = true;
                }
                else if (pathFound)
                {
                    newTargetPath = Path.Combine(newTargetPath, directory.Name);
                }
            }
            if (pathFound)
            {
                newTargetPath = Path.Combine(newTargetPath, fileInfo.Name);
            }
            return newTargetPath;
        }
    }
}
