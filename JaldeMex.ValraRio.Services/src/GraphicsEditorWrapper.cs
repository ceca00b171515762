/*
 * Drives an external graphics editor process for the current Windows session through a proxy over
 * a named-pipe session host. The pipe name carries the session id. Construction kills this
 * session's running editor, starts the proxy and subscribes to active-project changes. The editor
 * itself is launched later, by OpenEditor or when the active project changes. Other requests check
 * a named mutex first and, when the editor is not running, return a neutral result without
 * launching it. Blocking requests wait for the proxy task and return its Prop1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using JaldeMex.ValraRio.Services.EventAggregator;
using JaldeMex.ValraRio.Services.Events;
using JaldeMex.Common.IniFile;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.Graphics.Common;
using Torleren.Platform.Synchronization;
using Torleren.PelnoVik.PlatformHostBase;
using Torleren.Platform.Transport;
using Torleren.Platform.Tasks;
using ArchestrA.Visualization.Client.Application;
using Torleren.Platform.Tasks.Diagnostics;
using System.ComponentModel.Composition;

namespace JaldeMex.ValraRio.Services
{
    internal sealed class GraphicsEditorWrapper : IGraphicsEditor
    {
        private const string AppName = "Scada.Graphics.Editor";

        private IGraphicsEditorProxy editorProxy;
        /// <summary>
        /// Its Path is passed to the editor on the command line at launch.
        /// </summary>
        private IIniFile iniFile;
        private Process graphicsEditorProcess;
        private TaskManager taskManager = new TaskManager();
        /// <summary>
        /// Captured once at construction. It scopes both the pipe name and the process kill to this
        /// Windows session.
        /// </summary>
        private int sessionId = Process.GetCurrentProcess().SessionId;
        private IEventAggregatorService eventAggregatorService;

        /// <summary>
        /// Constructor
        /// </summary>
        public GraphicsEditorWrapper(ITorlerenIniFileService torlerenIniFileService, IEventAggregatorService eventAggregatorService)
        {
            ThrowHelper.ThrowIfArgumentNull(torlerenIniFileService, nameof(torlerenIniFileService));
            ThrowHelper.ThrowIfArgumentNull(eventAggregatorService, nameof(eventAggregatorService));

            this.iniFile = torlerenIniFileService.IniFile;
            // Ends at most one editor process, the first one found in this session, before the
            // proxy's session host is created. Exceptions from Kill are not caught, so they leave
            // the constructor.
            KillGraphicsEditor();

            this.editorProxy = new GraphicsEditorProxy(this.CreateSessionHost(), this.taskManager.CreateQueue("EditorProxyQueue"));
            this.editorProxy.Start().Enqueue();

            // UI event registration
            this.eventAggregatorService = eventAggregatorService;
            // The handler may launch the editor, so a project change alone can start the process.
            this.eventAggregatorService.Register<ActiveProjectChangedEvent>(this, OnActiveProjectChanged);
        }

        public string ExtensionTypeName
        {
            get
            {
                return nameof(GraphicsEditorWrapper);
            }
        }

        /// <summary>
        /// True only when MutexLocker.Run takes its second callback, marked as the mutex named
        /// AppName already being active.
        /// </summary>
        private bool IsEditorRunning
        {
            get
            {
                bool isRunning = false;

                MutexLocker.Run(AppName,
                () =>
                {
                    // not active
                    isRunning = false;
                },
                () =>
                {
                    // already active
                    isRunning = true;
                },
                () =>
                {
                    //We can run.
                });

                return isRunning;
            }
        }

        /// <summary>
        /// When the editor is running, it is first granted permission to bring its window to the
        /// foreground. When it is not running and cannot be launched, Error is returned without
        /// contacting the proxy. Otherwise the call blocks on the open request.
        /// </summary>
        public OpenEditorResult OpenEditor(string projectName, string graphicName)
        {
            if (this.IsEditorRunning)
                this.AllowGraphicsEditorSetForeground();
            else if (!this.LaunchGraphicsEditor())
                return OpenEditorResult.Error;

            var task = this.editorProxy.OpenEditor(projectName, graphicName);
            task.EnqueueAndWait();
            return task.Prop1;
        }

        /// <summary>
        /// Rejects null or empty arguments. When the editor is not running, it returns false
        /// without asking the proxy.
        /// </summary>
        public bool IsEditorOpen(string project, string graphicName)
        {
            ThrowHelper.ThrowIfArgumentNullOrEmpty(project, nameof(project));
            ThrowHelper.ThrowIfArgumentNullOrEmpty(graphicName, nameof(graphicName));

            if (!this.IsEditorRunning)
                return false;

            var task = this.editorProxy.IsEditorOpen(project, graphicName);
            task.EnqueueAndWait();
            return task.Prop1;
        }

        /// <summary>
        /// Three overloads close editors by graphic names, by folder or for the whole project. Each
        /// one validates its arguments and returns silently when the editor is not running. The
        /// names array may be empty but not null.
        /// </summary>
        public void CloseEditors(string project, string[] graphicNames)
        {
            ThrowHelper.ThrowIfArgumentNullOrEmpty(project, nameof(project));
            ThrowHelper.ThrowIfArgumentNull(graphicNames, nameof(graphicNames));

            if (!this.IsEditorRunning)
                return;

            var task = this.editorProxy.CloseEditors(project, graphicNames);
            task.EnqueueAndWait();
        }

        public void CloseEditors(string project, string folderName)
        {
            ThrowHelper.ThrowIfArgumentNullOrEmpty(project, nameof(project));
            ThrowHelper.ThrowIfArgumentNullOrEmpty(folderName, nameof(folderName));

            if (!this.IsEditorRunning)
                return;

            var task = this.editorProxy.CloseEditors(project, folderName);
            task.EnqueueAndWait();
        }

        public void CloseEditors(string project)
        {
            ThrowHelper.ThrowIfArgumentNullOrEmpty(project, nameof(project));

            if (!this.IsEditorRunning)
                return;

            var task = this.editorProxy.CloseEditors(project);
            task.EnqueueAndWait();
        }

        /// <summary>
        /// Returns true when the editor is not running, since there is then nothing to save.
        /// Otherwise it returns the proxy's result.
        /// </summary>
        public bool SaveAll(string[] projects)
        {
            ThrowHelper.ThrowIfArgumentNull(projects, nameof(projects));

            if (!this.IsEditorRunning)
                return true;

            var task = this.editorProxy.SaveAll(projects);
            task.EnqueueAndWait();
            return task.Prop1;
        }

        public void NotifyProjectRemoved(string project)
        {
            ThrowHelper.ThrowIfArgumentNullOrEmpty(project, nameof(project));

            if (!this.IsEditorRunning)
                return;

            var task = this.editorProxy.NotifyProjectRemoved(project);
            task.EnqueueAndWait();
        }

        /// <summary>
        /// An empty array is returned when the editor is not running. Otherwise the call blocks and
        /// returns the names the proxy reports.
        /// </summary>
        public string[] GetDirtyEditors(string[] projects)
        {
            ThrowHelper.ThrowIfArgumentNull(projects, nameof(projects));

            if (!this.IsEditorRunning)
                return Array.Empty<string>();

            var task = this.editorProxy.GetDirtyEditors(projects);
            task.EnqueueAndWait();
            return task.Prop1;
        }

        /// <summary>
        /// Queued without waiting, and only when the editor is already running.
        /// </summary>
        public void AllowNewEditors()
        {
            if (!this.IsEditorRunning)
                return;

            var task = this.editorProxy.AllowNewEditors();
            task.Enqueue();
        }

        /// <summary>
        /// Passes the start flag through to the running editor without waiting. The call is skipped
        /// when the editor is not running.
        /// </summary>
        public void NotifyDbfImport(bool start)
        {
            if (!this.IsEditorRunning)
                return;

            this.editorProxy.NotifyDbfImport(start).Enqueue();
        }

        /// <summary>
        /// Queued whether or not the editor is running, and not awaited.
        /// </summary>
        public void Exit()
        {
            this.editorProxy.Exit().Enqueue();
        }

        /// <summary>
        /// The event is unregistered first, so OnActiveProjectChanged cannot queue work on a proxy
        /// that is being disposed. The task manager goes last because it owns the proxy's queues.
        /// </summary>
        public void Dispose()
        {
            this.eventAggregatorService.Unregister<ActiveProjectChangedEvent>(this, OnActiveProjectChanged);
            this.editorProxy.Dispose();
            this.taskManager.Dispose();
        }

        private ISession CreateSessionHost()
        {
            ITaskManager taskManager = this.taskManager;
            ITaskQueue queue = taskManager.CreateQueue($"SessionHost({AppName})");
            DiagnosticsHub diagnostics = new DiagnosticsHub(taskManager.CreateQueue("Diagnostics"));
            Version v = Assembly.GetEntryAssembly().GetName().Version;
            SessionHost sessionHost = new SessionHost(AppName, queue, new MessageVersion((byte)v.Major, (byte)v.Minor, (byte)v.Revision), diagnostics);
            var secureStreamConfigurationFactory = TransportServiceLocator.Default.GetService<ISecureStreamConfigurationFactory>();
            // The pipe name joins AppName and the session id, so in session 2 it is
            // "Scada.Graphics.Editor.2". Editors in different sessions each reach their own host.
            NamedPipeTransport transport = new NamedPipeTransport(queue, $"{AppName}.{this.sessionId}", "GraphicsEditor", diagnostics, secureStreamConfigurationFactory);
            sessionHost.AddTransport(transport, accept: true);
            return sessionHost;
        }

        /// <summary>
        /// Reuses the stored process while it is alive. Otherwise it picks the first process with
        /// the editor's name, in any session. AllowSetForegroundWindow then lets that process bring
        /// its window to the front.
        /// </summary>
        private void AllowGraphicsEditorSetForeground()
        {
            if (this.graphicsEditorProcess == null || this.graphicsEditorProcess.HasExited)
            {
                this.graphicsEditorProcess = Process.GetProcessesByName(AppName).FirstOrDefault();
            }

            if (this.graphicsEditorProcess != null)
            {
                NativeMethods.AllowSetForegroundWindow((UInt32)this.graphicsEditorProcess.Id);
            }
        }

        /// <summary>
        /// The INI path is passed as -I followed by the quoted path: D:\Data\app.ini becomes
        /// -I"D:\Data\app.ini". Returns false only when Process.Start throws a Win32Exception.
        /// </summary>
        private bool LaunchGraphicsEditor()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo()
            {
                WorkingDirectory = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "GraphicsEditor"),
                FileName = "Scada.Graphics.Editor.exe",
                Arguments = "-I\"" + this.iniFile.Path + "\"",
                UseShellExecute = true,
            };

            try
            {
                this.graphicsEditorProcess = Process.Start(startInfo);
                return true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Do nothing, keep running
            }
            return false;
        }

        /// <summary>
        /// Unlike the cloud uploader's kill loop, this one matches only this session and stops
        /// after the first kill.
        /// </summary>
        private void KillGraphicsEditor()
        {
            foreach (Process process in Process.GetProcessesByName(AppName))
            {
                if (process.SessionId == this.sessionId)
                {
                    process.Kill();
                    break;
                }
            }
        }


        /// <summary>
        /// A null project is ignored. Otherwise the editor is launched if needed, with the launch
        /// result ignored. The PROJECTNAME field is then sent to the proxy without waiting.
        /// </summary>
        private void OnActiveProjectChanged(ActiveProjectChangedEvent args)
        {
            if (args.Project != null)
            {

                if (!this.IsEditorRunning)
                {
                    this.LaunchGraphicsEditor();
                }

                string projectName = args.Project["PROJECTNAME"].Value.ToString();
                this.editorProxy.NotifyActiveProjectChanged(projectName).Enqueue();
            }
        }

    }
}
