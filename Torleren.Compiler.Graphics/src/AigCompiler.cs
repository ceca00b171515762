using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;
using Newtonsoft.Json;
using msclr.interop;
using JaldeMex.Graphics.Common;

internal unsafe partial class AigCompiler : IDisposable {

	bool hasErrors;
	bool isLoaded;
	int globalIdCount;
	int objectCount;
	int currentObjectIndex;
	string mainDisplayFilePath; // where Last level is placed
	string symbolsMetadataFile;
	List<IGalaxyRepository> galaxyRepositories;
	List<string> includeDisplayFilePaths;
	string navigationPath;
	Dictionary<string, List<GraphicInfo>> allGraphics; // key - graphic name, value - list of graphics across all projects
	Dictionary<string, HashSet<string>> includeProjects;

	public static AigCompiler Instance = new AigCompiler();

	#region Methods

	/// <summary>
	/// Runs the full check and assembly pass. Nothing is copied, deleted or refreshed unless
	/// validation raised no errors, so a failed compile leaves the existing display files and web
	/// configuration untouched.
	/// </summary>
	public void Compile() {
		LoadRepositories();

		GetGraphicsInfo();

		// An empty path means the last include slot produced no repository; without a main project
		// there is nothing to check or write to.
		if (string.IsNullOrEmpty(mainDisplayFilePath)) {
			return;
		}

		ValidateNavigationJson();

		// Checked only after the navigation check, so a project with no graphics still reports
		// problems in its navigation file.
		if (allGraphics.Count == 0) {
			return;
		}

		ValidateGraphics();

		if (!hasErrors) {
			CopyIncludeGraphics();

			RemoveRedundantGraphics();

			WriteSymbolsMetadata();

			DeleteHTMLCache();

			UpdateAigWebServerConfig();
		}
	}

	/// <summary>
	/// Returns true when any repository changed after lastCompileTime or the navigation file did.
	/// lastCompileTime is compared as UTC.
	/// </summary>
	public bool IsCompileNeeded(DateTime lastCompileTime) {
		LoadRepositories();

		foreach (IGalaxyRepository galaxyRepository in galaxyRepositories) {
			if (galaxyRepository != null && galaxyRepository.GetLastModifiedTime() > lastCompileTime) {
				return true;
			}
		}

		if (navigationPath == null) {
			return false;
		}

		try {
			// File.GetLastWriteTime returns local time, so it is converted to UTC before the
			// comparison.
			return TimeZoneInfo.ConvertTimeToUtc(File.GetLastWriteTime(navigationPath)) > lastCompileTime;
		} catch (IOException) {
		} catch (UnauthorizedAccessException) {
		}

		// If the navigation file's time cannot be read, a compile is requested rather than
		// skipped.
		return true;
	}

	protected virtual void Dispose(bool disposing) {
		if (disposing) {
			DisposeRepositories();
		}
	}

