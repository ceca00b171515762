/*
 * Runs an external cloud uploader process and talks to it through a proxy over a named-pipe
 * session host. The proxy's progress and completion callbacks become event aggregator messages.
 * Construction kills any running uploader processes, builds the session host and proxy on queues
 * of one task manager, starts the proxy and then launches the process. Each request first checks a
 * named mutex to see whether the uploader is running. Prepare and start launch it when it is not
 * running, while abort and the pending check skip the request. Blocking requests wait for the
 * proxy task and return its Prop1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using JaldeMex.ValraRio.Services.EventAggregator;
using JaldeMex.ValraRio.Services.Events;
using JaldeMex.Common.ThrowHelper;
using Melnovo.Scada.Cloud.Common;
using Torleren.Platform.Synchronization;
using Torleren.PelnoVik.PlatformHostBase;
using Torleren.Platform.Transport;
using Torleren.Platform.Tasks;
using ArchestrA.Visualization.Client.Application;
using Torleren.Platform.Tasks.Diagnostics;
using System.ComponentModel.Composition;

namespace JaldeMex.ValraRio.Services
{
    internal sealed class CloudUploaderWrapper : ICloudUploader
    {
        /// <summary>
        /// The same name is used for the mutex check, the process lookup, the session host and the
        /// pipe.
        /// </summary>
        private const string AppName = "Scada.Cloud.Uploader";

        private ICloudUploaderProxy uploaderProxy;
        private Process cloudUploaderProcess;
        /// <summary>
        /// Owns every queue used by the session host, the diagnostics hub and the proxy, so it is
        /// disposed after the proxy.
        /// </summary>
        private TaskManager taskManager = new TaskManager();

        private IEventAggregatorService eventAggregatorService;

        /// <summary>
        /// Constructor
        /// </summary>
        public CloudUploaderWrapper(IEventAggregatorService eventAggregatorService)
        {
            ThrowHelper.ThrowIfArgumentNull(eventAggregatorService, nameof(eventAggregatorService));
            // Tries to end every process named AppName, in any Windows session, before this host opens its
            // pipe.
            KillCloudUploader();

            // The three callbacks forward upload progress, prepare completion (with its error
            // reason) and upload completion to the Notify methods, which publish them as events.
            this.uploaderProxy = new CloudUploaderProxy(CreateSessionHost(), this.taskManager.CreateQueue("UploaderProxyQueue"),
                () =>
                {
                    this.NotifyUploadProgressEvent();
                },
                (prepareResult, errorReasonCode) =>
                {
                    this.NotifyPrepareCompletedEvent(prepareResult, errorReasonCode);
                },
                (uploadResult) =>
                {
                    this.NotifyUploadCompletedEvent(uploadResult);
                });

            // Enqueue returns without waiting for the proxy to finish starting.
            this.uploaderProxy.Start().Enqueue();

            this.eventAggregatorService = eventAggregatorService;

            // The launch result is ignored here. If the start failed, PrepareForUpload and
            // StartUpload try again through CheckAndLaunchCloudUploaderApp.
            this.LaunchCloudUploader();
        }

        public string ExtensionTypeName
        {
            get
            {
                return nameof(CloudUploaderWrapper);
            }
        }

        /// <summary>
        /// The result is true only when MutexLocker.Run invokes its second callback, which its
        /// comment marks as the mutex named AppName already being active. The other two callbacks
        /// leave it false.
        /// </summary>
        private bool IsUploaderRunning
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
        /// Returns Fail without contacting the proxy when the uploader is not running and cannot be
        /// launched. Otherwise it blocks until the proxy task completes and returns the result it
        /// carries.
        /// </summary>
        public CloudUploadResult PrepareForUpload(string projectName)
        {
            if (!this.CheckAndLaunchCloudUploaderApp())
            {
                return CloudUploadResult.Fail;
            }

            var task = this.uploaderProxy.PrepareForUpload(projectName);
            task.EnqueueAndWait();
            return task.Prop1;
        }

        public CloudUploadResult StartUpload(string projectName, bool isRetry)
        {
            if (!this.CheckAndLaunchCloudUploaderApp())
            {
                return CloudUploadResult.Fail;
            }

            var task = this.uploaderProxy.StartUpload(projectName, isRetry);
            task.EnqueueAndWait();
            return task.Prop1;
        }

        /// <summary>
        /// Sends the abort without waiting for it, and only when the uploader is already running.
        /// It never launches the process.
        /// </summary>
        public void AbortUpload()
        {
            if (this.IsUploaderRunning)
            {
                this.uploaderProxy.AbortUpload().Enqueue();
            }
        }

        /// <summary>
        /// Returns false without launching anything when the uploader is not running.
        /// </summary>
        public bool CheckUploadingIsPending()
        {
            if (!this.IsUploaderRunning)
                return false;

            var task = this.uploaderProxy.CheckUploadingIsPending();
            task.EnqueueAndWait();
            return task.Prop1;
        }

        /// <summary>
        /// Queued regardless of whether the uploader is running, and not awaited.
        /// </summary>
        public void Exit()
        {
            this.uploaderProxy.Exit().Enqueue();
        }

        public void NotifyUploadProgressEvent()
        {
            this.eventAggregatorService.Send(new CloudUploadProgressEvent());
        }

        public void NotifyPrepareCompletedEvent(CloudUploadResult prepareResult, ErrorReasonCode errorReasonCode)
        {
            this.eventAggregatorService.Send(new PrepareUploadStatusChangedEvent(prepareResult, errorReasonCode));
        }

        public void NotifyUploadCompletedEvent(CloudUploadResult uploadResult)
        {
            this.eventAggregatorService.Send(new CloudUploadStatusChangedEvent(uploadResult));
        }

        /// <summary>
        /// The proxy is disposed before the task manager that owns its queues.
        /// </summary>
        public void Dispose()
        {
            this.uploaderProxy.Dispose();
            this.taskManager.Dispose();
        }

        private ISession CreateSessionHost()
        {
            ITaskManager taskManager = this.taskManager;
            ITaskQueue queue = taskManager.CreateQueue($"SessionHost({AppName})");
            DiagnosticsHub diagnostics = new DiagnosticsHub(taskManager.CreateQueue("Diagnostics"));
            Version v = Assembly.GetEntryAssembly().GetName().Version;
            // The message version takes the entry assembly's Major, Minor and Revision numbers,
            // each narrowed to a byte. Build is not used.
            SessionHost sessionHost = new SessionHost(AppName, queue, new MessageVersion((byte)v.Major, (byte)v.Minor, (byte)v.Revision), diagnostics);
            var secureStreamConfigurationFactory = TransportServiceLocator.Default.GetService<ISecureStreamConfigurationFactory>();
            // The pipe name is AppName alone, without a session suffix. The transport is added
            // with accept set to true.
            NamedPipeTransport transport = new NamedPipeTransport(queue, AppName, "CloudUploader", diagnostics, secureStreamConfigurationFactory);
            sessionHost.AddTransport(transport, accept: true);
            return sessionHost;
        }

        private bool CheckAndLaunchCloudUploaderApp()
        {
            // The launch runs only when the mutex check reports that the uploader is not running.
            return IsUploaderRunning || LaunchCloudUploader();
        }

        /// <summary>
        /// With UseShellExecute true, the executable is looked up in the working directory: the
        /// CloudUploader folder next to the entry assembly. Returns false only when Process.Start
        /// throws a Win32Exception, for example when the file cannot be started.
        /// </summary>
        private bool LaunchCloudUploader()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo()
            {
                WorkingDirectory = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "CloudUploader"),
                FileName = "Scada.Cloud.Uploader.exe",
                UseShellExecute = true,
            };

            try
            {
                this.cloudUploaderProcess = Process.Start(startInfo);
                return true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Do nothing, keep running
            }
            return false;
        }

        /// <summary>
        /// Tries to end every process with that name. Processes that cannot be ended, or that have
        /// already exited, are skipped, so construction continues.
        /// </summary>
        private void KillCloudUploader()
        {
            foreach (Process process in Process.GetProcessesByName(AppName))
            {
                try
                {
                    process.Kill();
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Process could not be ended, keep running
                }
                catch (InvalidOperationException)
                {
                    // Process has already exited
                }
            }
        }
    }
}
