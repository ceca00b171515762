/*
 * Starts the editor process. Main registers folders for assembly probing, then Run works inside
 * MutexLocker.Run keyed by the app name: it needs a security model, falls back to English for
 * unsupported languages, and builds the services. With the upgrade switch it upgrades the named
 * file and returns. Otherwise it wires a command listener to a session host with a named pipe
 * transport, pumps a message loop until the application exits, and then stops the listener.
 */
namespace JaldeMex.Graphics.Editor
    {
    using System;
    using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
    using System.Reflection;
using System.Text;
    using System.Threading;
    using System.Windows;
    using Browser;
using Torleren.Platform.Tasks;
using Torleren.Platform.Tasks.Diagnostics;
using Torleren.Platform.Transport;
using JaldeMex.Common.TorlerenRegistry;
using JaldeMex.Common.CommandLine;
    using JaldeMex.Common.DialogService;
    using JaldeMex.Common.FileWatcher;
    using JaldeMex.Common.IniFile;
    using JaldeMex.Common.Language;
    using JaldeMex.Common.RequestQueue;
    using JaldeMex.Common.Util;
using FrmModel.Reader;
    using Graphics.Analyzer;
    using Graphics.Common;
using Torleren.Platform.Synchronization;
    using SCADASystem;
using Torleren.PelnoVik.PlatformHostBase;
using System.Xml.Linq;

public class Program
    {
    /// <summary>
    /// Names the switch for the ini file path; without it the path comes from the registry for
    /// Constants.Version.
    /// </summary>
    const string IniSwitch = "I";
    /// <summary>
    /// Names the switch for a file to upgrade; when it is present, Run upgrades that file and
    /// returns without showing the UI.
    /// </summary>
    const string UpgradeSwitch = "U";
    const string AppName = "Scada.Graphics.Editor";
    /// <summary>
    /// These are two-letter ISO language codes, compared ignoring case; any other current culture
    /// is replaced by English in Run.
    /// </summary>
    static readonly ICollection<string> supportedLanguages = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "en",
            "de",
            "fr",
            "ja",
            "zh"
        };
        /// <summary>
        /// Holds the folders OnAssemblyResolve probes, in order; Main fills them once, before it
        /// registers the resolver.
        /// </summary>
        static readonly IList<string> searchPaths = new List<string>();

        [STAThread]
        public static void Main()
        {
            // This goes two directory levels up from the entry assembly, so for X\Bin\Editor.exe
            // it gives X.
            var appFolder = Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));

            searchPaths.Add(appFolder);
            searchPaths.Add(Path.Combine(appFolder, "Services"));
            searchPaths.Add(Path.GetDirectoryName(appFolder));
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
            new Program().Run();
        }

        static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
        var fullName = args.Name;
        // Only the simple name before the first comma is kept, so "Foo, Culture=neutral" probes
        // for Foo.dll and any version or key is ignored.
        var index = fullName.IndexOf(",", StringComparison.OrdinalIgnoreCase);
        if (index != -1)
        {
            fullName = fullName.Substring(0, index);
        }
        // The first folder that holds a matching file wins; returning null leaves the load failure
        // to the runtime.
        foreach (var folder in searchPaths)
        {
            var path = Path.Combine(folder, fullName + ".dll");
                if (File.Exists(path))
                {
                    return Assembly.LoadFrom(path);
                }
            }

            return null;
        }

        static SCADASystem.ISystem CreateScadaSystem(IServiceProvider serviceProvider)
        {
            var iniFile = serviceProvider.GetService<ITorlerenIniFile>();
            Encoding encoding;
            try
            {
                // Reads torleren.frm with the UI culture's ANSI code page, falling back to the
                // system default when that code page is unknown or unsupported.
                encoding = Encoding.GetEncoding(Thread.CurrentThread.CurrentUICulture.TextInfo.ANSICodePage);
            }
            catch (ArgumentException)
            {
                encoding = Encoding.Default;
            }
            catch (NotSupportedException)
            {
                encoding = Encoding.Default;
            }

            IEnumerable<IEntityDefinition> commonDefinitions;
            // Entity definitions come from the .frm file in the bin directory, combined with an
            // XML extensions file and an XSD path from the same directory; the reader is disposed
            // once the definitions exist.
            using (var reader = new FrmReader(Path.Combine(iniFile.BinDirectory, "torleren.frm"), encoding))
            {
                commonDefinitions = new TorlerenRepositoryDefinitionFactory(
                        reader,
                        XDocument.Load(Path.Combine(iniFile.BinDirectory, "TorlerenFrmExtensions.xml")),
                        Path.Combine(iniFile.BinDirectory, "TorlerenFrmExtensions.xsd"))
                    .CreateEntityDefinitions();
            }

            // Only an AnsiToOem value of exactly "1" in the CtEdit section selects the OEM code
            // page; the default "0" or any other text selects ANSI.
            var encodingString = iniFile.IniFile.GetString("CtEdit", "AnsiToOem", "0");
            var encodingHelper = new EncodingHelper();

            var encodingType = string.CompareOrdinal(encodingString, "1") == 0
                ? CodePageType.OemCodePage
                : CodePageType.AnsiCodePage;
            
            var tagEncoding = encodingHelper.GetEncodingForSystemLocale(encodingType);

            // IFileWatcherFactory is read here, so it must be registered before this call.
            return SystemFactory.CreateSystem(
                    iniFile.UserDirectory,
                    commonDefinitions,
                    iniFile.BinDirectory,
                    iniFile.ConfigDirectory,
                    tagEncoding,
                    serviceProvider.GetService<IFileWatcherFactory>());
        }

        private static ISessionListener CreateSessionListener(ITaskManager taskManager, ISecureStreamConfigurationFactory securityFactory)
        {
            var sessionQueue = taskManager.CreateQueue("SessionHostListener(" + AppName + ")");
            var diagnosticsHub = new DiagnosticsHub(taskManager.CreateQueue("Diagnostics"));
            // The major, minor and revision numbers are cast to bytes, so a part above 255 wraps
            // (256 becomes 0); the build number is not used.
            var currentVersion = Assembly.GetEntryAssembly().GetName().Version;
            var sessionListener = new SessionHostListener(AppName, sessionQueue, taskManager, new MessageVersion(
                (byte)currentVersion.Major, 
                (byte)currentVersion.Minor, 
                (byte)currentVersion.Revision), diagnosticsHub);

            var namedPipeQueue = taskManager.CreateQueue("NamedPipeListener(" + AppName + ")");
            
            // The pipe name carries the session id, e.g. Scada.Graphics.Editor.1 in session 1, so
            // editors in different desktop sessions listen on separate pipes.
            var namedPipeListener =
                new NamedPipeListener(
                    namedPipeQueue, 
                    string.Format("{0}.{1}", AppName, Process.GetCurrentProcess().SessionId),
                    "GraphicsEditor", 
                    false, 
                    diagnosticsHub, 
                    securityFactory);

            sessionListener.AddTransportListener(namedPipeListener);

            return sessionListener;
        }

        /// <summary>
        /// Order matters: the ini file and the file watcher factory must be registered before
        /// CreateScadaSystem, and the system before the repository factory that receives it.
        /// </summary>
        static ServiceProvider InitServices()
        {
            var serviceProvider = new ServiceProvider();
            var commandLine = new CommandLine();
            var iniPath = commandLine.GetValue(IniSwitch) ?? TorlerenRegistry.GetIniPath(Constants.Version);
            var iniFile = new TorlerenIniFile(iniPath);
            // A missing, unreadable or invalid ini file stops startup with an exception before any
            // other service is built.
            if (iniFile.IniNotFound || iniFile.InvalidPermissionsTorlerenIni || iniFile.InvalidInifile)
            {
                throw new InvalidOperationException("Torleren.ini file not found or not valid");
            }
            serviceProvider.Add<ITorlerenIniFile>(iniFile);
            serviceProvider.Add<IFileWatcherFactory>(new FileWatcherFactory(new FolderWatcherStore()));
            var system = CreateScadaSystem(serviceProvider);
            serviceProvider.Add(system);
            serviceProvider.Add<IGalaxyRepositoryFactory>(new GalaxyRepositoryFactory(system, new EditorGalaxyConfigFactory(serviceProvider)));
            serviceProvider.Add<IEditorFactory>(new EditorFactory());
            serviceProvider.Add<IEditorManager>(new EditorManager(serviceProvider));
            serviceProvider.Add<IParentWindowProvider>(new ParentWindowProvider());
            serviceProvider.Add<IHelpProvider>(new HelpProvider(serviceProvider));
            serviceProvider.Add<IDialogService>(DialogServiceFactory.Create());
            serviceProvider.Add<IBrowserViewModelFactory>(new BrowserViewModelFactory());
            serviceProvider.Add<IActiveProjectManager>(new ActiveProjectManager(serviceProvider));
            serviceProvider.Add<ILibraryGraphFactory>(LibraryGraphFactory.Instance);
            serviceProvider.Add<IThumbnailUpdater>(new ThumbnailUpdater(serviceProvider));
            serviceProvider.Add<IDataAccessCache>(new DataAccessCache(serviceProvider));
            serviceProvider.Add((IRequestQueueManager)RequestQueueManager.Instance);
            serviceProvider.Add<ITagCacheProvider>(new TagCacheProvider(serviceProvider));
            serviceProvider.Add(commandLine);

            return serviceProvider;
        }

        void Run()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

            MutexLocker.Run(AppName, () =>
            {
                var securityFactory = TorlerenSecureStreamConfigurationFactory.Instance;
                {
                    // Without a security model, Run returns before building services or opening
                    // the listener.
                    if (securityFactory.SecurityModel == null)
                    {
                        return;
                    }
                    if (!supportedLanguages.Contains(System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName))
                    {
                        var culture = new System.Globalization.CultureInfo("en");
                        // Setting both the defaults for new threads and the current thread's
                        // cultures makes later threads use English too.
                        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
                        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
                        System.Globalization.CultureInfo.CurrentUICulture = culture;
                        System.Globalization.CultureInfo.CurrentCulture = culture;
                    }
                }


                using (var serviceProvider = InitServices())
                {
                    var commandLine = serviceProvider.GetService<CommandLine>();
                    var upgradeFile = commandLine.GetValue(UpgradeSwitch);
                    if (!string.IsNullOrEmpty(upgradeFile))
                    {
                        // Upgrade mode skips the task manager, the WPF app and the listener
                        // entirely.
                        serviceProvider.GetService<IEditorManager>().Upgrade(upgradeFile);
                        return;
                    }

                    using (var taskManager = new TaskManager())
                    {
                        var app = new App();
                        app.InitializeComponent();
                        ICommandListener commandListener = new CommandMessageListener(CreateSessionListener(taskManager, securityFactory), taskManager.CreateQueue("CommandListenerQueue"), new CommandDispatcher(serviceProvider));

                        // Starting the listener is deferred to the app's Startup event, after
                        // DispatcherHelper is initialized.
                        app.Startup += (s, e) =>
                        {
                            DispatcherHelper.Initialize();
                            commandListener.Start().Enqueue();
                        };
#pragma warning disable WPF0010 // Possible incorrect call to 'System.Windows.Threading.Dispatcher.Run()'. Assume 'Dispatcher.Run' was used, which is incorrect.
                        // Pumps a Windows Forms message loop on this STA thread until
                        // Application.Exit is called, for example by the handler in
                        // ParentWindowProvider.
                        System.Windows.Forms.Application.Run();
#pragma warning restore WPF0010 // Possible incorrect call to 'System.Windows.Threading.Dispatcher.Run()'.

                        // Waits for the listener to stop before the task manager and the services
                        // are disposed.
                        commandListener.Stop().EnqueueAndWait();
                    }
                }
            },
            () =>
            {
            });
        }
    }
}