	public void Dispose() {
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	#endregion

	#region Private Methods

	/// <summary>
	/// Repositories in the list may be null, which the conditional call allows for.
	/// </summary>
	void DisposeRepositories() {
		foreach (IGalaxyRepository galaxyRepository in galaxyRepositories) {
			(galaxyRepository as IDisposable)?.Dispose();
		}
	}

	/// <summary>
	/// Adds every object of one repository to allGraphics under its name, so names shared across
	/// projects collect into one list. GlobalId keeps increasing across repositories and is unique
	/// for the whole compile.
	/// </summary>
	void GetGraphicsInfo(IGalaxyRepository repository) {

		List<GraphicInfo> graphicsWithSameName = null;

		IReadOnlyCollection<ObjectDetails> allObjects = repository.GetAllObjects();
		objectCount += allObjects.Count;
		foreach (ObjectDetails obj in allObjects) {

			graphicsWithSameName = null;

			if (!allGraphics.TryGetValue(obj.Name, out graphicsWithSameName)) {
				graphicsWithSameName = new List<GraphicInfo>();
				allGraphics[obj.Name] = graphicsWithSameName;
			}

			// Objects that sit in a folder are treated as symbols, and objects at the root as
			// pages.
			GraphicType type = (obj.FolderId != 0) ? GraphicType.Symbol : GraphicType.Page;
			int id;
			id = globalIdCount++;
			graphicsWithSameName.Add(new GraphicInfo(obj.Name, obj.Id, id, repository.Project, type, repository));
		}
	}

	/// <summary>
	/// Runs only once per instance. Each include slot adds exactly one list entry, even when it is
	/// null, so list positions match slot numbers and the last entry is the main project.
	/// </summary>
	void LoadRepositories() {
		if (!isLoaded) {
			GalaxyRepositoryFactory galaxyRepositoryFactory = new GalaxyRepositoryFactory();

			short pos;

			for (pos = 0; pos < CompilerGlobals._MaxIncl; pos++) {
				INCLTBL* pincl = (INCLTBL*) ((byte*)CompilerGlobals._InclTable + pos * sizeof(INCLTBL));
				// The call below and ValidateNavigationJson look up the master entry through
				// CmpUserDatabase. After the loop it points at the last slot, the main project.
				CompilerGlobals.CmpUserDatabase = (sbyte*)pincl;
				CompilerGlobals.LexSetPath(pincl->path);
				short masterIndex = CompilerGlobals.SymSearch(CompilerGlobals.hMasterSym, CompilerGlobals.CmpUserDatabase);
				string masterComputerPath = new string(CompilerGlobals._MasterTable[masterIndex].name);
				IGalaxyRepository galaxyRepository = galaxyRepositoryFactory.CreateRepository(new string(CompilerGlobals.CmpUserDatabase), masterComputerPath);
				galaxyRepositories.Add(galaxyRepository);
				if (galaxyRepository != null) {
					string displayFilesPath = Path.Combine(masterComputerPath, "GraphicsV2\\Web\\DisplayFiles");
					// The last slot is the main project. Its display folder receives the output
					// and also holds the metadata and navigation files. Other slots only provide
					// source folders.
					if (pos == CompilerGlobals._MaxIncl - 1) {
						mainDisplayFilePath = displayFilesPath;
						symbolsMetadataFile = Path.Combine(masterComputerPath, "GraphicsV2\\Web\\Symbols.metadata");
						navigationPath = Path.Combine(masterComputerPath, "GraphicsV2\\Web\\Navigation.json");
					} else {
						includeDisplayFilePaths.Add(displayFilesPath);
					}
				}
			}

			isLoaded = true;
		}
	}

	/// <summary>
	/// Checks that every page entry in the navigation menu refers to a known graphic that is a
	/// page. A missing file is an error only when the project has at least one page.
	/// </summary>
	void ValidateNavigationJson() {

		using (marshal_context ctx = new marshal_context()) {

			short masterIndex = CompilerGlobals.SymSearch(CompilerGlobals.hMasterSym, CompilerGlobals.CmpUserDatabase);
			string navigationPath = Path.Combine(new string(CompilerGlobals._MasterTable[masterIndex].name), "GraphicsV2\\Web\\Navigation.json");

			if (!File.Exists(navigationPath)) {

				if (!ContainsAPage()) {
					// If the application doesn't contain a page, then it's a symbol library and no errors/warnings
					// are thrown if the Navigation.json file is missing.
					return;
				}
				else {
					RaiseCompileMessage(1047, string.Empty, string.Empty, navigationPath);
				}
			}
			else {
				MenuItem root = null;
				try {
					root = JsonConvert.DeserializeObject<MenuItem>(File.ReadAllText(navigationPath));
				}
				catch (IOException) { }
				catch (System.UnauthorizedAccessException) { }
				catch (JsonException) { }
				// A read failure, a JSON error and a file whose content deserializes to null all
				// give the same message.
				if (root == null) {
					RaiseCompileMessage(4003, navigationPath, null, navigationPath);
					return;
				}
				// Walks the menu breadth first. Type 1 entries are folders and are walked further,
				// types 2 and 4 are checked as graphics, and all other types are ignored.
				Queue<MenuItem> queue = new Queue<MenuItem>();
				queue.Enqueue(root);
				while (queue.Count > 0) {
					MenuItem menuItem = queue.Dequeue();

					foreach (MenuItem childMenuItem in menuItem.Children) {
						int status;
						switch (childMenuItem.Type) {
							case 1: {
								queue.Enqueue(childMenuItem);
								break;
							}
							case 2:
							case 4: {
								status = ValidateNavigationGraphic(childMenuItem.Name);
								if (status != 0) {
									RaiseCompileMessage(status, childMenuItem.Name, childMenuItem.Desc, navigationPath, childMenuItem.Id);
								}
								break;
							}
						}
					}
				}
			}
		}
	}

	void ValidatePageErrors(GraphicInfo graphic) {

		IReadOnlyCollection<string> warnings = graphic.Repository.GetWarnings(graphic.Id);
		foreach (string message in warnings) {
			RaiseCompileMessage(message, string.Empty, graphic.Name);
		}
	}

	/// <summary>
	/// Reports embedded symbols that cannot be resolved from this graphic's project or its
	/// includes. 2177 means the name exists only in a project outside the hierarchy, 1045 means it
	/// exists nowhere, and 2178 means it resolves only to pages.
	/// </summary>
	void ValidateEmbeddedSymbols(GraphicInfo graphic) {

		foreach (string referencedSymbolName in graphic.ReferencedSymbols) {

			List<GraphicInfo> referencedGraphics = GetGraphicsInHierarchy(graphic.Repository.Project, referencedSymbolName);
			if (referencedGraphics.Count == 0) {
				if (allGraphics.ContainsKey(referencedSymbolName)) {
					RaiseCompileMessage(2177, referencedSymbolName, graphic.Name, string.Empty, 0);
				}
				else {
					RaiseCompileMessage(1045, referencedSymbolName, graphic.Name, string.Empty, 0);
				}
			}
			else {
				bool hasPage = false;
				bool hasSymbol = false;
				GetGraphicTypes(referencedGraphics, ref hasPage, ref hasSymbol);
				if (hasPage && !hasSymbol) {
					RaiseCompileMessage(2178, referencedSymbolName, graphic.Name, string.Empty, 0);
				}
			}
		}
	}

	/// <summary>
	/// Deletes every .aadisp file in the main display folder whose name matches no known graphic.
	/// Files that cannot be deleted are skipped silently, so the compile still succeeds.
	/// </summary>
	void RemoveRedundantGraphics() {

		int i;
		FileInfo displayFile;
		FileInfo[] displayFiles = new DirectoryInfo(mainDisplayFilePath).GetFiles("*.aadisp");
		List<GraphicInfo> graphicsWithSameName = null;

		for (i = 0; i < displayFiles.Length; i++) {
			displayFile = displayFiles[i];
			graphicsWithSameName = null;
			if (!allGraphics.TryGetValue(Path.GetFileNameWithoutExtension(displayFile.Name), out graphicsWithSameName)) {
				try {
					displayFile.Delete();
				}
				catch (IOException) {
				}
				catch (System.UnauthorizedAccessException) {
				}
			}
		}
	}

	void UpdateAigWebServerConfig() {
		foreach (IGalaxyRepository galaxyRepository in galaxyRepositories) {
			if (galaxyRepository != null) {
				// Waits for each refresh in turn, so the refreshes run one after another and any
				// failure comes out of Wait.
				galaxyRepository.UpdateAIGWebServerConfig().Wait();
			}
		}
	}

	void DeleteHTMLCache() {
		// Only the main project's cache is cleared. That entry is the last one in the list and may
		// be null.
		IGalaxyRepository master = galaxyRepositories[galaxyRepositories.Count - 1];
		master?.DeleteHTMLCache();
	}

	/// <summary>
	/// Returns the graphics with this name that belong to the project itself or to a project it
	/// includes. The project must have an entry in includeProjects, or the indexer throws.
	/// </summary>
	List<GraphicInfo> GetGraphicsInHierarchy(string project, string symbol) {
		List<GraphicInfo> hierarchyGraphics = new List<GraphicInfo>();
		List<GraphicInfo> graphicsWithSameName = null;
		if (allGraphics.TryGetValue(symbol, out graphicsWithSameName)) {
			HashSet<string> projectIncludeMap = includeProjects[project];
			foreach (GraphicInfo graphic in graphicsWithSameName) {
				if (graphic.Project == project || projectIncludeMap.Contains(graphic.Project)) {
					hierarchyGraphics.Add(graphic);
				}
			}
		}
		return hierarchyGraphics;
	}

	static string SortProjects(string String1) {
		return String1;
	}

	bool ContainsAPage() {
		foreach (List<GraphicInfo> graphicsWithSameName in allGraphics.Values) {
			foreach (GraphicInfo graphic in graphicsWithSameName) {
				if (graphic.Type == GraphicType.Page) {
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Returns 0 when the name is valid, 1044 for an empty name, 1043 for an unknown name, and 2180
	/// when the name matches only symbols. Having at least one page with that name is enough to
	/// pass.
	/// </summary>
	int ValidateNavigationGraphic(string graphic) {

		List<GraphicInfo> graphicsWithSameName = null;

		if (string.IsNullOrEmpty(graphic)) {
			return 1044;
		}

		graphicsWithSameName = null;
		if (allGraphics.TryGetValue(graphic, out graphicsWithSameName)) {
			bool hasPage = false;
			bool hasSymbol = false;
			GetGraphicTypes(graphicsWithSameName, ref hasPage, ref hasSymbol);
			if (hasSymbol && !hasPage) {
				return 2180;
			}
			else {
				return 0;
			}
		}
		return 1043;
	}

	/// <summary>
	/// Only sets the flags and never clears them, so callers must start them as false.
	/// </summary>
	static void GetGraphicTypes(IEnumerable<GraphicInfo> graphics, ref bool hasPage, ref bool hasSymbol) {
		foreach (GraphicInfo graphic in graphics) {
			if (graphic.Type == GraphicType.Page) {
				hasPage = true;
			}
			if (graphic.Type == GraphicType.Symbol) {
				hasSymbol = true;
			}
		}
	}

	#endregion
}

internal class GraphicInfo {

	public string Name;
	public int Id;
	public int GlobalId;
	public string Project;
	public GraphicType Type;
	public IGalaxyRepository Repository;
	public List<string> ReferencedSymbols;

	public GraphicInfo(string name, int id, int globalId, string project, GraphicType type, IGalaxyRepository repository) {
		Name = name;
		Id = id;
		GlobalId = globalId;
		Project = project;
		Type = type;
		Repository = repository;
		// The symbol list is taken from the repository when the object is built, which costs one
		// repository call per graphic.
		ReferencedSymbols = new List<string>(repository.GetReferencedSymbols(id));
	}
}

internal class MenuItem { 
	public string Name;
	public string Desc;
	public int Type;
	public int Id;
	public readonly List<MenuItem> Children = new List<MenuItem>();
}

// The C++/CLI module support classes below repeat 020's; the build compiles 020's copy only.
#if !SHARED_MODULE_SUPPORT
namespace CrtImplementationDetails {

	[Serializable]
	internal class ModuleLoadException : System.Exception {
		public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

		public ModuleLoadException(string message, Exception innerException) : base(message, innerException) { }
		public ModuleLoadException(string message) : base(message) { }

		protected ModuleLoadException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
	// ModuleLoadException

	/// <summary>
	/// Provides an implementation of <see cref="System.Exception"/> that supports
	/// additional exceptions that contribute to the current exception.
	/// </summary>
	[Serializable]
	internal class ModuleLoadExceptionHandlerException : ModuleLoadException {
		/// <summary>
		/// The arguments are, in order, type, message, inner exception text and nested exception
		/// text.
		/// </summary>
		const string formatString = "\n{0}: {1}\n" + "--- Start of primary exception ---\n" + "{2}\n" + "--- End of primary exception ---\n" + "\n" + "--- Start of nested exception ---\n" + "{3}\n" + "--- End of nested exception ---\n";

		Exception nestedException;

		/// <summary>
		/// Restores the nested exception that GetObjectData stored under the same key.
		/// </summary>
		protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context) {
			NestedException = (Exception)info.GetValue("NestedException", typeof(Exception));
		}

		public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message,
			innerException) {
			NestedException = nestedException;
		}

		#region Properties

		/// <summary>
		/// Gets or sets the nested exception that contributes to this exception.
		/// </summary>
		/// <value>
		/// The nested exception that contributes to this exception.
		/// </value>
		public Exception NestedException {
			get { return nestedException; }
			set { nestedException = value; }
		}
		#endregion // Properties

		#region Public Methods

		/// <summary>
		/// Creates and returns a string representation of the current exception.
		/// </summary>
		/// <returns>
		/// A string representation of the current exception.
		/// </returns>
		/// <remarks>This expands the base implementation to include the details of the inner
		/// exception as well as the nested exception.</remarks>
		/// <overrides>
		/// <see cref = "System.Exception.ToString"/>
		/// </overrides>
		public override string ToString() {

			string innerExceptionString = InnerException == null ? string.Empty : InnerException.ToString();
			string nestedExceptionString = NestedException == null ? string.Empty : NestedException.ToString();

			object[] args = {GetType(), Message ?? string.Empty, innerExceptionString ?? string.Empty, nestedExceptionString ?? string.Empty};

			return string.Format(formatString, args);
		}

		[SecurityCritical]
		public override void GetObjectData(SerializationInfo info, StreamingContext context) {
			base.GetObjectData(info, context);

			info.AddValue("NestedException", NestedException, typeof(Exception));
		}
		#endregion
	}
	// ModuleLoadExceptionHandlerException

	internal class ModuleUninitializer : Stack
	{
		static Object _lock = new Object();

		[System.Security.SecurityCritical]
		static ModuleUninitializer() {
			_ModuleUninitializer = new ModuleUninitializer();
		}

		[System.Security.SecuritySafeCritical]
		ModuleUninitializer() {
			// Register singleton to be Uninitialized when the domain unloads
			// and the process exits.
			EventHandler singletonDomainUnload = new EventHandler(SingletonDomainUnload);
			AppDomain.CurrentDomain.DomainUnload += singletonDomainUnload;
			AppDomain.CurrentDomain.ProcessExit += singletonDomainUnload;
		}

		[System.Security.SecuritySafeCritical]
		internal void AddHandler(EventHandler handler) {
			Monitor.Enter(_lock);
			try {
				// Prepares the handler ahead of time so it can run during unload without being
				// compiled then.
				RuntimeHelpers.PrepareDelegate(handler);
				Push(handler);
			}
			finally {
				Monitor.Exit(_lock);
			}
		}

		[System.Security.SecurityCritical]
		[System.Runtime.ConstrainedExecution.PrePrepareMethod]
		void SingletonDomainUnload(Object source, EventArgs arguments) {
			// Handlers run newest first because a Stack is used, and they run under the same lock
			// as AddHandler.
			Monitor.Enter(_lock);
			try {
				foreach (EventHandler eventHandler in this) {
					eventHandler(source, arguments);
				}
			}
			finally {
				Monitor.Exit(_lock);
			}
		}

		internal static ModuleUninitializer _ModuleUninitializer;
	}
	// ModuleUninitializer
}
#endif
