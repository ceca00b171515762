/*
 * Reads the runtime manager's settings from the Torleren INI parameters and the system
 * configuration, rewrites the command-line arguments handed on to Torleren, and works out which
 * Torleren processes and components should run. The constructor and ResetConfiguration do the
 * loading. ResetConfiguration parses the arguments, points DiskAid at the INI file, rebuilds the
 * SystemConfigurationWrapper, applies deployment and profile settings, refreshes logging and
 * access flags, and raises the change events. Most properties return fields cached by the last
 * reset, while DeployProject, DeployVersion, Compiled and Error read parameters on every call.
 * ProcessDetails is built lazily by merging processes found running on the machine with those in
 * the system configuration. Dispose stops the logger and releases the configuration wrapper.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Text;
using System.Diagnostics;
using Torleren.Platform.Logging;
using Torleren.PelnoVik.InterProcessComms;
using Torleren.PelnoVik.RuntimeConfiguration;
using JaldeMex.SCADA.ServerConfig;


namespace Torleren.PelnoVik.RuntimeManager
{
    // Contains all interaction logic for the Configuration
    public class TorlerenConfiguration : ITorlerenConfiguration, IDisposable
    {
        #region Constants and Fields

        /// <summary>
        /// Matched case-insensitively against an argument with its leading '-' or '/' removed, so
        /// "-hidden" and "/HIDDEN" both switch on hidden mode.
        /// </summary>
        private const string HIDDEN_MODE_OPTION = "hidden";

        //interface properties
        private string[] torlerenCommandLineArgs;
        /// <summary>
        /// Lazy cache behind ProcessDetails. A null value means the list is rebuilt on next access,
        /// and ResetConfiguration sets it to null whenever the configuration initialises.
        /// </summary>
        private List<TorlerenProcessDetails> processDetails;
        /// <summary>
        /// Holds the path from an /I argument during argument parsing, then the effective INI path
        /// reported by DiskAid. While a profile is applied it briefly holds the profile INI path
        /// before being restored.
        /// </summary>
        private string iniPath = "";
        private SystemConfigurationWrapper systemConfig;
        private string _binPath;
        private string _bin64Path;
        private string deploymentFolder = string.Empty;
        private string _projectPath;
        private string _lastSetupPath;
        private bool ignoreLastSetupPath;
        private string _configPath;
        private bool _multiProcess;
        private bool startAllProcesses = true;
        private bool startOpcDaProcess;
        private bool accessShutdown;
        private bool accessKernel;
        private bool accessCancel;
        private bool accessReload;
        private bool accessDumpKernel;
        private bool exitAfterShutdown;
        /// <summary>
        /// Number of seconds read from the INI file; any negative value makes AutoRestartTrigger
        /// return TimeSpan.MinValue.
        /// </summary>
        private int autoRestartTrigger;
        private int notRespondingRetries;
        private bool opcAutoStartByClient;
        private string startupPath;
        /// <summary>
        /// True until the end of the first ResetConfiguration, so the service-running check is done
        /// once per instance and its result is kept for later resets.
        /// </summary>
        private bool firstInitialisation = true;
        private bool initialised;
        private string[] runtimeManagerCmdLineArgs;
        private string runModeString;
        private bool runAsService;
        private bool deploymentEnabled;
        private bool allowWinShutdown;
        private bool isTrustedNetwork;

        //profile
        private bool profileInUse;
        private string profileName;

        //compiler
        private Version compilerVersion;

        /// <summary>
        /// Three-state cache: null until CanStartRuntime first asks DiskAid, after which the answer
        /// is reused for the life of the instance, across resets.
        /// </summary>
        private bool? canStartRuntime;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Stores the inputs that every reset works from, then loads with updateRunPath false so
        /// construction does not write the RUN path or copy settings into a profile INI.
        /// </summary>
        public TorlerenConfiguration(string[] runtimeManagerCmdLineArgs, string startupPath, string runModeString)
        {
            this.startupPath = startupPath;
            this.runtimeManagerCmdLineArgs = runtimeManagerCmdLineArgs;
            this.runModeString = runModeString;
            ResetConfiguration(false);
        }

        /// <summary>
        /// Dispose(false) releases nothing, so a finalized instance leaves the logger and
        /// configuration wrapper as they were and only writes the debug message.
        /// </summary>
        ~TorlerenConfiguration()
        {
            Dispose(false);

            string status = string.Format("Your code should explicitly call the {0} Dispose method to shut it down correctly.", ToString());
            Debug.WriteLine(status);
        }

        /// <summary>
        /// Disposing explicitly runs the clean-up branch of Dispose(bool), which stops the logger
        /// and disposes the system configuration wrapper.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            // Take the object off the finalization queue and prevent finalization code for this object from executing a second time.
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Event Handling

        /// <summary>
        /// Raised from ResetConfiguration only when a handler is attached and the value differs
        /// from the one seen before the reload; the project name and version comparisons ignore
        /// case.
        /// </summary>
        public event ProjectNameChangedEventHandler RunningProjectNameChanged;
        public event ProjectVersionChangedEventHandler RunningProjectVersionChanged;
        public event ProfileNameChangedEventHandler ProfileNameChanged;
        public event DeploymentEnabledChangedEventHandler DeploymentEnabledChanged;
        public event DeploymentFolderChangedEventHandler DeploymentFolderChanged;

        #endregion

        #region Public Properties

        public string INIPath
        {
            get { return iniPath; }
        }

        public bool AccessShutdown
        {
            get { return accessShutdown; }
        }

        public bool AccessKernel
        {
            get { return accessKernel; }
        }

        public bool AccessCancel
        {
            get { return accessCancel; }
        }

        public bool AccessReload
        {
            get { return accessReload; }
        }

        public bool AccessDumpKernel
        {
            get { return accessDumpKernel; }
        }

        public string BinPath
        {
            get { return _binPath; }
        }

        public string Bin64Path
        {
            get { return _bin64Path; }
        }

        public string ProjectPath
        {
            get { return _projectPath; }
        }

        /// <summary>
        /// Built from the deploy folder, then project, version and project again. For example,
        /// folder D:\Dep, project Plant and version 3 give D:\Dep\Plant\3\Plant. If any of the
        /// three parts is empty, the result is an empty string.
        /// </summary>
        public string DeployPath
        {
            get
            {
                if (string.IsNullOrEmpty(DeployFolder) || string.IsNullOrEmpty(DeployProject) || string.IsNullOrEmpty(DeployVersion))
                {
                    return string.Empty;
                }
                else
                {
                    return String.Format(@"{0}\{1}\{2}\{1}", DeployFolder, DeployProject, DeployVersion);
                }
            }
        }

        /// <summary>
        /// The getter returns the folder cached by the last ResetConfiguration, while the setter
        /// writes the CTEDIT DEPLOY parameter directly, so a new value is seen through this
        /// property only after the next reset.
        /// </summary>
        public string DeployFolder
        {
            get
            {
                return deploymentFolder;
            }

            set
            {
                TorlerenParameterWrapper.SetEnvStr("CTEDIT", "DEPLOY", value);
            }
        }

        /// <summary>
        /// Unlike DeployFolder, both accessors go straight to the DEPLOYMENT PROJECT parameter, so
        /// a set value is visible immediately and DeployPath reflects it at once.
        /// </summary>
        public string DeployProject
        {
            get
            {
                return TorlerenParameterWrapper.GetEnvStr("DEPLOYMENT", "PROJECT", "");
            }

            set
            {
                TorlerenParameterWrapper.SetEnvStr("DEPLOYMENT", "PROJECT", value);
            }
        }

        public string DeployVersion
        {
            get
            {
                return TorlerenParameterWrapper.GetEnvStr("DEPLOYMENT", "VERSION", "");
            }

            set
            {
                TorlerenParameterWrapper.SetEnvStr("DEPLOYMENT", "VERSION", value);
            }
        }

        public Version CompilerVersion
        {
            get { return compilerVersion ?? (compilerVersion = new Version(0, 0, 0, 0)); }
        }

        public bool DeploymentEnabled
        {
            get { return deploymentEnabled; }
        }

        public bool ExitAfterShutdown
        {
            get { return exitAfterShutdown; }
        }

        /// <summary>
        /// Reads the parameters live. With deployment enabled it needs all three parts of
        /// DeployPath; otherwise it needs a non-empty CTEDIT RUN path.
        /// </summary>
        public bool Compiled
        {
            get
            {
                if (TorlerenParameterWrapper.GetEnvBoolean("DEPLOYMENT", "ENABLED", false))
                    return !string.IsNullOrEmpty(DeployPath);
                else
                    return !string.IsNullOrEmpty(TorlerenParameterWrapper.GetEnvStr("CTEDIT", "RUN", ""));
            }
        }

        /// <summary>
        /// Takes the last backslash-separated segment of the project path. For example,
        /// D:\Dep\Plant\3\Plant gives Plant, and a path ending in a backslash gives an empty name.
        /// </summary>
        public string RunningProjectName
        {
            get
            {
                if (ProjectPath == null)
                {
                    return string.Empty;
                }

                var splitPath = ProjectPath.Split('\\');
                if (splitPath.Length == 0)
                {
                    return string.Empty;
                }

                return splitPath[splitPath.Length - 1];
            }
        }

        /// <summary>
        /// Only deployed projects carry a version. Taking the second-to-last segment of a
        /// DeployPath-shaped path such as D:\Dep\Plant\3\Plant gives 3.
        /// </summary>
        public string RunningProjectVersion
        {
            get
            {
                if (!DeploymentEnabled)
                {
                    return string.Empty;
                }

                if (ProjectPath == null)
                {
                    return string.Empty;
                }

                var splitPath = ProjectPath.Split('\\');
                if (splitPath.Length < 2)
                {
                    return string.Empty;
                }

                return splitPath[splitPath.Length - 2];
            }
        }

        public bool MultiProcess
        {
            get { return _multiProcess; }
        }

        public bool StartAllProcesses
        {
            get { return startAllProcesses; }
        }

        public bool StartOpcDaProcess
        {
            get { return startOpcDaProcess; }
        }

        /// <summary>
        /// A value of -1 gives TimeSpan.MinValue, 0 gives TimeSpan.Zero, and the default 3600 gives
        /// one hour.
        /// </summary>
        public TimeSpan AutoRestartTrigger
        {
            get
            {
                if (autoRestartTrigger < 0)
                {
                    return TimeSpan.MinValue;
                }

                return TimeSpan.FromSeconds(autoRestartTrigger);
            }
        }

        /// <summary>
        /// Only ever set to true, while parsing a hidden option; a later reset whose arguments lack
        /// the option leaves it as it was.
        /// </summary>
        public bool Hidden { get; private set; }

        public int NotRespondingRetries
        {
            get { return notRespondingRetries; }
        }

        public string[] TorlerenCommandLineArgs
        {
            get { return torlerenCommandLineArgs; }
        }

        public string[] RuntimeManagerCommandLineArgs
        {
            get { return runtimeManagerCmdLineArgs; }
            set { runtimeManagerCmdLineArgs = value; }
        }

        /// <summary>
        /// The first access after a reset scans the running processes and reads the configuration,
        /// which can be slow. Later accesses return the same list instance.
        /// </summary>
        public List<TorlerenProcessDetails> ProcessDetails
        {
            get
            {
                if (null == processDetails)
                {
                    processDetails = loadProcessInfo();
                }
                return processDetails;
            }
        }

        public bool AllowWinShutdown { get { return allowWinShutdown; } }

        public bool OpcAutoStartByClient { get { return opcAutoStartByClient; } }

        /// <summary>
        /// Stops at the first process of OpcDaServer type. Reading ProcessDetails here may trigger
        /// the lazy process load.
        /// </summary>
        public bool IsOpcDaServerConfigured
        {
            get
            {
                bool isOpcConfigured = false;
                foreach (TorlerenProcessDetails thisProcess in ProcessDetails)
                {
                    if (thisProcess.Type == TorlerenProcessType.OpcDaServer)
                    {
                        isOpcConfigured = true;
                        break;
                    }
                }

                return isOpcConfigured;
            }
        }

        /// <summary>
        /// Readable when no server password is needed at all, or when the current user can read the
        /// stored server credential.
        /// </summary>
        public bool IsAuthenticationPasswordReadable
        {
            get { return (false == IsServerPasswordNeeded) || (ServerConfig.CanCurrentUserReadServerCredential()); }
        }

        /// <summary>
        /// Only the success of the credential lookup matters; the two secure strings it returns are
        /// discarded.
        /// </summary>
        public bool IsAuthenticationPasswordSet
        {
            get
            {
                if (IsServerPasswordNeeded)
                {
                    System.Security.SecureString unused1, unused2;
                    return ServerConfig.GetDefaultServerCredential(out unused1, out unused2);
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Treated as executed when the check is switched off or deployment is enabled. Otherwise
        /// the project path and the last setup path must both be non-empty and name the same
        /// directory.
        /// </summary>
        public bool IsRunProjectSetupExecuted
        {
            get
            {
                if (ignoreLastSetupPath)
                {
                    return true;
                }

                if (DeploymentEnabled)
                {
                    return true;
                }

                // Appending a backslash before GetDirectoryName strips any trailing separator, so
                // C:\Proj and C:\Proj\ both become C:\Proj and compare as equal.
                var projectPathDirectoryName = Path.GetDirectoryName(_projectPath + @"\");
                var lastSetupPathDirectoryName = Path.GetDirectoryName(_lastSetupPath + @"\");

                return projectPathDirectoryName != null && projectPathDirectoryName.Length > 0 && lastSetupPathDirectoryName != null && lastSetupPathDirectoryName.Length > 0 && projectPathDirectoryName.Equals(lastSetupPathDirectoryName, StringComparison.CurrentCultureIgnoreCase);
            }
        }

        public bool Initialised
        {
            get { return initialised; }
        }

        public bool RunAsService
        {
            get { return runAsService; }
        }

        /// <summary>
        /// The setter writes the RuntimeManager Profile parameter, but the getter returns the name
        /// cached by the last reset, so the new profile takes effect only after ResetConfiguration.
        /// </summary>
        public string ProfileName
        {
            get { return profileName; }
            set { TorlerenParameterWrapper.SetEnvStr("RuntimeManager", "Profile", value); }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins: runtime not startable, then
        /// configuration not initialised, then a named profile that was not applied, then a COPY
        /// path set while deployment is enabled.
        /// </summary>
        public StartResult Error
        {
            get
            {
                if (!CanStartRuntime)
                    return StartResult.Failed_CannotStartRuntime;

                if (!Initialised)
                    return StartResult.Failed_NoProjectSelected;

                if (!string.IsNullOrEmpty(profileName) && !profileInUse)
                    return StartResult.Failed_ProfileNotFound;

                // Reads the deployment flag live instead of using the cached deploymentEnabled
                // field, so a parameter change since the last reset is taken into account.
                if (TorlerenParameterWrapper.GetEnvBoolean("Deployment", "Enabled", false))
                {
                    if (!string.IsNullOrEmpty(TorlerenParameterWrapper.GetEnvStr("CtEdit", "COPY", "")))
                        return StartResult.Failed_RunCopyConflictWithDeployment;
                }

                return StartResult.Success;
            }
        }

        /// <summary>
        /// The DiskAid check runs only once; after that the cached answer is returned even if
        /// conditions change.
        /// </summary>
        public bool CanStartRuntime
        {
            get
            {
                if (canStartRuntime == null)
                {
                    canStartRuntime = DiskAid.CanStartRunTime(string.Empty);
                }

                return canStartRuntime.Value;
            }
        }

        /// <summary>
        /// True on a trusted network or when any server-type component is configured. The second
        /// test reads ProcessDetails, so it can trigger a process scan.
        /// </summary>
        private bool IsServerPasswordNeeded { get { return isTrustedNetwork || isTorlerenServersConfigured(); } }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Checks if the configuration has changed by comparing the saved configuration in ProcessInfo with the running configuration
        /// </summary>
        /// <returns>boolean wether the configuration has changed</returns>
        public virtual bool HasConfigurationChanged()
        {
            // ProcessDetails is the cached list, which after a merge is the configuration list as
            // it was loaded. The configuration is then read again and compared against it.
            List<TorlerenProcessDetails> currentConfigurationProcess = ProcessDetails;
            List<TorlerenProcessDetails> systemProcesses = loadProcessInfoFromConfiguration();

            // Reports a change when any cached process has no matching entry in the freshly read
            // configuration; extra new entries in the configuration alone do not count as a
            // change.
            return !isSubsetOfAllProcessList(currentConfigurationProcess, systemProcesses);
        }

        /// <summary>
        /// Checks if the project has Changed
        /// </summary>
        /// <param name="projectPath">optional - the project path to compare; the current project path is used when empty</param>
        public bool HasProjectChanged(string projectPath = "")
        {
            // When no path is given, the current project path is used, with null treated as an
            // empty string.
            if (string.IsNullOrEmpty(projectPath))
            {
                projectPath = string.IsNullOrEmpty(ProjectPath) ? string.Empty : ProjectPath;
            }

            // Deployment is read live from the parameters. With deployment on, either a different
            // deploy path or a differing Profile parameter counts as a change; otherwise only the
            // CTEDIT RUN path is compared. All comparisons ignore case.
            if (TorlerenParameterWrapper.GetEnvBoolean("DEPLOYMENT", "ENABLED", false))
            {
                return String.Compare(projectPath, DeployPath, StringComparison.OrdinalIgnoreCase) != 0 || String.Compare(TorlerenParameterWrapper.GetEnvStr("RUNTIMEMANAGER", "Profile", ""), ProfileName, StringComparison.OrdinalIgnoreCase) != 0;
            }
            else
            {
                return String.Compare(projectPath, TorlerenParameterWrapper.GetEnvStr("CTEDIT", "RUN", ""), StringComparison.OrdinalIgnoreCase) != 0;
            }
        }

        /// <summary>
        /// Reloads everything from the original runtime manager arguments and the INI parameters.
        /// When updateRunPath is true, it also writes the deploy path to CTEDIT RUN and copies the
        /// current settings into a profile INI.
        /// </summary>
        public void ResetConfiguration(bool updateRunPath)
        {
            bool isOpcCommandLineOption = false;
            var iniCmdLineArgIdx = -1;
            // These flags start from their defaults on each reset, so an -N or -O seen in an
            // earlier call does not carry over.
            startAllProcesses = true;
            startOpcDaProcess = false;

            if (systemConfig != null)
            {
                systemConfig.Dispose();
                systemConfig = null;
            }

            // Works on a fresh copy of the caller's arguments, so arguments appended by a previous
            // reset (/I, -p, -v) do not pile up across calls.
            torlerenCommandLineArgs = runtimeManagerCmdLineArgs == null ? new string[] { } : (string[])runtimeManagerCmdLineArgs.Clone();

            for (int i = 0; i < torlerenCommandLineArgs.Length; ++i)
            {
                string cmdLineArg = torlerenCommandLineArgs[i].Trim();

                // An argument must be longer than one character and start with '-' or '/' before
                // its remainder is compared with the hidden option. A matching argument is blanked
                // so it is not passed on.
                if ((cmdLineArg.Length > 1) && IsOptionPrefix(cmdLineArg[0]) && (0 == string.Compare(HIDDEN_MODE_OPTION, cmdLineArg.Substring(1), StringComparison.InvariantCultureIgnoreCase)))
                {
                    // Remove Hidden Option from list of Command Line Options and save
                    // to the interface variable.

                    torlerenCommandLineArgs[i] = string.Empty;
                    Hidden = true;
                }
                else
                {
                    // The /I branch has no continue, so the INI argument also falls through to the
                    // later checks and to quoting.
                    if ((cmdLineArg.Length > 3) && IsOptionPrefix(cmdLineArg[0]) && (cmdLineArg[1] == 'i' || cmdLineArg[1] == 'I'))
                    {
                        // Splitting on the quote mark handles both forms. For example, /I"C:\a
                        // b.ini" splits into an empty string, C:\a b.ini and an empty string, so
                        // element 1 is taken; /IC:\x.ini gives one element, which is taken whole.
                        var iniArg = cmdLineArg.Substring(2).Split('"');
                        iniPath = iniArg.Length > 1 ? iniArg[1] : iniArg[0];
                        iniCmdLineArgIdx = i;
                    }

                    // Only the second character is tested, so any option whose name starts with N
                    // blanks the argument and stops the automatic start of all processes.
                    if ((cmdLineArg.Length > 1) && IsOptionPrefix(cmdLineArg[0]) && (cmdLineArg[1] == 'N' || cmdLineArg[1] == 'n'))
                    {
                        torlerenCommandLineArgs[i] = string.Empty;
                        startAllProcesses = false;
                        continue;
                    }

                    // Unlike -N, the -O argument is left in the forwarded list unchanged. Its
                    // effect on the OPC DA start is decided after the INI has been read.
                    if ((cmdLineArg.Length > 1) && IsOptionPrefix(cmdLineArg[0]) && (cmdLineArg[1] == 'O' || cmdLineArg[1] == 'o'))
                    {
                        isOpcCommandLineOption = true;
                        startAllProcesses = false;
                        continue;
                    }

                    string fixupArg = fixupParameter(cmdLineArg);
                    torlerenCommandLineArgs[i] = fixupArg;
                    // The quoted form is also written back into the caller's array. Quoting a
                    // value that is already quoted leaves it unchanged, so later resets produce
                    // the same result.
                    runtimeManagerCmdLineArgs[i] = fixupArg;
                }
            }

            // iniPath keeps its value from earlier calls. Once a previous reset has stored the
            // effective path, this branch re-applies it even without an /I argument.
            if (0 < iniPath.Length)
            {
                DiskAid.InvalidateTorlerenIniFile();
                DiskAid.SetTorlerenIniFilePathEx(iniPath, !updateRunPath);
            }

            DiskAid.ValidateTorlerenIniFileEx(!updateRunPath);

            // The buffer's capacity of 260 characters is passed to DiskAid as the maximum length
            // it may write.
            var logFolder = new StringBuilder(260);

            DiskAid.GetTorlerenLogFolder(logFolder, logFolder.Capacity);

            // Published as AppDomain data so that other code in the process can read the log
            // folder and run mode.
            AppDomain.CurrentDomain.SetData("TorlerenLog", logFolder.ToString());
            AppDomain.CurrentDomain.SetData("RunModeString", runModeString);

            var iniFilePathStr = new StringBuilder(260);
            DiskAid.GetTorlerenIniFilePath(iniFilePathStr, iniFilePathStr.Capacity);
            iniPath = iniFilePathStr.ToString();
            systemConfig = new SystemConfigurationWrapper(iniFilePathStr.ToString(), string.Empty);
            initialised = systemConfig.Initialise();

            // Both previous values are captured before being overwritten, so the
            // DeploymentEnabledChanged and DeploymentFolderChanged events near the end fire only
            // on a real change.
            bool prevDeploymentEnabled = DeploymentEnabled;
            deploymentEnabled = TorlerenParameterWrapper.GetEnvBoolean("DEPLOYMENT", "ENABLED", false);

            string prevDeployFolder = DeployFolder;
            deploymentFolder = TorlerenParameterWrapper.GetEnvStr("CTEDIT", "DEPLOY", "");

            // After RUN is pointed at the deployed project, the configuration wrapper is created
            // again and initialised, replacing the one built just above.
            if (DeploymentEnabled && updateRunPath)
            {
                TorlerenParameterWrapper.SetEnvStr("CTEDIT", "RUN", DeployPath);

                if (systemConfig != null)
                {
                    systemConfig.Dispose();
                    systemConfig = null;
                }

                systemConfig = new SystemConfigurationWrapper(iniFilePathStr.ToString(), string.Empty);
                initialised = systemConfig.Initialise();
            }

            // Remembers the base INI path so that it can be restored after a profile INI has been
            // used for reading settings.
            var prevIniPath = iniPath;
            profileInUse = false;
            // These values come from the base INI before any profile switch. With updateRunPath
            // set they are copied into the profile INI, so the profile inherits the same paths and
            // users.
            var copyPath = TorlerenParameterWrapper.GetEnvStr("CTEDIT", "DATA", ""); // like GetTorlerenDataPath
            var logPath = TorlerenParameterWrapper.GetEnvStr("CTEDIT", "LOGS", ""); // like GetTorlerenLogPath
            // With deployment enabled the copy folder is taken as empty, so applying a profile
            // also clears COPY in the profile INI.
            var copyFolder = DeploymentEnabled ? string.Empty : TorlerenParameterWrapper.GetEnvStr("CTEDIT", "COPY", ""); // like GetTorlerenCopyFolder 
            _configPath = TorlerenParameterWrapper.GetEnvStr("CTEDIT", "CONFIG", ""); // like GetTorlerenConfigPath

            // The startup path is the default when the INI has no BIN entry. The 64-bit folder is
            // always a Bin (x64) subfolder of it.
            _binPath = TorlerenParameterWrapper.GetEnvStr("CTEDIT", "BIN", startupPath);
            _bin64Path = Path.Combine(_binPath, "Bin (x64)");

            var starter = TorlerenParameterWrapper.GetEnvStr("CTEDIT", "STARTER", ""); // like GetCurrentUser
            var userName = TorlerenParameterWrapper.GetEnvStr("CTEDIT", "USER", ""); // like GetLoggedOnUser
            var isTrusted = TorlerenParameterWrapper.GetEnvBoolean("CLIENT", "PARTOFTRUSTEDNETWORK", false);

            if (initialised)
            {
                // Clearing the cache makes the next ProcessDetails access rebuild the list from
                // the new configuration.
                processDetails = null;

                // Captured before the project path and profile name are reloaded so the
                // comparisons below can tell whether to raise the change events.
                var runningProjectNameBeforeLoad = RunningProjectName;
                var runningProjectVersionBeforeLoad = RunningProjectVersion;
                var profileNameBeforeLoad = ProfileName;

                compilerVersion = null;

                if (DeploymentEnabled)
                {
                    _projectPath = DeployPath;

                    var compilerSummaryPath = Path.Combine(DeployPath, "compilersummary.xml");
                    if (File.Exists(compilerSummaryPath))
                    {
                        var compilerSummaryXml = XDocument.Load(compilerSummaryPath);
                        // Each Version element becomes a Version only if all four children parse
                        // as integers; a missing or non-numeric child gives -1 and so null. Zero
                        // Version elements give null, and more than one makes SingleOrDefault
                        // throw.
                        compilerVersion = compilerSummaryXml.Root != null ? compilerSummaryXml.Root.Descendants("Version").Select(x =>
                        {
                            int version, major = Int32.TryParse(ElementValue(x, "Major"), out version) ? version : -1, minor = Int32.TryParse(ElementValue(x, "Minor"), out version) ? version : -1, revision = Int32.TryParse(ElementValue(x, "Revision"), out version) ? version : -1, build = Int32.TryParse(ElementValue(x, "Build"), out version) ? version : -1;

                            if (major < 0 || minor < 0 || revision < 0 || build < 0)
                                return null;
                            return new Version(major, minor, revision, build);
                        }).SingleOrDefault() : null;
                    }
                }
                else
                {
                    // Without deployment, the project is whatever CTEDIT RUN currently names.
                    _projectPath = TorlerenParameterWrapper.GetEnvStr("CTEDIT", "RUN", "");
                }

                _lastSetupPath = TorlerenParameterWrapper.GetEnvStr("CTEDIT", "LASTSETUPPATH", "");
                ignoreLastSetupPath = TorlerenParameterWrapper.GetEnvBoolean("CTEDIT", "IgnoreLastSetupPath", false);
                _multiProcess = systemConfig.IsMultiProcess();
                profileName = TorlerenParameterWrapper.GetEnvStr("RuntimeManager", "Profile", "");

                if (0 != String.Compare(runningProjectNameBeforeLoad, RunningProjectName, true) && RunningProjectNameChanged != null)
                {
                    RunningProjectNameChanged(RunningProjectName);
                }

                if (0 != String.Compare(runningProjectVersionBeforeLoad, RunningProjectVersion, true) && RunningProjectVersionChanged != null)
                {
                    RunningProjectVersionChanged(RunningProjectVersion);
                }

                if (0 != String.Compare(profileNameBeforeLoad, ProfileName, true) && ProfileNameChanged != null)
                {
                    ProfileNameChanged(ProfileName);
                }

                // Searches the _profile database for a record whose Name equals the profile name,
                // ignoring case. Only the first match is used, and the search ends after it
                // whether or not the profile can be applied.
                if (!String.IsNullOrEmpty(profileName))
                {
                    var profileDb = new RuntimeDatabaseWrapper("_profile");
                    if (profileDb.Open() && profileDb.GetFirstRecord())
                    {
                        do
                        {
                            var currentProfile = profileDb.GetFieldValue("Name");

                            if (String.Compare(profileName, currentProfile, StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                if (deploymentEnabled)
                                {
                                    // The INI lives under the deployed version, in the folder
                                    // named by the record's Project field. For example, D:\Dep,
                                    // Plant, 3, Plant and Night give
                                    // D:\Dep\Plant\3\Plant\Night.ini. If the project or version is
                                    // empty, iniPath keeps the current base INI path.
                                    if (!String.IsNullOrEmpty(DeployProject) && !String.IsNullOrEmpty(DeployVersion))
                                    {
                                        var deployProfile = profileDb.GetFieldValue("Project");
                                        iniPath = String.Format(@"{0}\{1}\{2}\{3}\{4}.ini", DeployFolder, DeployProject, DeployVersion, deployProfile, profileName);
                                    }
                                }
                                else
                                {
                                    var profilePath = profileDb.GetFieldValue("Path");

                                    // Profile paths can be relative from the run project or absolute path
                                    iniPath = Path.GetFullPath(Path.Combine(_projectPath, profilePath));

                                    if (!File.Exists(iniPath))
                                    {
                                        // If the ini file does not exist it may be a special named ini file
                                        // if so the profile is responsible for creating it. Lets give this a go
                                        // if it fails we can't start this project :(
                                        TorlerenParameterWrapper.EnsureIniFileExists(profilePath);
                                    }
                                }

                                // If the profile INI still does not exist, the search stops with
                                // profileInUse left false, which makes Error report
                                // Failed_ProfileNotFound.
                                if (!File.Exists(iniPath))
                                {
                                    break;
                                }

                                // From here on, DiskAid parameter reads and writes go to the
                                // profile INI until the base path is restored further down.
                                DiskAid.InvalidateTorlerenIniFile();
                                DiskAid.SetTorlerenIniFilePathEx(iniPath, !updateRunPath);
                                DiskAid.ValidateTorlerenIniFileEx(!updateRunPath);

                                if (updateRunPath)
                                {
                                    TorlerenParameterWrapper.SetEnvStr("CTEDIT", "RUN", _projectPath);
                                    TorlerenParameterWrapper.SetEnvStr("CTEDIT", "COPY", copyFolder);
                                    TorlerenParameterWrapper.SetEnvStr("CTEDIT", "BIN", _binPath);
                                    TorlerenParameterWrapper.SetEnvStr("CTEDIT", "DATA", copyPath);
                                    TorlerenParameterWrapper.SetEnvStr("CTEDIT", "LOGS", logPath);
                                    TorlerenParameterWrapper.SetEnvStr("CTEDIT", "CONFIG", _configPath);
                                    TorlerenParameterWrapper.SetEnvStr("CTEDIT", "USER", userName);
                                    TorlerenParameterWrapper.SetEnvStr("CTEDIT", "STARTER", starter);
                                    TorlerenParameterWrapper.SetEnvBoolean("CLIENT", "PARTOFTRUSTEDNETWORK", isTrusted);
                                }

                                // The path is read back from DiskAid so that the forwarded /I
                                // argument and the new configuration use the path DiskAid actually
                                // applied.
                                iniFilePathStr = new StringBuilder(260);
                                DiskAid.GetTorlerenIniFilePath(iniFilePathStr, iniFilePathStr.Capacity);
                                iniPath = iniFilePathStr.ToString();

                                // The system configuration and the multi-process flag now come
                                // from the profile INI. They stay that way even after DiskAid is
                                // pointed back at the base INI.
                                if (systemConfig != null)
                                {
                                    systemConfig.Dispose();
                                    systemConfig = null;
                                }

                                systemConfig = new SystemConfigurationWrapper(iniFilePathStr.ToString(), string.Empty);
                                initialised = systemConfig.Initialise();
                                _multiProcess = systemConfig.IsMultiProcess();

                                // The profile INI replaces the /I argument at the index recorded
                                // during parsing, or is appended if there was none. Quoting is
                                // added when the path contains a space.
                                var newIniCmdLineArg = fixupParameter("/I" + iniPath);

                                if (iniCmdLineArgIdx != -1)
                                {
                                    torlerenCommandLineArgs[iniCmdLineArgIdx] = newIniCmdLineArg;
                                }
                                else
                                {
                                    AddCommandLineArgument(newIniCmdLineArg);
                                }

                                AddCommandLineArgument(String.Format("-p:\"{0}\"", profileName));

                                profileInUse = true;
                                break;
                            }
                        }
                        while (profileDb.GetNextRecord() != -1);
                    }
                }
            }

            // Runs while DiskAid still points at the profile INI if one was applied, so logging
            // options and the access flags below come from the profile's settings.
            resetLoggingConfiguration();

            accessShutdown = TorlerenParameterWrapper.GetEnvBoolean("Debug", "Shutdown", true);
            accessKernel = TorlerenParameterWrapper.GetEnvBoolean("Debug", "Menu", false);
            accessCancel = TorlerenParameterWrapper.GetEnvBoolean("Page", "StartUpCancel", true);
            accessReload = TorlerenParameterWrapper.GetEnvBoolean("RuntimeManager", "AllowReload", true);
            accessDumpKernel = TorlerenParameterWrapper.GetEnvBoolean("RuntimeManager", "AllowDumpKernel", true);
            exitAfterShutdown = TorlerenParameterWrapper.GetEnvBoolean("RuntimeManager", "ExitAfterShutdown", true);
            autoRestartTrigger = (int)TorlerenParameterWrapper.GetEnvLong("RuntimeManager", "AutoRestartTrigger", 3600);
            notRespondingRetries = (int)TorlerenParameterWrapper.GetEnvLong("RuntimeManager", "NotRespondingRetries", 3);
            // Clamped to at least 2. For example, an INI value of 0 or 1 becomes 2, while 5 stays
            // 5.
            notRespondingRetries = notRespondingRetries < 2 ? 2 : notRespondingRetries;
            opcAutoStartByClient = TorlerenParameterWrapper.GetEnvBoolean("OpcDaServer", "AutoStartByClient", false);
            allowWinShutdown = TorlerenParameterWrapper.GetEnvBoolean("Kernel", "WinShutdown", false);
            isTrustedNetwork = TorlerenParameterWrapper.GetEnvBoolean("CLIENT", "PartOfTrustedNetwork", false);

            // Points DiskAid back at the base INI captured earlier, after all profile-dependent
            // settings have been read.
            if (profileInUse)
            {
                iniPath = prevIniPath;
                DiskAid.InvalidateTorlerenIniFile();
                DiskAid.SetTorlerenIniFilePathEx(iniPath, !updateRunPath);
                DiskAid.ValidateTorlerenIniFileEx(!updateRunPath);
            }

            if (prevDeploymentEnabled != DeploymentEnabled && DeploymentEnabledChanged != null)
                DeploymentEnabledChanged(DeploymentEnabled);

            if (0 != String.Compare(prevDeployFolder, DeployFolder, StringComparison.OrdinalIgnoreCase) && DeploymentFolderChanged != null)
                DeploymentFolderChanged(DeployFolder);

            // The service check happens only on the first reset; later resets keep the earlier
            // answer.
            if (firstInitialisation)
            {
                runAsService = InterOpUtil.ServiceIsRunning("Torleren Runtime Manager");
            }

            // Running as a service adds -v to the forwarded arguments, disables kernel access and
            // allows Windows shutdown, overriding the INI values read above.
            if (runAsService)
            {
                AddCommandLineArgument("-v");

                accessKernel = false;
                allowWinShutdown = true;
            }

            // With -O, the OPC DA process starts only if AutoStartByClient allows it. The log
            // message records whether the server is unconfigured, blocked by the setting, or
            // allowed; the configured check may trigger the lazy process load.
            if (isOpcCommandLineOption)
            {
                startOpcDaProcess = OpcAutoStartByClient;

                var processLogMessage = "OPC DA Server started by the OPC Client. Start by OPC Client connection allowed.";
                if (!IsOpcDaServerConfigured)
                {
                    processLogMessage = "OPC DA Server is not configured. Start by the OPC client ignored";
                }
                else
                {
                    if (!StartOpcDaProcess)
                    {
                        processLogMessage = "OPC DA Server is configured. Start by the OPC client prevented by AutoStartByClient INI setting";
                    }
                }

                if (Logger.ShouldLog(0, TraceEventType.Information, "RuntimeManager"))
                {
                    Logger.Write(processLogMessage, 0, TraceEventType.Information, "RuntimeManager");
                }
            }

            firstInitialisation = false;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Wraps an option's value in quotes when it contains a space and is not already quoted.
        /// For example, /IC:\my dir\x.ini becomes /I"C:\my dir\x.ini". Arguments of four characters
        /// or fewer, or without a - or / prefix, are returned as they are.
        /// </summary>
        private string fixupParameter(string s)
        {
            string fixupArg = s;
            if ((s.Length > 4) && ((s[0] == '-') || (s[0] == '/')))
            {
                if ((s.IndexOf(' ') > 0) && (s[2] != '"') && (s[s.Length - 1] != '"'))
                {
                    fixupArg = String.Format("{0}{1}\"{2}\"", s[0], s[1], s.Substring(2));
                }
            }
            return fixupArg;
        }

        /// <summary>
        /// If every running Torleren process matches a configured one, the configured list is
        /// returned with live process ids and CPUs copied in. Otherwise the running list is
        /// returned as found. With nothing running, the configured list is returned with no live
        /// ids.
        /// </summary>
        private List<TorlerenProcessDetails> loadProcessInfo()
        {
            List<TorlerenProcessDetails> runningProcesses = loadProcessInfoFromRunningProcess();
            List<TorlerenProcessDetails> systemProcesses = loadProcessInfoFromConfiguration();

            // Unless the running processes are a subset of the system processes then
            // just return the running process as it is currently running

            if (!isSubsetOfAllProcessList(runningProcesses, systemProcesses))
            {
                return runningProcesses;
            }

            return mergeProcessSettings(runningProcesses, systemProcesses);
        }

        /// <summary>
        /// Assumes a system configuration wrapper exists, which holds after construction until
        /// Dispose.
        /// </summary>
        public bool IsDuplicateServer()
        {
            return systemConfig.IsMyDuplicateServer();
        }

        /// <summary>
        /// Turns configured components into process entries. Each plugin gets its own OPC DA
        /// process. Client and server components share one process, unless multi-process is on, in
        /// which case each gets its own.
        /// </summary>
        private List<TorlerenProcessDetails> loadProcessInfoFromConfiguration()
        {
            List<TorlerenProcessDetails> processInfo = new List<TorlerenProcessDetails>();
            List<TorlerenComponentWrapper> componentList = systemConfig.GetMyComponentList();

            if (null != componentList && componentList.Count > 0)
            {
                TorlerenProcessDetails processDetails = null;
                foreach (TorlerenComponentWrapper component in componentList)
                {
                    String affinity = component.GetCPUAffinity();
                    TorlerenComponentEnum componentType = TorlerenComponentEnum.None;
                    TorlerenProcessType processType = TorlerenProcessType.None;
                    String name = null;

                    // Clients are matched on their exact wrapper type, while servers are matched
                    // with is, so derived server wrappers are included.
                    if (component.GetType() == typeof(TorlerenClientWrapper))
                    {
                        TorlerenClientWrapper client = component as TorlerenClientWrapper;
                        name = client.GetName();
                        componentType = TorlerenComponentEnum.Client;
                        processType = TorlerenProcessType.Torleren32;
                    }
                    else if (component is TorlerenServerWrapper)
                    {
                        TorlerenServerWrapper server = component as TorlerenServerWrapper;
                        // Plugins are named by their bare name; other servers are named
                        // cluster.name, for example Cluster1.IOServer.
                        if (server.GetType() == ServerTypeWrapper.Plugin)
                        {
                            name = server.GetName();
                        }
                        else
                        {
                            name = String.Format("{0}.{1}", server.GetCluster(), server.GetName());
                        }

                        switch (server.GetType())
                        {
                            case ServerTypeWrapper.Data:
                                componentType = TorlerenComponentEnum.DataServer;

                                // A 64-bit data server gets its own 64-bit process only in
                                // multi-process mode; otherwise it runs in a 32-bit process.
                                if (MultiProcess && server.GetArchitecture() == ArchitectureWrapper.x64)
                                {
                                    processType = TorlerenProcessType.Torleren64;
                                }
                                else
                                {
                                    processType = TorlerenProcessType.Torleren32;
                                }


                                break;
                            case ServerTypeWrapper.Bulk:
                                componentType = TorlerenComponentEnum.BulkServer;
                                processType = TorlerenProcessType.Torleren32;
                                break;
                            case ServerTypeWrapper.Web:
                                componentType = TorlerenComponentEnum.WebServer;
                                processType = TorlerenProcessType.Torleren32;
                                break;
                            case ServerTypeWrapper.Report:
                                componentType = TorlerenComponentEnum.ReportServer;
                                processType = TorlerenProcessType.Torleren32;
                                break;
                            case ServerTypeWrapper.Plugin:
                                componentType = TorlerenComponentEnum.Plugin;
                                processType = TorlerenProcessType.OpcDaServer;
                                break;
                        }
                    }

                    // Components whose process type stays None, such as unrecognised wrapper or
                    // server types, match neither branch and are left out.
                    if (processType == TorlerenProcessType.OpcDaServer)
                    {
                        TorlerenProcessDetails pDetails = new TorlerenProcessDetails(affinity, 0, processType);
                        pDetails.AddComponent(new TorlerenComponent(name, componentType));
                        processInfo.Add(pDetails);
                    }
                    else if (processType == TorlerenProcessType.Torleren32 || processType == TorlerenProcessType.Torleren64)
                    {
                        // Without multi-process mode, only the first client or server component
                        // creates a process, and that process takes its affinity and type. For
                        // example, a client, a data server and a report server end up as one
                        // Torleren32 process with three components.
                        if (MultiProcess || processDetails == null)
                        {
                            processDetails = new TorlerenProcessDetails(affinity, 0, processType);
                            processInfo.Add(processDetails);
                        }

                        processDetails.AddComponent(new TorlerenComponent(name, componentType));
                    }
                }
            }

            return processInfo;
        }

        /// <summary>
        /// Scans every OS process and keeps those that report a Torleren component string, except
        /// the runtime manager back end. Each kept process is described by its live id, CPU
        /// affinity and component names.
        /// </summary>
        private List<TorlerenProcessDetails> loadProcessInfoFromRunningProcess()
        {
            List<TorlerenProcessDetails> runningProcesses = new List<TorlerenProcessDetails>();

            try
            {
                Process[] processList = Process.GetProcesses();

                foreach (Process process in processList)
                {
                    string cmdline = InterOpUtil.GetTorlerenProcessString(process.Id);
                    // Processes without a Torleren string are skipped, and the runtime manager
                    // back end is excluded.
                    if (cmdline != null && string.Compare(cmdline, "RuntimeManagerBackEnd") != 0)
                    {
                        // The string is a comma-separated list of component names. The first name
                        // decides the process type, and every name, including the first, becomes a
                        // component.
                        string[] splitcmdline = cmdline.Split(',');

                        if (splitcmdline.Length > 0)
                        {
                            string affinity = CPUAffinityHelper.ProcessorAffinityMaskToCPUs(process.ProcessorAffinity.ToInt32());
                            TorlerenComponentEnum componentType = TorlerenComponent.GetComponentType(splitcmdline[0]);
                            TorlerenProcessType processType = TorlerenProcessType.Torleren32;

                            switch (componentType)
                            {
                                case TorlerenComponentEnum.DataServer:
                                    // A data server whose process name is Torleren is treated as
                                    // the 64-bit process.
                                    if (process.ProcessName.Equals("Torleren", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        processType = TorlerenProcessType.Torleren64;
                                    }
                                    else
                                    {
                                        processType = TorlerenProcessType.Torleren32;
                                    }
                                    break;
                                case TorlerenComponentEnum.Plugin:
                                    processType = TorlerenProcessType.OpcDaServer;
                                    break;
                                default:
                                    processType = TorlerenProcessType.Torleren32;
                                    break;
                            }

                            // Process ids are looked up in the list already built, so a repeated
                            // id adds its components to the existing entry instead of creating a
                            // new one.
                            TorlerenProcessDetails procInfo = findTorlerenProcess(process.Id, runningProcesses);

                            if (procInfo == null)
                            {
                                procInfo = new TorlerenProcessDetails(affinity, process.Id, processType);
                                runningProcesses.Add(procInfo);
                            }

                            foreach (String componentName in splitcmdline)
                            {
                                procInfo.Components.Add(new TorlerenComponent(componentName));
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return runningProcesses;
        }

        /// <summary>
        /// True when every entry in the first list has a match in the second. A null or empty first
        /// list counts as a subset.
        /// </summary>
        private bool isSubsetOfAllProcessList(List<TorlerenProcessDetails> list, List<TorlerenProcessDetails> listAll)
        {
            bool isSubset = true;

            if (null != list)
            {
                foreach (TorlerenProcessDetails process in list)
                {
                    if (null == findTorlerenProcess(process, listAll))
                    {
                        isSubset = false;
                        break;
                    }
                }
            }

            return isSubset;
        }

        /// <summary>
        /// Changes the entries of listAll in place. Each configured process matched by a running
        /// one takes over its CPUs and process id, and the whole configured list is returned,
        /// including entries with no running match.
        /// </summary>
        private List<TorlerenProcessDetails> mergeProcessSettings(List<TorlerenProcessDetails> list, List<TorlerenProcessDetails> listAll)
        {
            if (null != list)
            {
                foreach (TorlerenProcessDetails process in list)
                {
                    TorlerenProcessDetails torlerenProcess = findTorlerenProcess(process, listAll);

                    if (null != torlerenProcess)
                    {
                        torlerenProcess.CPUs = process.CPUs;
                        torlerenProcess.ProcessId = process.ProcessId;
                    }
                }
            }

            return listAll;
        }

        /// <summary>
        /// Returns the first entry for which IsMatchProcess succeeds, or null when nothing matches
        /// or the list is null.
        /// </summary>
        private TorlerenProcessDetails findTorlerenProcess(TorlerenProcessDetails process, List<TorlerenProcessDetails> list)
        {
            TorlerenProcessDetails torlerenProcess = null;

            if (null != list)
            {
                foreach (TorlerenProcessDetails thisProcess in list)
                {
                    if (process.IsMatchProcess(thisProcess))
                    {
                        torlerenProcess = thisProcess;
                        break;
                    }
                }
            }

            return torlerenProcess;
        }

        /// <summary>
        /// Returns the first entry with the given process id, or null. Configured entries carry id
        /// 0 until merged.
        /// </summary>
        private TorlerenProcessDetails findTorlerenProcess(int processId, List<TorlerenProcessDetails> list)
        {
            TorlerenProcessDetails torlerenProcess = null;

            if (null != list)
            {
                foreach (TorlerenProcessDetails thisProcess in list)
                {
                    if (thisProcess.ProcessId == processId)
                    {
                        torlerenProcess = thisProcess;
                        break;
                    }
                }
            }

            return torlerenProcess;
        }

        /// <summary>
        /// Any data, report, bulk, web or plugin component in any process counts. Client-only
        /// configurations return false.
        /// </summary>
        private bool isTorlerenServersConfigured()
        {
            foreach (TorlerenProcessDetails processDetail in ProcessDetails)
            {
                if (processDetail.Components != null)
                {
                    foreach (TorlerenComponent component in processDetail.Components)
                    {
                        switch (component.Type)
                        {
                            case TorlerenComponentEnum.DataServer:
                            case TorlerenComponentEnum.ReportServer:
                            case TorlerenComponentEnum.BulkServer:
                            case TorlerenComponentEnum.WebServer:
                            case TorlerenComponentEnum.Plugin:
                                return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Every numeric setting uses -1 to mean not set, leaving the current value in place.
        /// ArchiveFiles is accepted only as 0 or 1, and FlushPeriod only when positive.
        /// </summary>
        private void resetLoggingConfiguration()
        {
            int iValue = (int)TorlerenParameterWrapper.GetEnvLong("Debug", "MaximumFileSize", -1);
            if (iValue != -1) LoggerSettings.Default.MaxFileSize = iValue;

            iValue = (int)TorlerenParameterWrapper.GetEnvLong("Debug", "ArchiveFiles", -1);
            if (iValue == 1 || iValue == 0) LoggerSettings.Default.ArchiveFiles = iValue;

            iValue = (int)TorlerenParameterWrapper.GetEnvLong("Debug", "FlushPeriod", -1);
            if (iValue > 0) LoggerSettings.Default.FlushPeriod = iValue;

            var logOptions = new LogOptions();

            iValue = (int)TorlerenParameterWrapper.GetEnvLong("Debug", "EnableLogging", -1);
            // Any positive value enables logging; 0 or a negative value other than -1 disables it.
            if (iValue != -1) logOptions.Enabled = iValue > 0;

            iValue = (int)TorlerenParameterWrapper.GetEnvLong("Debug", "Priority", -1);
            if (iValue != -1) logOptions.Priority = iValue;

            iValue = (int)TorlerenParameterWrapper.GetEnvLong("Debug", "SeverityFilterMode", -1);
            if (iValue != -1) logOptions.SeverityFilterMode = (iValue > 0) ? FilterMode.Include : FilterMode.Exclude;

            string strValue = TorlerenParameterWrapper.GetEnvStr("Debug", "SeverityFilter", "");
            if (!string.IsNullOrEmpty(strValue))
            {
                string[] separator = { "," };
                // Names are parsed as TraceEventType values, ignoring case, and combined with OR.
                // For example, Error, Warning gives 2 | 4 = 6. Unknown names are logged and
                // skipped, so a filter made only of unknown names becomes 0.
                var filterStrings = strValue.Split(separator, StringSplitOptions.None);
                var flags = 0;
                foreach (var filterString in filterStrings)
                {
                    var filterTrimmed = filterString.Trim();
                    try
                    {
                        flags |= Convert.ToInt32(Enum.Parse(typeof(TraceEventType), filterTrimmed, true));
                    }
                    catch (ArgumentException)
                    {
                        Logger.Write(string.Format("Severity \"{0}\" not defined", filterTrimmed), 0, TraceEventType.Error, "RuntimeManager");
                    }
                    catch (Exception ex)
                    {
                        Logger.Write(string.Format("SeverityFilter could not be passed due to unexpected exception \"{0}\"", ex.Message), 0, TraceEventType.Error, "RuntimeManager");
                    }
                }

                logOptions.SeverityFilter = flags;
            }

            iValue = (int)TorlerenParameterWrapper.GetEnvLong("Debug", "CategoryFilterMode", -1);
            if (iValue != -1) logOptions.CategoryFilterMode = (iValue > 0) ? FilterMode.Include : FilterMode.Exclude;

            strValue = TorlerenParameterWrapper.GetEnvStr("Debug", "CategoryFilter", "");
            if (!string.IsNullOrEmpty(strValue))
            {
                string[] separator = { "," };
                // Entries are trimmed but not filtered, so A,,B gives three categories, the middle
                // one empty.
                var categoryFilterStrings = strValue.Split(separator, StringSplitOptions.None);
                var categoryFilterValues = new List<string>();
                foreach (var categoryFilterString in categoryFilterStrings)
                {
                    var categoryFilterTrimmed = categoryFilterString.Trim();

                    categoryFilterValues.Add(categoryFilterTrimmed);
                }

                logOptions.CategoryFilters = categoryFilterValues;
            }

            // The first reset starts the logger with these options; later resets replace the
            // options on the running logger.
            if (Logger.Started)
            {
                Logger.SetLogOptions(logOptions);
            }
            else
            {
                Logger.Start(logOptions);
            }
        }

        #region IDisposable

        private static bool IsOptionPrefix(char ch)
        {
            return ch == '-' || ch == '/';
        }

        /// <summary>
        /// Clean-up runs only for an explicit Dispose. The finalizer path passes false and releases
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Clean-up
                if (Logger.Started)
                {
                    Logger.Stop();
                }

                if (systemConfig != null)
                {
                    systemConfig.Dispose();
                    systemConfig = null;
                }
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Grows the forwarded argument array by one and appends at the end. Because each reset
        /// starts from a fresh copy, appended arguments last only until the next reset.
        /// </summary>
        private void AddCommandLineArgument(string newArgument)
        {
            var newArgCount = torlerenCommandLineArgs.Length + 1;
            Array.Resize(ref torlerenCommandLineArgs, newArgCount);
            torlerenCommandLineArgs[newArgCount - 1] = newArgument;
        }

        /// <summary>
        /// Returns null when the child element is missing, which makes the caller's TryParse fail
        /// and treat the version as invalid.
        /// </summary>
        private static string ElementValue(XElement element, XName name)
        {
            var elm = element.Element(name);
            if (elm == null) return null;
            return elm.Value;
        }
    }
}
