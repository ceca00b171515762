/*
 * Runs the editor as one instance per machine. It takes a global named mutex, then chooses the INI
 * path from the command line or from a lookup. From that INI it sets up logging, tag rules, form
 * definitions and layout paths, then shows the main window, which may be owned by a parent window
 * handle taken from the environment. A launch that cannot get the mutex brings the
 * earliest-started other instance to the front and shuts down. OnExit releases the mutex only if
 * this instance acquired it.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using ActiproSoftware.Windows.Themes;
using NLog;
using NLog.Config;
using NLog.Targets;
using JaldeMex.Scada.EquipmentEditor.Model;
using JaldeMex.Scada.EquipmentEditor.Model.Dbf;
using JaldeMex.Scada.EquipmentEditor.Shell.Resources;
using JaldeMex.Scada.EquipmentEditor.Shell.Util;
using JaldeMex.Scada.EquipmentEditor.Shell.ViewModels;

namespace JaldeMex.Scada.EquipmentEditor.Shell
{
    public partial class App
    {
        static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Held for the life of the process. hasMutexHandle records whether this instance owns the
        /// mutex, so OnExit releases it only when it was acquired.
        /// </summary>
        static Mutex appMutex;
        static Guid appGuidObj = new Guid("2CC28D07-6D82-43B8-AB05-08FBD09EAAFA");
        static bool hasMutexHandle = false;

        /// <summary>
        /// Set in OnStartup before MainWindow is constructed. The main window reads it through
        /// Application.Current when it loads and again on refresh.
        /// </summary>
        public TorlerenIni TorlerenIni { get; set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Logs go to the temp folder until the INI has been read, so failures early in startup
            // are still recorded. A later call moves the logs to the INI's logs path.
            ConfigureLogging(Path.GetTempPath());

            // ReSharper disable once LocalizableElement
            string mutexName = appGuidObj.ToString();
            // The Global prefix makes the mutex visible across user sessions. The doubled braces
            // in the format string write literal braces around the GUID text.
            string appMutexName = string.Format("Global\\{{{0}}}", mutexName);
            appMutex = new Mutex(false, appMutexName);
            // Grants the world SID full control so that a process running under another account
            // can also open and wait on the same mutex.
            MutexAccessRule appMutexAccessControl = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
            MutexSecurity appMutexAccessSecurity = new MutexSecurity();
            appMutexAccessSecurity.AddAccessRule(appMutexAccessControl);
            appMutex.SetAccessControl(appMutexAccessSecurity);
            try
            {
                // Waits up to five seconds before giving up, which gives an instance that is
                // closing time to release the mutex.
                hasMutexHandle = appMutex.WaitOne(5000, false);
                if (!hasMutexHandle)
                {
                    log.Error("Failed to grab application mutex");
                }
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex was left by a process that ended without releasing it. The
                // wait still gives ownership to this thread, so it counts as acquired.
                hasMutexHandle = true;
            }

            if (hasMutexHandle)
            {
                ThemeManager.BeginUpdate();
                try
                {
                    ThemeManager.AreNativeThemesEnabled = true;
                }
                finally
                {
                    ThemeManager.EndUpdate();
                }

                try
                {
                    string[] args = Environment.GetCommandLineArgs();
                    TorlerenIni = new TorlerenIni();

                    // Check for "-i<path>" (or "/i<path>") or "-i <path>" (or "/i <path>").
                    Regex regEx = new Regex("[/-]i(?<path>.*)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                    bool overridenFromOptions = false;
                    // The loop starts at 1 because element 0 is the program path. For example,
                    // "-iC:\cfg\a.ini" takes the path from the same argument, while "-i" followed
                    // by "C:\cfg\a.ini" takes the next argument. A bare "-i" as the last argument
                    // still marks the path as overridden but leaves IniPath at its constructor
                    // value.
                    for (int argIndex = 1; argIndex < args.Length; argIndex++)
                    {
                        Match match = regEx.Match(args[argIndex]);
                        if (match.Success)
                        {
                            overridenFromOptions = true;
                            string path = match.Groups["path"].Value;
                            if (!string.IsNullOrWhiteSpace(path))
                            {
                                TorlerenIni.IniPath = path;
                                break;
                            }

                            if (argIndex + 1 < args.Length)
                            {
                                TorlerenIni.IniPath = args[argIndex + 1];
                                break;
                            }
                        }
                    }

                    // The chosen path is handed to the native side before validation, so
                    // validation checks the overriding file.
                    if (overridenFromOptions)
                    {
                        NativeMethods.SetTorlerenIniFilePath(TorlerenIni.IniPath);
                    }

                    NativeMethods.ValidateTorlerenIniFile();

                    if (!overridenFromOptions)
                    {
                        try
                        {
                            // If the lookup fails with an ExternalException, IniPath keeps the
                            // value set by the TorlerenIni constructor.
                            TorlerenIni.IniPath = TorlerenIni.FindIniPath();
                        }
                        catch (ExternalException)
                        {
                        }
                    }

                    // Returning here skips both creating the main window and base.OnStartup.
                    if (!NativeMethods.CanStartDesignTime(Strings.MainWindow_Title))
                    {
                        Application.Current.Shutdown();
                        return;
                    }

                    TagNameValidationRule.AllowInitialDigit = TorlerenIni.IsTagStartDigitSet;
                    ConfigureLogging(TorlerenIni.LogsPath);
                    // Form definitions are read from torleren.frm in the INI's bin folder before
                    // any view exists.
                    DbfDefinitions.ReadTorlerenFrm(Path.Combine(TorlerenIni.BinPath, "torleren.frm"));
                    LayoutSerialation.ConfigPath = TorlerenIni.ConfigPath;

                    MainWindow mainWindow = new MainWindow();

                    WindowInteropHelper helper = new WindowInteropHelper(mainWindow);
                    // When the variable holds a decimal window handle, the main window is owned by
                    // that window and centred over it for its first show.
                    string parentHwnd = Environment.GetEnvironmentVariable("CITECTPARENTHWND");
                    if (!string.IsNullOrWhiteSpace(parentHwnd) && int.TryParse(parentHwnd, out var hwnd))
                    {
                        helper.Owner = new IntPtr(hwnd);
                        mainWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    }

                    // A Win32Exception from the owned Show is swallowed. The owner and startup
                    // location are then reset, and the window is shown again unowned if it is
                    // still hidden.
                    try
                    {
                        mainWindow.Show();
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                    }

                    // Restore initial owner and startup location
                    helper.Owner = IntPtr.Zero;
                    mainWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;

                    if (!mainWindow.IsVisible)
                    {
                        mainWindow.Show();
                    }
                }
                catch (Exception ex)
                {
                    // Any startup failure is logged and shuts the application down. base.OnStartup
                    // still runs after this.
                    log.Fatal(ex);
                    Application.Current.Shutdown();
                }

                base.OnStartup(e);
            }
            else
            {
                // Reached when the mutex was not obtained within the wait.
                CheckForAnotherRunningInstance();
                Application.Current.Shutdown();
            }
        }

        private static void CheckForAnotherRunningInstance()
        {
            Process currentProcess = Process.GetCurrentProcess();
            string procName = currentProcess.ProcessName;

            // Collects processes under the current name and under the name without ".vshost". It
            // excludes this process and any name ending in ".vshost", then orders the rest by
            // start time so the earliest one is raised.
            var allProcWithSameName = Process.GetProcessesByName(procName)
                .Concat(Process.GetProcessesByName(procName.Replace(".vshost", string.Empty)))
                .Where(process => process.Id != currentProcess.Id && !process.ProcessName.EndsWith(".vshost"));

            // Order proccesses by StartTime
            var allProcsOrderedbyStartTime = allProcWithSameName
                .OrderBy(process => process.StartTime)
                .ToList();

            if (!allProcsOrderedbyStartTime.Any())
            {
                // No other instance running
                return;
            }

            User32InteropExtensions.BringWindowToForeground(allProcsOrderedbyStartTime.First());
        }

        private static void ConfigureLogging(string logsPath)
        {
            LoggingConfiguration config = XmlLoggingConfiguration.AppConfig;
            // Only a file target named "logfile" is redirected, and only the file part of its
            // rendered name is kept. For example, "C:\logs\app.log" with logsPath "D:\Logs"
            // becomes "D:\Logs/EquipmentEditor/app.log". An empty or blank render falls back to
            // "editor.log".
            if (config.FindTargetByName("logfile") is FileTarget fileTarget)
            {
                string fileName = fileTarget.FileName.Render(new LogEventInfo());
                fileName = !string.IsNullOrWhiteSpace(fileName) ?
                    Path.GetFileName(fileName) :
                    "editor.log";

                fileTarget.FileName = $"{logsPath}/EquipmentEditor/{fileName}";
            }

            LogManager.Configuration = config;
        }

        void UnhandledExceptionHandler(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Logs the exception as fatal and shows an error dialog. It does not set e.Handled.
            log.Fatal(e.Exception, "Unhandled exception");
            MessageBox.Show(JaldeMex.Scada.EquipmentEditor.Shell.Resources.Strings.UnhandledExceptionDialog_Text, JaldeMex.Scada.EquipmentEditor.Shell.Resources.Strings.UnhandledExceptionDialog_Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (hasMutexHandle)
            {
                // ReleaseMutex must run on the thread that acquired the mutex. OnStartup and
                // OnExit both run on the UI thread.
                appMutex.ReleaseMutex();
            }

            base.OnExit(e);
        }
    }
}
