/*
 * Drives a five-page wizard that configures a deployment client Windows service and toggles the
 * host's Configure button as pages change. At startup it finds the service's app settings file
 * through the service executable's config and checks the port binding. A clean install turns on
 * the configuration options and starts SSDP discovery of servers whose certificate thumbprint
 * matches a local certificate authority; an existing install is read and validated instead. Each
 * forward move validates the page being left, and SkipPages jumps over pages that the current
 * ConfigureMode does not need. Configure asks to stop the running service, then
 * ApplyClientConfiguration registers with AIM, writes the settings and restarts the service.
 */
namespace JaldeMex.Asb.Deployment.Configurator.ClientConfig
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Security;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    using Common;
    using DataStore.Consumer;
    using Deployment.Certificate.Management;
    using Deployment.Core.Common;
    using IWWPluginInterfaces;
    using Microsoft.Win32;
    using Model;
    using JaldeMex.Asb.Deployment.Configurator.ClientConfig.Properties;
    using Torleren.Configurator.OpcUaServer;

    /// <summary>
    /// ViewModel class for ClientConfigWindow
    /// </summary>
    [SuppressMessage("Microsoft.StyleCop.CSharp.OrderingRules", "SA1201:ElementsMustAppearInTheCorrectOrder", Justification = "Break class into multiple self-contained regions for readability")]
    [SuppressMessage("Microsoft.StyleCop.CSharp.OrderingRules", "SA1202:ElementsMustBeOrderedByAccess", Justification = "Break class into multiple self-contained regions for readability")]
    public sealed class ClientConfigViewModel : BaseWizardViewModel, IDisposable
    {
        #region Fields

        /// <summary>
        /// Request key sent to the host through GetHostInfo, with the text "true" or "false", to
        /// enable or disable the host's own Configure button.
        /// </summary>
        private const string EnableConfigureRequest = "setconfigurebuttonenabled";
        /// <summary>
        /// File name of the service executable's config, looked up in the service's working
        /// directory to find the AppSettingsFilePath setting; SelectConfigFile also uses it as the
        /// only pattern in the file dialog filter.
        /// </summary>
        private const string ConfigFile = "MELSALIO.Asb.Deployment.Node.WindowsService.exe.config";
        /// <summary>
        /// Key under which the generated application secret is stored in SecureConfiguration, and
        /// the prefix of the client ID built in ApplyClientConfiguration.
        /// </summary>
        private const string ApplicationId = "DeploymentNode";
        /// <summary>
        /// One title per wizard page, in PageIndex order; the count must stay equal to
        /// isPageSelected and to the PageIndex members.
        /// </summary>
        private readonly ObservableCollection<string> steps = new ObservableCollection<string>() { Resources.ConfigStepStart, Resources.ConfigStepFile, Resources.ConfigStepLogin, Resources.ConfigStepSettings, Resources.ConfigStepFinish };
        /// <summary>
        /// One selection flag per page, parallel to steps; the first page starts selected.
        /// </summary>
        private readonly ObservableCollection<bool> isPageSelected = new ObservableCollection<bool>() { true, false, false, false, false };
        /// <summary>
        /// Client credentials used for the first, resource-owner registration with AIM and returned
        /// by the client credential callback passed to Register.
        /// </summary>
        private readonly NetworkCredential clientCredentials = new NetworkCredential("<client-id>", "<client-secret>");
        private string versionString;
        /// <summary>
        /// Held as text so the bound field can hold input that does not parse; IsValidUnpackRate,
        /// HasErrors and GetErrors check it, and ApplyClientConfiguration parses it to a long.
        /// </summary>
        private string unpackRate = 0L.ToString(CultureInfo.InvariantCulture);
        private bool canConfig;
        /// <summary>
        /// Filled lazily by TargetAppSettingsFile; an empty read result is not cached, so the next
        /// access reads the registry and config file again.
        /// </summary>
        private string targetAppSettingsFile;
        /// <summary>
        /// Set in InitializeModel and used by GetDomainNameFromUserName for ".\" user names and as
        /// the last fallback domain.
        /// </summary>
        private string machineHostName;
        /// <summary>
        /// Value of Environment.UserDomainName captured in InitializeModel; when blank, the host
        /// name is used as the domain instead.
        /// </summary>
        private string machineDomainName;
        private string userName = string.Empty;
        private string domainName = string.Empty;
        private SecureString userPassword;
        private string configFilePath = string.Empty;
        private string deployedProjectPath = string.Empty;
        private DelegateCommand configureCommand;
        private DelegateCommand helpCommand;
        private DelegateCommand selectConfigFileCommand;
        private DelegateCommand selectFolderCommand;
        /// <summary>
        /// Replaced as a whole list rather than edited in place, so each change goes through the
        /// setter and raises the AvailableServers notification.
        /// </summary>
        private IList<string> availableServers;
        private string selectedServer;
        private string newServer;
        /// <summary>
        /// Active discovery client; created in SsdpBeginSearch and disposed and cleared in
        /// SsdpStopSearch, so at most one search runs through this field.
        /// </summary>
        private SsdpClient ssdpClient;
        private bool isConfigured;
        private ConfigureMode configurationMode;
        /// <summary>
        /// Settings read from the user's chosen config file while the Start page is validated in
        /// Migrate mode; Import consumes them in ApplyClientConfiguration.
        /// </summary>
        private IDictionary<string, string> existingAppConfig;

        #endregion

        #region Constructors

        /// <summary>
        /// Starts with an empty server list so OnPageChanging's Any() check and NewServer's
        /// ToList() have a list to work on before discovery reports.
        /// </summary>
        public ClientConfigViewModel(IWWFeatureLogger logger)
            : base(logger)
        {
            this.AvailableServers = new List<string>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Lazy, so the help viewer is only created the first time the Help command runs.
        /// </summary>
        private Lazy<IHelpViewer> HelpViewer { get; } =
            new Lazy<IHelpViewer>(() => WWFeatureHelper.CreateHelpViewer());

        public override ObservableCollection<string> Steps
        {
            get { return this.steps; }
        }

        public override ObservableCollection<bool> IsPageSelected
        {
            get { return this.isPageSelected; }
        }

        /// <summary>
        /// Moving back skips validation; moving forward validates the page being left. The button
        /// check uses the index before navigation: leaving Settings forward with valid input
        /// enables Configure, and being on Start in Migrate mode enables it in either direction.
        /// Any other move disables it.
        /// </summary>
        protected override bool OnPageChanging(bool nextPage)
        {
            bool isValid = !nextPage || this.ValidatePageInput(this.SelectedPageIndex);

            // Enable configure button only after last configuration step and there are no pages to display
            this.EnableHostConfigureButton(
                (nextPage && isValid && this.SelectedPageIndex == (int)PageIndex.Settings)
                    || (this.SelectedPageIndex == (int)PageIndex.Start && this.ConfigurationMode == ConfigureMode.Migrate));

            // Only a warning: with no discovered servers in New mode, navigation still proceeds
            // when the Start page input is valid.
            if (nextPage && this.SelectedPageIndex == (int)PageIndex.Start && this.ConfigurationMode == ConfigureMode.New && !this.AvailableServers.Any())
            {
                LogMessage(Resources.ConfigServerNotFoundLongMessage, Resources.ConfigServerNotFoundShortMessage, Resources.ConfigServerNotFoundAction, "Warning");
            }

            return isValid;
        }

        /// <summary>
        /// Setting this property also picks the finish-page explanation text, so every assignment,
        /// including the ones in InitializeModel and ExecuteConfigureOnUserInterface, updates that
        /// text.
        /// </summary>
        public override bool EnableConfigurationOptions
        {
            get => base.EnableConfigurationOptions;
            set
            {
                var configOptions = value;
                base.EnableConfigurationOptions = configOptions;

                // Fix zh-CN culture info UI
                Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
                // Options enabled shows ExplainFinish, options disabled shows ExplainFinish2.
                this.ConfigStepExplainFinishText = configOptions
                    ? Resources.ExplainFinish
                    : Resources.ExplainFinish2;
            }
        }

        /// <summary>
        /// Opens a fresh ClientAppSettings on the target settings file at each read and disposes
        /// it, so the answer reflects the file at that moment.
        /// </summary>
        public bool IsCleanInstall
        {
            get
            {
                using (ClientAppSettings tempAppSetting = new ClientAppSettings(this.TargetAppSettingsFile))
                {
                    return tempAppSetting.IsCleanInstall();
                }
            }
        }

        public IWWFeatureHost Host { get; set; } = null;

        public string VersionString
        {
            get
            {
                // Computed on first read and cached in the field; later reads return the cached
                // text.
                if (this.versionString == null)
                {
                    // Location of the assembly running this code, so the version shown is this
                    // configurator's file version.
                    string asmPath = Assembly.GetExecutingAssembly().Location;

                    // Alternatives:
                    // - FileVersionInfo.ProductVersion (for this file, not host executable)
                    // - AssemblyVersion
                    // - AssemblyInformationalVersion
                    this.versionString = FileVersionInfo.GetVersionInfo(asmPath).FileVersion;
                }

                return this.versionString;
            }
        }

        public string UnpackRate
        {
            get => this.unpackRate;
            set
            {
                this.unpackRate = value;
                this.OnPropertyChanged("UnpackRate");
            }
        }

        public bool IsValidUnpackRate
        {
            get
            {
                // Accepts only text that parses as an Int32 and is zero or more, e.g. "500"
                // passes, "-1" fails, and "3000000000" fails because it overflows int.
                return int.TryParse(this.unpackRate, out var unpackSpeed) && unpackSpeed >= 0 ? true : false;
            }
        }

        #endregion

        #region UI Overrides

        protected override void LogServiceStatusWarning()
        {
            // Each resource text receives the service name as its format argument.
            LogMessage(
                string.Format(CultureInfo.InvariantCulture, Resources.ConfigServiceNotStartedLongMessage, ServiceName),
                string.Format(CultureInfo.InvariantCulture, Resources.ConfigServiceNotStartedShortMessage, ServiceName),
                string.Format(CultureInfo.InvariantCulture, Resources.CmdStartFailAction, ServiceName),
                "Warning");
        }

        private void EnableHostConfigureButton(bool enable)
        {
            // The null-conditional call makes this do nothing when no host has been assigned.
            this.Host?.GetHostInfo(EnableConfigureRequest, enable ? "true" : "false", null);
        }

        #endregion

        #region General Properties

        private string TargetAppSettingsFile
        {
            get
            {
                if (string.IsNullOrEmpty(this.targetAppSettingsFile))
                {
                    // Reads the service's working directory from the services registry key,
                    // appends the executable config file name, and reads AppSettingsFilePath from
                    // that config.
                    using (AppSettingsManager mgr = new AppSettingsManager(Path.Combine(ServiceHelper.GetServiceAssemblyWorkingDirectory(@"SYSTEM\CurrentControlSet\Services", this.ServiceName), ConfigFile)))
                    {
                        this.targetAppSettingsFile = mgr.ReadAppSetting("AppSettingsFilePath");
                    }
                }

                return this.targetAppSettingsFile;
            }
        }

        /// <summary>
        /// Fills the throttling explanation with the allowed range 0 to int.MaxValue, the same
        /// bounds used in the unpack rate error messages.
        /// </summary>
        public static string ConfigStepExplainThrottleText =>
            string.Format(CultureInfo.InvariantCulture, Resources.ExplainThrottling, 0L, int.MaxValue);

        public bool CanConfig
        {
            get => this.canConfig;
            set
            {
                this.canConfig = value;
                this.OnPropertyChanged("CanConfig");
            }
        }

        public bool IsConfigured
        {
            get => this.isConfigured;
            set
            {
                this.isConfigured = value;
                this.OnPropertyChanged("IsConfigured");
            }
        }

        #endregion

        #region Optional Configuration

        public string DeployedProjectPath
        {
            // Never returns null, so Directory.Exists, Path.GetFullPath and the folder dialog get
            // an empty string rather than null.
            get => this.deployedProjectPath ?? string.Empty;
            set
            {
                this.deployedProjectPath = value;
                this.OnPropertyChanged("DeployedProjectPath");
            }
        }

        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "AvailableServers is DataContext for UI binding that can be modified at run time")]
        public IList<string> AvailableServers
        {
            get
            {
                return this.availableServers;
            }

            set
            {
                this.availableServers = value;
                this.OnPropertyChanged("AvailableServers");
            }
        }

        public ConfigureMode ConfigurationMode
        {
            get => this.configurationMode;
            set
            {
                // Once Status is Configured, any assignment is stored as Update; e.g. choosing New
                // while configured still stores Update, and the notification lets the binding show
                // the forced value.
                this.configurationMode = this.Status == StatusEnum.Configured ? ConfigureMode.Update : value;
                this.OnPropertyChanged("ConfigurationMode");
            }
        }

        public string ConfigFilePath
        {
            // Never returns null, which SplitConfigFilePath and the Migrate validation rely on.
            get => this.configFilePath ?? string.Empty;
            set
            {
                this.configFilePath = value;
                this.OnPropertyChanged("ConfigFilePath");
            }
        }

        #endregion

        #region Server Properties

        public string NewServer
        {
            get => this.newServer;
            set
            {
                // Selects the typed text before any checks, so a blank value or a name already in
                // the list still becomes the selection.
                this.SelectedServer = value;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    // Works on a copy; e.g. with list [A, B] typing C gives [A, B, C], and typing
                    // D next removes the earlier typed C, giving [A, B, D].
                    var servers = this.AvailableServers.ToList();
                    if (!servers.Contains(value))
                    {
                        // Replace previously entered server
                        if (!string.IsNullOrWhiteSpace(this.newServer) && servers.Contains(this.newServer))
                        {
                            servers.Remove(this.newServer);
                        }

                        servers.Add(value);
                        // Assigning the new list raises AvailableServers; the newServer field and
                        // its notification change only when a new name was added.
                        this.AvailableServers = servers;
                        this.newServer = value;
                        this.OnPropertyChanged("NewServer");
                    }
                }
            }
        }

        public string SelectedServer
        {
            get => this.selectedServer;
            set
            {
                this.selectedServer = value;
                this.OnPropertyChanged("SelectedServer");
            }
        }

        /// <summary>
        /// Builds an https base address with a trailing slash from the selected name, which may
        /// include a port such as "host:8443"; a name that does not form a valid URI makes the Uri
        /// constructor throw.
        /// </summary>
        public Uri ServerAddress => new Uri("https://" + this.SelectedServer + "/");

        #endregion

        #region Property: HasErrors

        /// <summary>
        /// Enable Configure button if there are no errors
        /// </summary>
        /// <remarks>Used by DelegateCommand to determine ICommand.CanExecute()</remarks>
        public override bool HasErrors
        {
            get
            {
                // Here the unpack rate only has to parse as an Int32; the zero-or-more rule is
                // enforced by IsValidUnpackRate when the Settings page is validated.
                bool unpackRateOk = int.TryParse(this.UnpackRate, out _);

                // With configuration options enabled, a server, a user name, a non-empty password
                // and a parseable unpack rate are all required; without them only the unpack rate
                // is checked.
                return this.EnableConfigurationOptions ?
                    string.IsNullOrEmpty(this.SelectedServer) ||
                    string.IsNullOrEmpty(this.UserName) ||
                    this.UserPassword == null ||
                    this.UserPassword.Length == 0 ||
                    unpackRateOk == false :
                    unpackRateOk == false;
            }
        }

        #endregion

        #region Server Address Validation

        /// <summary>
        /// Returns the collection of errors to display to the user
        /// </summary>
        /// <param name="propertyName">Name of property to perform validation</param>
        /// <returns>List of error messages</returns>
        public override IEnumerable GetErrors(string propertyName)
        {
            // Properties other than the four matched below get an empty list, meaning no errors.
            var errorsList = new List<string>();

            // Validate server info
            if (PropertySupport.MatchPropertyName(propertyName, () => this.SelectedServer))
            {
                if (string.IsNullOrEmpty(this.SelectedServer))
                {
                    errorsList.Add(Resources.CmdServerEmptyFailLongMessage);
                }
            }
            else if (PropertySupport.MatchPropertyName(propertyName, () => this.UserName))
            {
                if (string.IsNullOrEmpty(this.UserName))
                {
                    errorsList.Add(Resources.CmdUserCredFailLongMessage);
                }
            }
            else if (PropertySupport.MatchPropertyName(propertyName, () => this.UserPassword))
            {
                // A null password and an empty SecureString are both treated as missing, matching
                // HasErrors and the UserCredential page check.
                if (this.UserPassword == null || this.UserPassword.Length == 0)
                {
                    errorsList.Add(Resources.CmdUserCredFailLongMessage);
                }
            }
            else if (PropertySupport.MatchPropertyName(propertyName, () => this.UnpackRate))
            {
                bool unpackSpeedOk = int.TryParse(this.UnpackRate, out _);
                if (!unpackSpeedOk)
                {
                    errorsList.Add(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            Resources.UnpackRateInvalidLongMessage,
                            0,
                            int.MaxValue));
                }
            }

            return errorsList;
        }

        #endregion

        #region SsdpClient

        /// <summary>
        /// Disposing only stops any running discovery; the view model holds no other disposable
        /// state here.
        /// </summary>
        public void Dispose()
        {
            this.SsdpStopSearch();
        }

        /// <summary>
        /// Stops discovery when the view is hidden so the callback no longer rewrites
        /// AvailableServers.
        /// </summary>
        public void OnHidden()
        {
            this.SsdpStopSearch();
        }

        private void SsdpBeginSearch()
        {
            // Queued onto the UI dispatcher without waiting; any earlier client is stopped first
            // so only one search feeds the list.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                this.SsdpStopSearch();

                // Thumbprints of local certificate authorities, blanks dropped, compared
                // case-insensitively against the values reported by discovery.
                var certificates = X509Utilities.EnumerateCertificationAuthorities()
                    .Select(cer => cer.Thumbprint)
                    .Where(tp => !string.IsNullOrWhiteSpace(tp))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                this.ssdpClient = new SsdpClient(
                    x =>
                    {
                        // Keeps the keys of the entries whose value matches a local CA thumbprint;
                        // each callback rebuilds the whole list from the latest result.
                        var ls = x.Where(d => certificates.Contains(d.Value))
                            .Select(d => d.Key)
                            .ToList();

                        // Keep user entered new server
                        if (!string.IsNullOrWhiteSpace(this.NewServer))
                        {
                            // Without this, a discovery update would drop the server the user
                            // typed by hand.
                            ls.Add(this.NewServer);
                        }

                        // Update server list
                        this.AvailableServers = ls;
                    });

                // Search starts only after the callback is wired, so no result can arrive before
                // the handler exists.
                this.ssdpClient.BeginSearch();
            });
        }

        private void SsdpStopSearch()
        {
            // A second call finds the field null and does nothing.
            if (this.ssdpClient != null)
            {
                this.ssdpClient.Dispose();
                this.ssdpClient = null;
            }
        }

        #endregion

        #region User Credentials

        public string UserName
        {
            get => this.userName;
            set
            {
                this.userName = value;
                this.OnPropertyChanged("UserName");
                // Each user name change re-derives DomainName; DomainName itself raises no change
                // notification.
                this.DomainName = this.GetDomainNameFromUserName(value);
            }
        }

        public string DomainName
        {
            get => this.domainName;
            set => this.domainName = value;
        }

        public SecureString UserPassword
        {
            get => this.userPassword;
            set
            {
                this.userPassword = value;
                this.OnPropertyChanged("UserPassword");
            }
        }

        private string DomainUserName
        {
            get
            {
                if (!string.IsNullOrEmpty(this.UserName))
                {
                    if (this.UserName.StartsWith(@".\", StringComparison.Ordinal))
                    {
                        // Substring(1) keeps the backslash, so only the dot is replaced by the
                        // domain.
                        return this.DomainName + this.UserName.Substring(1);
                    }

                    if (!this.UserName.Contains(@"\") && !this.UserName.Contains("@"))
                    {
                        return this.DomainName + @"\" + this.UserName;
                    }

                    if (this.UserName.Contains("@"))
                    {
                        // The last "@" splits the account from the UPN suffix, so an account
                        // containing "@" keeps its earlier part.
                        var index = this.UserName.LastIndexOf("@", StringComparison.Ordinal);
                        var accountName = this.UserName.Substring(0, index);
                        return this.DomainName + @"\" + accountName;
                    }
                }

                return this.UserName;
            }
        }

        private string GetDomainNameFromUserName(string userName)
        {
            // Null or empty input skips the parsing and falls through to the machine domain or
            // host name below.
            if (!string.IsNullOrEmpty(userName))
            {
                if (userName.StartsWith(@".\", StringComparison.Ordinal))
                {
                    return this.machineHostName;
                }

                var index = userName.IndexOf(@"\", StringComparison.Ordinal);
                if (index != -1)
                {
                    return userName.Substring(0, index);
                }

                // Domain user is typically specified using User Principal Name e.g. user@domain.example
                index = userName.LastIndexOf("@", StringComparison.Ordinal);
                if (index != -1)
                {
                    return userName.Substring(index + 1);
                }
            }

            // A blank machine domain falls back to the host name, so the result is never the blank
            // domain.
            if (string.IsNullOrWhiteSpace(this.machineDomainName))
            {
                return this.machineHostName;
            }

            return this.machineDomainName;
        }

        #endregion

        #region AIM Configuration

        /// <summary>
        /// Read from IxrorioConfiguration at every access; nothing is cached here.
        /// </summary>
        public string ManagementServerUrl => IxrorioConfiguration.GetManagementServerAddress();

        public string ManagementIdentityServerUrl => IxrorioConfiguration.GetManagementServerOidcIssuer();

        #endregion

        #region ICommand

        public ICommand SelectConfigFileCommand
        {
            get
            {
                // Each command is created on first access and reused afterwards.
                return this.selectConfigFileCommand ?? (this.selectConfigFileCommand = new DelegateCommand(
                    p => this.SelectConfigFile(), p => true));
            }
        }

        public ICommand ConfigureCommand
        {
            get
            {
                // CanExecute follows CanExecuteConfigureCommand, so the command can run only while
                // the last page is selected.
                return this.configureCommand ?? (this.configureCommand = new DelegateCommand(
                    (p) => this.ExecuteConfigureOnUserInterface(), (p) => this.CanExecuteConfigureCommand));
            }
        }

        public ICommand SelectFolderCommand
        {
            get
            {
                return this.selectFolderCommand ?? (this.selectFolderCommand = new DelegateCommand(
                    p => this.SelectFolder(), (p) => true));
            }
        }

        public bool ShouldCreateBindingCertificate { get; set; }

        protected override string ServiceName => "TorlerenDeploymentClient";

        /// <summary>
        /// True only on the final page, e.g. with five pages only at index 4.
        /// </summary>
        public bool CanExecuteConfigureCommand => this.PageCount - 1 == this.SelectedPageIndex;

        public ICommand HelpCommand
        {
            get
            {
                return this.helpCommand ?? (this.helpCommand = new DelegateCommand(
                    p =>
                    {
                        // Only a Win32Exception from the help viewer is logged as a warning; other
                        // exceptions leave the command.
                        HelpTopicId helpTopic = HelpTopicId.DeploymentClient;
                        try
                        {
                            this.HelpViewer.Value.ShowHelp(helpTopic);
                        }
                        catch (Win32Exception)
                        {
                            this.LogMessage(
                                string.Format(CultureInfo.InvariantCulture, Resources.CmdHelpFailedLongMessage, helpTopic),
                                Resources.CmdHelpFailedShortMessage,
                                Resources.CmdHelpFailedAction,
                                "Warning");
                        }
                    },
                    p => true));
            }
        }
        #endregion

        #region Navigation Overrides

        /// <summary>
        /// Process selected page to see if we need to skip displaying
        /// </summary>
        /// <remarks>Operation <see cref="ConfigureMode.Update"/> mode should skip all pages except the last to save the new configuration settings</remarks>
        /// <param name="pageIndex">Page at clicked index</param>
        /// <param name="nextPage">True if next page after ValidatePageInput() is true, false if previous page</param>
        /// <returns>Destination page after all skips have been applied</returns>
        protected override int SkipPages(int pageIndex, bool nextPage)
        {
            // Redirects the landing page by mode: Connect becomes Finish in Migrate and Settings
            // in Update; UserCredential becomes Start when options are disabled; Settings becomes
            // Start in Migrate. E.g. in Migrate, Next from Start lands on Connect and jumps to
            // Finish, and Back from Finish lands on Settings and jumps to Start.
            switch ((PageIndex)pageIndex)
            {
                case PageIndex.Connect:
                    if (this.ConfigurationMode == ConfigureMode.Migrate)
                    {
                        pageIndex = (int)PageIndex.Finish;
                    }
                    else if (this.ConfigurationMode == ConfigureMode.Update)
                    {
                        pageIndex = (int)PageIndex.Settings;
                    }

                    break;
                case PageIndex.UserCredential:
                    // Clean install needs user to enter config file path
                    if (!this.EnableConfigurationOptions)
                    {
                        pageIndex = (int)PageIndex.Start;
                    }

                    break;
                case PageIndex.Settings:
                    if (this.ConfigurationMode == ConfigureMode.Migrate)
                    {
                        pageIndex = (int)PageIndex.Start;
                    }

                    // Only show last page after configured to update optional settings
                    if (this.Status == StatusEnum.Configured)
                    {
                        // Side effect while navigating: the mode is switched to Update when
                        // already configured, which the ConfigurationMode setter would force
                        // anyway.
                        this.ConfigurationMode = ConfigureMode.Update;
                    }

                    break;
                default:
                    // Do nothing
                    break;
            }

            return pageIndex;
        }

        #endregion

        #region Model

        /// <summary>
        /// Throws an exception if the model can not be initialized for another reason. This is called at the end of the constructor.
        /// </summary>
        /// <remarks>This is how we display configuration errors on first display</remarks>
        protected override void InitializeModel()
        {
            // Captured before anything sets UserName, because GetDomainNameFromUserName reads both
            // machine names.
            this.machineHostName = Dns.GetHostName();
            this.machineDomainName = Environment.UserDomainName;

            this.GotoFirstPage();
            using (ClientAppSettings tempAppSetting = new ClientAppSettings(this.TargetAppSettingsFile))
            {
                // A clean install turns the configuration options on; an existing install starts
                // with them off.
                this.EnableConfigurationOptions = tempAppSetting.IsCleanInstall();

                // Without a valid client port binding the wizard logs an error and returns early:
                // no discovery starts and no settings are read. Status becomes Warning only on
                // existing installs.
                this.CanConfig = tempAppSetting.HasValidPortBinding(isServer: false, ixrorioPort: IxrorioConfiguration.Port);
                if (!this.CanConfig)
                {
                    LogMessage(Resources.ConfigIXRORIONotConfiguredLongMessage, Resources.ConfigIXRORIONotConfiguredShortMessage, Resources.ConfigIXRORIONotConfiguredAction, "Error");
                    if (!this.EnableConfigurationOptions)
                    {
                        this.Status = StatusEnum.Warning;
                    }

                    return;
                }

                if (this.EnableConfigurationOptions)
                {
                    // Clean install path: mark NotConfigured, start server discovery, and show the
                    // settings' deployed project path.
                    this.Status = StatusEnum.NotConfigured;

                    // Find hosts publishing a certificate issuded by trusted a trusted CA available on this machine
                    this.SsdpBeginSearch();

                    this.DeployedProjectPath = tempAppSetting.DeployedProjectPath;
                }
                else
                {
                    try
                    {
                        // We want exception informing user to run as administrator
                        tempAppSetting.Read();
                        // Values are copied to the UI before Validate runs, so they stay visible
                        // even when validation throws.
                        this.UnpackRate = tempAppSetting.UnpackRate.ToString(CultureInfo.InvariantCulture);
                        this.DeployedProjectPath = tempAppSetting.DeployedProjectPath;

                        tempAppSetting.Validate();
                        // A valid existing configuration takes its status from the service's
                        // current state.
                        this.Status = this.CheckServiceStatus;
                    }
                    catch (DeploymentConfigurationException ex)
                    {
                        this.Status = StatusEnum.Error;
                        LogMessage(
                            Resources.ConfigValidateFailedLongMessage + Environment.NewLine + Environment.NewLine + ex,
                            Resources.ConfigValidateFailedShortMessage,
                            Resources.ConfigValidateFailedAction,
                            "Error");
                        // Turning options back on lets the user enter a full new configuration and
                        // also switches the finish-page text.
                        this.EnableConfigurationOptions = true;
                    }
                }
            }
        }

        #endregion

        #region Page Process

        /// <summary>
        /// Display the first page on window startup
        /// </summary>
        private void GotoFirstPage()
        {
            // Only acts when not already on Start; assignments made off the UI thread are
            // marshalled with a blocking Invoke.
            if (this.SelectedPageIndex != (int)PageIndex.Start)
            {
                // Finish page is special: Owning of controls transferred to last page of entry wizard
                // When used in installer, the installer will temporarily become owner of these controls so user can make changes
                // If config utility is run while already configured, the user has to visit the pages one-by-one, so 
                // we need to go back to first page.
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    this.SelectedPageIndex = (int)PageIndex.Start;
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(() => this.SelectedPageIndex = (int)PageIndex.Start);
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Exception is logged and ignored")]
        private void ExecuteConfigureOnUserInterface()
        {
            // The stop prompt runs synchronously on the UI thread; a declined stop returns without
            // touching Status.
            if (!Application.Current.Dispatcher.Invoke(() => this.StopServiceIfRunning()))
            {
                return;
            }

            try
            {
                // Execute configuration
                using (var task = Task.Run(() => this.ApplyClientConfiguration()))
                {
                    this.Status = task.Result;
                }
            }
            catch
            {
                // Exception already handled
            }

            // Clear config path, as we have finished updating configuration
            if (this.Status == StatusEnum.Configured)
            {
                // After success the migrate path and options are cleared and the mode becomes
                // Update, so a later run only edits the optional settings.
                this.ConfigFilePath = string.Empty;
                this.EnableConfigurationOptions = false;
                this.IsConfigured = true;
                this.ConfigurationMode = ConfigureMode.Update;
            }
        }

        /// <summary>
        /// Ask the user to stop the service if it is running
        /// </summary>
        /// <returns>True if configuration can continue, false if user declined to stop the service</returns>
        private bool StopServiceIfRunning()
        {
            // Reads existing settings only when not a clean install, so ServiceRestartTimeout
            // comes from the file when present; a service that is not running returns true without
            // a prompt.
            using (ClientAppSettings tempAppSetting = new ClientAppSettings(this.TargetAppSettingsFile))
            {
                if (!tempAppSetting.IsCleanInstall())
                {
                    tempAppSetting.Read();
                }

                if (ServiceHelper.IsServiceStarted(this.ServiceName)
                    && !ServiceHelper.StopServiceMessageBox(
                        Application.Current.MainWindow,
                        Resources.CmdConfigStoppingServiceMessageBoxMessage,
                        string.Format(CultureInfo.InvariantCulture, Resources.CmdConfigStoppingServiceMessageBoxCaption, this.ServiceName),
                        this.ServiceName,
                        tempAppSetting.ServiceRestartTimeout))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Validate property values entered by user on given page
        /// </summary>
        /// <param name="pageIndex">Page to validate</param>
        /// <returns>True if page input is valid, false if user needs to take action</returns>
        private bool ValidatePageInput(int pageIndex)
        {
            switch ((PageIndex)pageIndex)
            {
                case PageIndex.Start:
                    // Migrate mode needs an existing config file that validates; its settings are
                    // kept in existingAppConfig for import when configuring.
                    if (this.ConfigurationMode == ConfigureMode.Migrate)
                    {
                        if (string.IsNullOrWhiteSpace(this.ConfigFilePath) || !File.Exists(this.configFilePath))
                        {
                            this.LogMessage(
                                Resources.AppConfigFilePathFailLongMessage,
                                Resources.AppConfigFilePathFailShortMessage,
                                Resources.AppConfigFilePathFailAction,
                                "Error");
                            return false;
                        }

                        using (ClientAppSettings appSetting = new ClientAppSettings(this.ConfigFilePath))
                        {
                            try
                            {
                                appSetting.Validate();
                                this.existingAppConfig = appSetting.ReadAppSettings();
                            }
                            catch (DeploymentConfigurationException ex)
                            {
                                // A validation failure sets Error status and blocks the move off
                                // the Start page.
                                this.Status = StatusEnum.Error;
                                this.LogMessage(
                                    Resources.ConfigValidateFailedLongMessage + Environment.NewLine + Environment.NewLine + ex,
                                    Resources.ConfigValidateFailedShortMessage,
                                    Resources.ConfigValidateFailedAction,
                                    "Error");
                                return false;
                            }
                        }
                    }

                    break;

                case PageIndex.Connect:
                    // A blank server blocks the move off the Connect page before any settings file
                    // is opened.
                    if (string.IsNullOrWhiteSpace(this.SelectedServer))
                    {
                        this.LogMessage(
                            Resources.CmdServerEmptyFailLongMessage,
                            Resources.CmdServerEmptyFailShortMessage,
                            Resources.CmdServerEmptyFailAction,
                            "Error");

                        return false;
                    }

                    using (ClientAppSettings tempAppSetting = new ClientAppSettings(this.TargetAppSettingsFile))
                    {
                        if (!tempAppSetting.IsCleanInstall())
                        {
                            tempAppSetting.Read();

                            // On an existing install pointed at a different server, the data cache
                            // and config file are reset here while navigating, before Configure
                            // runs.
                            if (!tempAppSetting.IsSameDeploymentServer(this.ServerAddress))
                            {
                                // Disconnect from old tempAppSetting
                                tempAppSetting.NodeResetConfiguration(
                                    dataCache: true,
                                    database: false,
                                    certificate: false,
                                    configFile: true,
                                    portBinding: false,
                                    urlAcl: false);
                            }
                        }
                    }

                    break;

                case PageIndex.UserCredential:
                    // Requires a user name and a non-empty password; a null SecureString counts as
                    // empty.
                    if (string.IsNullOrEmpty(this.UserName) || this.UserPassword == null || this.UserPassword.Length == 0)
                    {
                        this.LogMessage(
                            Resources.CmdUserCredFailLongMessage,
                            Resources.CmdUserCredFailShortMessage,
                            Resources.CmdUserCredFailAction,
                            "Error");

                        return false;
                    }

                    break;
                case PageIndex.Settings:
                    // The unpack rate must be a non-negative Int32 before the folder is checked.
                    if (!this.IsValidUnpackRate)
                    {
                        this.LogMessage(
                            string.Format(CultureInfo.InvariantCulture, Resources.UnpackRateInvalidLongMessage, 0, int.MaxValue),
                            Resources.UnpackRateInvalidShortMessage,
                            Resources.UnpackRateInvalidAction,
                            "Error");

                        return false;
                    }

                    try
                    {
                        // Directory.Exists is false for an empty path, so a blank folder is
                        // rejected; an existing folder is stored as its full path.
                        if (Directory.Exists(this.DeployedProjectPath))
                        {
                            this.DeployedProjectPath = Path.GetFullPath(this.DeployedProjectPath);
                        }
                        else
                        {
                            this.LogMessage(
                                Resources.ConfigDeployFolderInvalidLongMessage,
                                Resources.ConfigDeployFolderInvalidShortMessage,
                                Resources.ConfigDeployFolderInvalidAction,
                                "Error");
                            return false;
                        }
                    }
                    catch (Exception exception)
                    {
                        // Any exception while checking or normalizing the folder is logged with
                        // its details and sets Error status.
                        this.LogMessage(
                            Resources.ConfigDeployFolderInvalidLongMessage + Environment.NewLine + Environment.NewLine + exception,
                            Resources.ConfigDeployFolderInvalidShortMessage,
                            Resources.ConfigDeployFolderInvalidAction,
                            "Error");
                        this.Status = StatusEnum.Error;
                        return false;
                    }

                    break;
                default:
                    // Assume valid
                    break;
            }

            return true;
        }
        #endregion

        #region Select Path

        private void SplitConfigFilePath(out string parentPath, out string fileName)
        {
            // Three outcomes: an existing directory is used with no file name; an existing parent
            // folder is used with the file name only if that file exists; otherwise
            // CommonApplicationData with no file name. E.g. "C:\cfg\x.config" with C:\cfg present
            // but no file gives C:\cfg and an empty name.
            fileName = string.Empty;

            if (!string.IsNullOrWhiteSpace(this.ConfigFilePath))
            {
                if (Directory.Exists(this.ConfigFilePath))
                {
                    parentPath = this.ConfigFilePath;
                    return;
                }

                parentPath = Path.GetDirectoryName(this.ConfigFilePath);
                if (parentPath != null && Directory.Exists(parentPath))
                {
                    fileName = File.Exists(this.ConfigFilePath) ? Path.GetFileName(this.ConfigFilePath) : string.Empty;
                    return;
                }
            }

            parentPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }

        /// <summary>
        /// Select Client Config File
        /// </summary>
        private void SelectConfigFile()
        {
            this.SplitConfigFilePath(out var folderPath, out var fileName);

            // The filter accepts only files named exactly like the service executable config.
            var openDialog = new OpenFileDialog
            {
                InitialDirectory = folderPath,
                FileName = fileName,
                Filter = $"{Resources.DialogConfigFileFilter}|{ConfigFile}",
                Title = Resources.DialogTitleOpenClientConfigFile
            };

            var dialogResult = openDialog.ShowDialog();
            // ShowDialog returns a nullable bool; only an explicit true replaces ConfigFilePath.
            if (dialogResult.HasValue && dialogResult.Value == true)
            {
                this.ConfigFilePath = openDialog.FileName;
            }
        }

        private void SelectFolder()
        {
            // The WinForms dialog is disposed by the using block after use.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = Resources.ConfigDeployFolderDescription,
                ShowNewFolderButton = true
            })
            {
                // Opens the dialog at the current folder when one is set.
                if (!string.IsNullOrEmpty(this.DeployedProjectPath))
                {
                    dialog.SelectedPath = this.DeployedProjectPath;
                }

                // A cancelled dialog or a blank selection leaves DeployedProjectPath unchanged.
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK 
                    && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    this.DeployedProjectPath = dialog.SelectedPath;
                }
            }
        }
        #endregion

        #region Helpers

        private string GetFullyQualifiedAimServerAddress()
        {
            // Falls back to the management server URL when no identity issuer is configured.
            if (string.IsNullOrWhiteSpace(this.ManagementIdentityServerUrl))
            {
                return this.ManagementServerUrl;
            }

            var managementIdentityServerUri = new Uri(this.ManagementIdentityServerUrl);
            return managementIdentityServerUri.GetLeftPart(UriPartial.Authority);
        }

        /// <summary>
        /// Apply configuration settings to service
        /// </summary>
        /// <returns>Configured if successful</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Capture all exceptions in message logger")]
        private async Task<StatusEnum> ApplyClientConfiguration()
        {
            // Reads current or imported settings, registers a new client with AIM and the server
            // when needed, registers again with the device's own client ID, writes the settings
            // and starts the service. Any exception is logged and yields Error.
            try
            {
                // Fix zh-CN culture info UI
                Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;

                // The binding certificate choice is copied from ShouldCreateBindingCertificate
                // before any settings work.
                ClientAppSettings systemAppSetting = new ClientAppSettings(this.TargetAppSettingsFile)
                {
                    CreateBindingCertificate = ShouldCreateBindingCertificate
                };

                using (systemAppSetting)
                {
                    // Initialize settings
                    if (!systemAppSetting.IsCleanInstall() || (this.ConfigurationMode == ConfigureMode.Migrate && systemAppSetting.Import(this.existingAppConfig)))
                    {
                        // Existing installs are read directly; on a clean install in Migrate mode
                        // Import runs first and a successful import is then read. Because of the
                        // short-circuit, Import is never called when the install is not clean.
                        systemAppSetting.Read();
                    }

                    // Set on every run, so later registration calls use the identity server's
                    // authority or the management URL.
                    systemAppSetting.AimServerAddress = this.GetFullyQualifiedAimServerAddress();

                    // Register with AIM & OPC IXRORIO Server
                    if (this.EnableConfigurationOptions && this.ConfigurationMode != ConfigureMode.Migrate)
                    {
                        // Only a fresh registration, with options enabled and not Migrate,
                        // initialises the server address and port and creates a new secret; Update
                        // and Migrate reuse the stored device ID and secret.
                        systemAppSetting.ConfigurationInit(this.ServerAddress, IxrorioConfiguration.Port);
                        // "N" formats the GUID as 32 hex digits without hyphens.
                        var applicationSecret = Guid.NewGuid().ToString("N");
                        // Stored before registration so the later GetApplicationSecret call reads
                        // back this same value.
                        SecureConfiguration.SetApplicationSecret(ApplicationId, new NetworkCredential(string.Empty, applicationSecret).SecurePassword);

                        if (!this.RegisterWithAim(systemAppSetting, this.clientCredentials.UserName, this.clientCredentials.Password, resourceOwnerFlow: true))
                        {
                            return StatusEnum.Error;
                        }

                        // Device registration returns the device ID; the callbacks supply the
                        // client credentials and the domain-qualified user with the password.
                        var deviceId = await systemAppSetting.Register(
                            systemAppSetting.DeploymentServerUrl.ToString(),
                            systemAppSetting.DeviceAddress.ToString(),
                            systemAppSetting.AimServerAddress,
                            () => this.clientCredentials,
                            () => new NetworkCredential(this.DomainUserName, this.UserPassword),
                            applicationSecret);

                        systemAppSetting.DeviceId = deviceId;
                        this.LogMessage(
                            Resources.CmdRegisterOkLongMessage,
                            Resources.CmdRegisterOkShortMessage,
                            string.Empty,
                            "Info");
                    }

                    // Builds the device's client ID, e.g. device ID 42 gives "DeploymentNode.42",
                    // and reads back the stored secret for a client-credentials registration.
                    var clientId = $"{ApplicationId}.{systemAppSetting.DeviceId}";
                    var clientSecret = new NetworkCredential(string.Empty, SecureConfiguration.GetApplicationSecret(ApplicationId)).Password;
                    if (!this.RegisterWithAim(systemAppSetting, clientId, clientSecret, resourceOwnerFlow: false))
                    {
                        return StatusEnum.Error;
                    }

                    // Update required settings
                    systemAppSetting.UnpackRate = long.Parse(this.UnpackRate);
                    systemAppSetting.DeployedProjectPath = this.DeployedProjectPath;
                    systemAppSetting.Update();

                    // The service start result becomes the final status of the whole operation.
                    return this.StartService(systemAppSetting.ServiceRestartTimeout);
                }
            }
            catch (Exception ex)
            {
                this.LogMessage(
                    Resources.CmdRegisterFailLongMessage + Environment.NewLine + Environment.NewLine + ex,
                    Resources.CmdRegisterFailShortMessage,
                    Resources.CmdRegisterFailAction,
                    "Error");
            }

            // Reached only after a caught exception; the caller then stores the returned Error
            // again from task.Result.
            this.Status = StatusEnum.Error;
            return this.Status;
        }

        /// <summary>
        /// Register application with AIM
        /// </summary>
        /// <param name="systemAppSetting"><see cref="ClientAppSettings"/> instance</param>
        /// <param name="clientId">Client ID</param>
        /// <param name="clientSecret">Client secret</param>
        /// <param name="resourceOwnerFlow"><see langword="true"/> if using resource owner grant</param>
        /// <returns>True on success, false otherwise</returns>
        private bool RegisterWithAim(ClientAppSettings systemAppSetting, string clientId, string clientSecret, bool resourceOwnerFlow)
        {
            // Maps failures to specific messages in catch order: a message containing "Forbidden",
            // then an inner message equal to "invalid_grant" ignoring case, then
            // UriFormatException, then anything else. Every failure returns false rather than
            // throwing.
            try
            {
                systemAppSetting.RegisterWithAim(clientId, clientSecret, resourceOwnerFlow, this.DomainUserName, this.UserPassword);

                return true;
            }
            catch (Exception e) when (e.Message.Contains("Forbidden"))
            {
                // Display message and return
                this.LogMessage(
                    Resources.CmdConfigureFailed_AimRegistration_Unauthorized_User_LongMessage,
                    Resources.CmdConfigureFailed_AimRegistration_Unauthorized_User_ShortMessage,
                    Resources.CmdConfigureFailed_AimRegistration_Unauthorized_User_Action,
                    "Error");

                return false;
            }
            catch (Exception e) when (string.Compare(e.InnerException.Message, "invalid_grant", StringComparison.OrdinalIgnoreCase) == 0)
            {
                // Display message and return
                this.LogMessage(
                    string.Format(Resources.CmdConfigureFailed_AimRegistration_Invalid_Username_Or_Password_LongMessage, systemAppSetting.AimServerAddress),
                    Resources.CmdConfigureFailed_AimRegistration_Invalid_Username_Or_Password_ShortMessage,
                    Resources.CmdConfigureFailed_AimRegistration_Invalid_Username_Or_Password_Action,
                    "Error");

                return false;
            }
            catch (UriFormatException)
            {
                // Display message and return
                this.LogMessage(
                    Resources.CmdConfigureFailed_AimInvalidUri_LongMessage,
                    Resources.CmdConfigureFailed_AimInvalidUri_ShortMessage,
                    Resources.CmdConfigureFailed_AimInvalidUri_Action,
                    "Error");

                return false;
            }
            catch (Exception)
            {
                // Display message and return
                this.LogMessage(
                    Resources.CmdConfigureFailed_AimRegistration_Exception_LongMessage,
                    Resources.CmdConfigureFailed_AimRegistration_Exception_ShortMessage,
                    Resources.CmdConfigureFailed_AimRegistration_Exception_Action,
                    "Error");

                return false;
            }
        }

        private StatusEnum StartService(int timeoutMilliseconds)
        {
            // Passes three message callbacks for automatic start mode, configuration success and
            // start failure, and returns the status that ServiceHelper.StartService reports.
            return ServiceHelper.StartService(
                ServiceName,
                timeoutMilliseconds,
                () => this.LogMessage(
                  string.Format(CultureInfo.InvariantCulture, Resources.CmdStartModeOkLongMessage, ServiceName, Resources.ServiceModeAutomatic),
                  string.Format(CultureInfo.InvariantCulture, Resources.CmdStartModeOkShortMessage, ServiceName, Resources.ServiceModeAutomatic),
                  string.Empty,
                  "Info"),
                () => this.LogMessage(
                    Resources.CmdConfigureOkLongMessage,
                    Resources.CmdConfigureOkShortMessage,
                    Resources.CmdConfigureOkAction,
                    "Info"),
                () => this.LogMessage(
                    string.Format(CultureInfo.InvariantCulture, Resources.CmdStartFailLongMessage, ServiceName),
                    string.Format(CultureInfo.InvariantCulture, Resources.CmdStartFailShortMessage, ServiceName),
                    string.Format(CultureInfo.InvariantCulture, Resources.CmdStartFailAction, ServiceName),
                    "Warning"));
        }
        #endregion

        #region Page Index

        /// <summary>
        /// Values must match the order of steps and isPageSelected, because SelectedPageIndex and
        /// the navigation methods cast between int and this enum.
        /// </summary>
        private enum PageIndex
        {
            Start = 0,
            Connect = 1,
            UserCredential = 2,
            Settings = 3,
            Finish = 4,
        }

        #endregion
    }
}
