/*
 * A WPF wizard view model that configures the deployment server's Windows service. InitializeModel
 * reads any existing settings to tell a clean install from a configured one. Page moves pass
 * through OnPageChanging, which validates the page being left and tells the host when to enable
 * Configure, and SkipPages, which hides pages the mode does not need. The configure mode (New,
 * Update or Migrate) is shared by the page checks, the page skipping and ExecuteConfigure.
 * ExecuteConfigure stops a running service, then ApplyServerConfiguration writes addresses,
 * certificates, the port binding, the identity server registration, the database password and the
 * firewall rule through ServerAppSettings, and finally applies the start option.
 */
namespace JaldeMex.Asb.Deployment.Configurator.ServerConfig
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Security;
    using System.ServiceProcess;
    using System.Windows;
    using System.Windows.Input;
    using IWWPluginInterfaces;
    using JaldeMex.Asb.Core;
    using JaldeMex.Asb.Deployment.Configurator.Common;
    using JaldeMex.Asb.Deployment.Configurator.Model;
    using JaldeMex.Asb.Deployment.Configurator.ServerConfig.Properties;
    using JaldeMex.Asb.Deployment.Core.Common;
    using Torleren.Configurator.OpcUaServer;

    /// <summary>
    /// How the deployment server service is started once configured.
    /// </summary>
    public enum ServiceStartOption
    {
        Automatic,
        Manual,
        /// <summary>
        /// StartAfterConfigure starts the service at once; Automatic and Manual only set the start
        /// mode.
        /// </summary>
        StartAfterConfigure,
    }

    /// <summary>
    /// The deployment server wizard: Start (service start mode; an older settings file to migrate),
    /// Login (user registering the server with the identity server), Settings (database password,
    /// port, rate limit, firewall), Finish. Configure applies it through ServerAppSettings.
    /// </summary>
    public sealed class ServerConfigViewModel : BaseWizardViewModel, IDisposable
    {
        /// <summary>
        /// The request key sent to the host with "true" or "false" to switch its Configure button.
        /// </summary>
        private const string EnableConfigureRequest = "setconfigurebuttonenabled";
        /// <summary>
        /// Looked for in the service's working directory to find the real settings file.
        /// </summary>
        private const string ConfigFile = "MELSALIO.Asb.Deployment.Server.WindowsService.exe.config";
        /// <summary>
        /// The client id registered with the identity server, paired with a freshly generated
        /// secret.
        /// </summary>
        private const string ApplicationId = "DeploymentServer";
        private const string FirewallRuleName = "Torleren Deployment Server";
        /// <summary>
        /// Port and rate limit are kept as text and checked by IsValidPort and IsValidRateLimit.
        /// </summary>
        private const string DefaultPort = "443";

        /// <summary>
        /// steps and isPageSelected run in parallel, one entry per PageIndex value; Start is
        /// selected first.
        /// </summary>
        private readonly ObservableCollection<string> steps = new ObservableCollection<string>() { Resources.ConfigStepStart, Resources.ConfigStepAuthorize, Resources.ConfigStepSettings, Resources.ConfigStepFinish };
        private readonly ObservableCollection<bool> isPageSelected = new ObservableCollection<bool>() { true, false, false, false };
        /// <summary>
        /// Set by the internal constructor (visible to the test assembly) or looked up once by
        /// TargetAppSettingsFile.
        /// </summary>
        private string targetAppSettingsFile;
        private string versionString;
        private string configFilePath = string.Empty;
        private string userName = string.Empty;
        private SecureString userPassword;
        private SecureString databasePassword;
        private SecureString confirmDatabasePassword;
        private string portNumber = DefaultPort;
        /// <summary>
        /// Default limit of 10000, written as invariant text.
        /// </summary>
        private string perConnectionRateLimit = 10000L.ToString(CultureInfo.InvariantCulture);
        private bool addPortToFirewall = true;
        private ServiceStartOption startOption = ServiceStartOption.StartAfterConfigure;
        private ConfigureMode configurationMode;
        private bool isConfigured;
        private DelegateCommand configureCommand;
        /// <summary>
        /// Filled by the Start page check in Migrate mode and handed to Import when configuring; it
        /// stays null unless the Start page was passed in that mode.
        /// </summary>
        private IDictionary<string, string> existingAppConfig;

        public ServerConfigViewModel(IWWFeatureLogger logger)
            : base(logger)
        {
        }

        internal ServerConfigViewModel(IWWFeatureLogger logger, string appSettingsFile)
            : base(logger)
        {
            // Points the view model at a given settings file, so the lookup through the service's
            // own config is skipped.
            this.targetAppSettingsFile = appSettingsFile;
        }

        public override ObservableCollection<string> Steps => this.steps;

        public override ObservableCollection<bool> IsPageSelected => this.isPageSelected;

        /// <summary>
        /// Used to control the service and to find its working directory under the services
        /// registry key.
        /// </summary>
        protected override string ServiceName => "TorlerenDeploymentServer";

        public IWWFeatureHost Host { get; set; }

        /// <summary>
        /// Shown in both database password boxes of a configured server; while they hold it the
        /// password is not changed.
        /// </summary>
        public Guid FakePassword { get; } = Guid.NewGuid();

        /// <summary>
        /// When false, the database password is neither checked on the Settings page nor applied by
        /// ApplyDatabasePassword.
        /// </summary>
        public bool ShouldUpdatePassword { get; set; }

        /// <summary>
        /// A new install explains the review of the pages; a configured one only the Configure button.
        /// </summary>
        public override bool EnableConfigurationOptions
        {
            get => base.EnableConfigurationOptions;
            set
            {
                base.EnableConfigurationOptions = value;
                // Swaps the finish page text whenever the options are switched on or off.
                this.ConfigStepExplainFinishText = value ? Resources.ExplainFinish : Resources.ExplainFinish2;
            }
        }

        public bool IsCleanInstall
        {
            get
            {
                // Opens and disposes a fresh settings object on every read, so the answer reflects
                // the file at that moment.
                using (var settings = this.OpenSettings())
                {
                    return settings.IsCleanInstall();
                }
            }
        }

        public bool IsConfigured
        {
            get => this.isConfigured;
            set
            {
                this.isConfigured = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// New or Update as the install is found; a settings file chosen on a new install makes it
        /// Migrate.
        /// </summary>
        public ConfigureMode ConfigurationMode
        {
            get => this.configurationMode;
            set
            {
                this.configurationMode = value;
                this.OnPropertyChanged();
            }
        }

        public string ConfigFilePath
        {
            get => this.configFilePath;
            set
            {
                // Null is stored as empty. Outside Update mode the path picks the mode:
                // "C:\old\app.config" gives Migrate, empty or whitespace gives New; in Update the
                // mode is left alone.
                this.configFilePath = value ?? string.Empty;
                if (this.ConfigurationMode != ConfigureMode.Update)
                {
                    this.ConfigurationMode = string.IsNullOrWhiteSpace(this.configFilePath) ? ConfigureMode.New : ConfigureMode.Migrate;
                }

                this.OnPropertyChanged();
            }
        }

        public ServiceStartOption StartOption
        {
            get => this.startOption;
            set
            {
                this.startOption = value;
                this.OnPropertyChanged();
            }
        }

        public string UserName
        {
            get => this.userName;
            set
            {
                this.userName = value;
                this.OnPropertyChanged();
            }
        }

        public SecureString UserPassword
        {
            get => this.userPassword;
            set
            {
                this.userPassword = value;
                this.OnPropertyChanged();
            }
        }

        public SecureString DatabasePassword
        {
            get => this.databasePassword;
            set
            {
                this.databasePassword = value;
                this.OnPropertyChanged();
            }
        }

        public SecureString ConfirmDatabasePassword
        {
            get => this.confirmDatabasePassword;
            set
            {
                this.confirmDatabasePassword = value;
                this.OnPropertyChanged();
            }
        }

        public string PortNumber
        {
            get => this.portNumber;
            set
            {
                this.portNumber = value;
                this.OnPropertyChanged();
            }
        }

        public string PerConnectionRateLimit
        {
            get => this.perConnectionRateLimit;
            set
            {
                this.perConnectionRateLimit = value;
                this.OnPropertyChanged();
            }
        }

        public bool AddPortToFirewall
        {
            get => this.addPortToFirewall;
            set
            {
                this.addPortToFirewall = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Read once from the executing assembly's file version and then cached.
        /// </summary>
        public string VersionString => this.versionString ??= FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

        /// <summary>
        /// Executable only on the last page: with four pages, only at index 3 (Finish).
        /// </summary>
        public ICommand ConfigureCommand => this.configureCommand ??= new DelegateCommand(p => this.ExecuteConfigure(), p => this.PageCount - 1 == this.SelectedPageIndex);

        /// <summary>
        /// Only port and rate limit count here; passwords are checked when leaving the Settings
        /// page.
        /// </summary>
        public override bool HasErrors => !this.IsValidPort || !this.IsValidRateLimit;

        /// <summary>
        /// NumberStyles.None accepts digits only, no sign, space or separators. "443" passes;
        /// "+443", " 443", "0" and "70000" fail.
        /// </summary>
        private bool IsValidPort => int.TryParse(this.PortNumber, NumberStyles.None, CultureInfo.InvariantCulture, out var port) && port > 0 && port <= ushort.MaxValue;

        /// <summary>
        /// Any digit string that fits in a long passes, "0" included.
        /// </summary>
        private bool IsValidRateLimit => long.TryParse(this.PerConnectionRateLimit, NumberStyles.None, CultureInfo.InvariantCulture, out _);

        private string TargetAppSettingsFile
        {
            get
            {
                // The service's own .config names the real settings file in AppSettingsFilePath.
                if (string.IsNullOrEmpty(this.targetAppSettingsFile))
                {
                    using (var manager = new AppSettingsManager(Path.Combine(ServiceHelper.GetServiceAssemblyWorkingDirectory(@"SYSTEM\CurrentControlSet\Services", this.ServiceName), ConfigFile)))
                    {
                        this.targetAppSettingsFile = manager.ReadAppSetting("AppSettingsFilePath");
                    }
                }

                return this.targetAppSettingsFile;
            }
        }

        public override IEnumerable GetErrors(string propertyName)
        {
            var errors = new List<string>();
            // Yields at most one message, and only for the port or rate limit names, compared
            // ordinally; other names get an empty list.
            if (PropertySupport.MatchPropertyName(propertyName, () => this.PortNumber) && !this.IsValidPort)
            {
                errors.Add(Resources.CmdPortFailLongMessage);
            }
            else if (PropertySupport.MatchPropertyName(propertyName, () => this.PerConnectionRateLimit) && !this.IsValidRateLimit)
            {
                errors.Add(Resources.PerConnectionRateLimitInvalidShortMessage);
            }

            return errors;
        }

        public void Dispose()
        {
        }

        protected override void LogServiceStatusWarning()
        {
            this.LogMessage(Resources.ConfigServiceNotStartedLongMessage, Resources.ConfigServiceNotStartedShortMessage, Resources.CmdStartFailAction, "Warning");
        }

        /// <summary>
        /// Shows the current settings of a configured server, validating them.
        /// </summary>
        protected override void InitializeModel()
        {
            this.SelectedPageIndex = (int)PageIndex.Start;
            using (var settings = this.OpenSettings())
            {
                // A clean install turns the options on and reads nothing; a configured one shows
                // its saved values below.
                this.EnableConfigurationOptions = settings.IsCleanInstall();
                if (this.EnableConfigurationOptions)
                {
                    this.Status = StatusEnum.NotConfigured;
                    return;
                }

                try
                {
                    settings.Read();
                    // The saved port and rate limit are shown before Validate runs, so they stay
                    // visible even if validation throws.
                    this.PortNumber = settings.BindingAddress.Port.ToString(CultureInfo.InvariantCulture);
                    this.PerConnectionRateLimit = settings.PerConnectionRateLimit.ToString(CultureInfo.InvariantCulture);
                    settings.Validate();
                    // With valid settings the status follows the service's current state.
                    this.Status = this.CheckServiceStatus;
                }
                catch (DeploymentConfigurationException ex)
                {
                    this.Status = StatusEnum.Error;
                    this.LogMessage(Resources.ConfigValidateFailedLongMessage + Environment.NewLine + Environment.NewLine + ex, Resources.ConfigValidateFailedShortMessage, Resources.ConfigValidateFailedAction, "Error");
                }
            }
        }

        protected override bool OnPageChanging(bool nextPage)
        {
            // Moving back is never blocked; only moving forward validates the page being left.
            bool isValid = !nextPage || this.ValidatePageInput(this.SelectedPageIndex);

            // The host's Configure button is enabled once the last input page has been passed
            // (Login when migrating, as Settings is skipped then).
            bool lastInputPage = this.SelectedPageIndex == (int)PageIndex.Settings
                || (this.SelectedPageIndex == (int)PageIndex.Login && this.ConfigurationMode == ConfigureMode.Migrate);
            // Example: Next on a valid Settings page sends "true"; Next from Start, or any move
            // back, sends "false". The host is optional, so a null host is simply skipped.
            this.Host?.GetHostInfo(EnableConfigureRequest, isValid && nextPage && lastInputPage ? "true" : "false", null);
            return isValid;
        }

        /// <summary>
        /// An update keeps the registration with the identity server, so Login is skipped; a
        /// migration takes its settings from the older file, so Settings is skipped.
        /// </summary>
        protected override int SkipPages(int pageIndex, bool nextPage)
        {
            // Example: in Update, Next from Start lands on 1 (Login) and moves on to 2 (Settings);
            // in Migrate, Back from Finish lands on 2 (Settings) and moves on to 1 (Login).
            if (pageIndex == (int)PageIndex.Login && this.ConfigurationMode == ConfigureMode.Update)
            {
                pageIndex += nextPage ? 1 : -1;
            }

            if (pageIndex == (int)PageIndex.Settings && this.ConfigurationMode == ConfigureMode.Migrate)
            {
                pageIndex += nextPage ? 1 : -1;
            }

            return pageIndex;
        }

        private bool ValidatePageInput(int pageIndex)
        {
            // Finish has no case and always passes.
            switch ((PageIndex)pageIndex)
            {
                case PageIndex.Start:
                    if (this.ConfigurationMode == ConfigureMode.Migrate)
                    {
                        if (!File.Exists(this.ConfigFilePath))
                        {
                            this.LogMessage(Resources.AppConfigFilePathFailLongMessage, Resources.AppConfigFilePathFailShortMessage, Resources.AppConfigFilePathFailAction, "Error");
                            return false;
                        }

                        // The old file is read here, so a missing or unreadable file fails on the
                        // Start page rather than at Configure.
                        using (var manager = new AppSettingsManager(this.ConfigFilePath))
                        {
                            this.existingAppConfig = manager.ReadAppSettings();
                        }
                    }

                    break;

                case PageIndex.Login:
                    // An empty password counts as missing, just like a null one.
                    if (string.IsNullOrEmpty(this.UserName) || this.UserPassword == null || this.UserPassword.Length == 0)
                    {
                        this.LogMessage(Resources.CmdUserCredentialFailLongMessage, Resources.CmdUserCredentialFailShortMessage, Resources.CmdUserCredentialFailAction, "Error");
                        return false;
                    }

                    break;

                case PageIndex.Settings:
                    // The two password checks apply only when the password is being changed; the
                    // port and rate limit are always checked.
                    if (this.ShouldUpdatePassword && (this.DatabasePassword == null || this.DatabasePassword.Length == 0))
                    {
                        this.LogMessage(Resources.PasswordBlankLongMessage, Resources.PasswordBlankShortMessage, Resources.PasswordBlankAction, "Error");
                        return false;
                    }

                    if (this.ShouldUpdatePassword && !ServiceHelper.IsSamePassword(this.DatabasePassword, this.ConfirmDatabasePassword))
                    {
                        this.LogMessage(Resources.PasswordMismatchLongMessage, Resources.PasswordMismatchShortMessage, Resources.PasswordMismatchAction, "Error");
                        return false;
                    }

                    if (!this.IsValidPort)
                    {
                        this.LogMessage(Resources.CmdPortFailLongMessage, Resources.CmdPortFailShortMessage, Resources.CmdPortFailAction, "Error");
                        return false;
                    }

                    if (!this.IsValidRateLimit)
                    {
                        this.LogMessage(Resources.PerConnectionRateLimitInvalidLongMessage, Resources.PerConnectionRateLimitInvalidShortMessage, Resources.PerConnectionRateLimitInvalidAction, "Error");
                        return false;
                    }

                    break;
            }

            return true;
        }

        private ServerAppSettings OpenSettings()
        {
            // Each call builds a new settings object with its own certificate factory; callers
            // dispose it.
            return new ServerAppSettings(this.TargetAppSettingsFile, new ServerCertificateFactory());
        }

        private void ExecuteConfigure()
        {
            int timeout;
            using (var settings = this.OpenSettings())
            {
                // The stop timeout comes from the settings, 30000 ms when unset.
                timeout = settings.ReadAppSetting("Service.RestartTimeoutMS", 30000);
            }

            // A running service must be stopped first; if StopServiceMessageBox returns false,
            // nothing is applied.
            if (ServiceHelper.IsServiceStarted(this.ServiceName)
                && !ServiceHelper.StopServiceMessageBox(
                    Application.Current.MainWindow,
                    Resources.CmdConfigStoppingServiceMessageBoxMessage,
                    Resources.CmdConfigStoppingServiceMessageBoxCaption,
                    this.ServiceName,
                    timeout))
            {
                return;
            }

            this.Status = this.ApplyServerConfiguration();
            if (this.Status == StatusEnum.Configured || this.Status == StatusEnum.Warning)
            {
                // After success the wizard is in Update mode with no migration file, so a later
                // run skips Login and keeps the existing registration.
                this.ConfigFilePath = string.Empty;
                this.EnableConfigurationOptions = false;
                this.IsConfigured = true;
                this.ConfigurationMode = ConfigureMode.Update;
            }
        }

        private StatusEnum ApplyServerConfiguration()
        {
            try
            {
                using (var settings = this.OpenSettings())
                {
                    if (this.ConfigurationMode == ConfigureMode.Migrate)
                    {
                        // The older file's settings are imported first, before the clean-install
                        // check and the read below.
                        settings.Import(this.existingAppConfig);
                    }

                    bool isNew = settings.IsCleanInstall();
                    if (!isNew)
                    {
                        settings.Read();
                    }

                    var factory = new ServerCertificateFactory();
                    if (isNew)
                    {
                        // A new server gets its own certificate authority, which issues the signing
                        // and the port binding certificates.
                        var authority = factory.GetCertificateAuthorityProvider();
                        settings.CertificateAuthorityProvider = authority;
                        settings.SigningCertificateProvider = factory.GetSigningCertificateProvider(authority);
                    }

                    // In Migrate mode the parsed port is not used; the imported settings keep
                    // their own addresses and rate limit.
                    int port = int.Parse(this.PortNumber, CultureInfo.InvariantCulture);
                    if (this.ConfigurationMode != ConfigureMode.Migrate)
                    {
                        // Binds on every local address; the advertised address uses the local
                        // host's DNS name, as GetHostEntry(string.Empty) resolves the local host.
                        settings.BindingAddress = UriHelper.CreateUri(Uri.UriSchemeHttps, IPAddress.Any, port);
                        settings.ServerAddress = UriHelper.CreateUri(Uri.UriSchemeHttps, Dns.GetHostEntry(string.Empty).HostName, port);
                        settings.PerConnectionRateLimit = long.Parse(this.PerConnectionRateLimit, CultureInfo.InvariantCulture);
                    }

                    // Set only when empty, so an address from import or an earlier configuration
                    // is kept.
                    if (string.IsNullOrEmpty(settings.AimServerAddress))
                    {
                        // The identity endpoints are served under /api/aim/ of the server's own address.
                        settings.AimServerAddress = UriHelper.UpdatePathAndQuery(settings.ServerAddress, "/api/aim/").ToString();
                    }

                    // A binding certificate is issued by the settings' authority provider and
                    // bound only when none is bound to the port yet.
                    if (!new PortBinding(settings.BindingAddress).IsPortBound)
                    {
                        factory.GetBindingCertificateProvider(settings.CertificateAuthorityProvider).GetBindingCertificate()
                            .Bind(new IPEndPoint(IPAddress.Parse(settings.BindingAddress.Host), settings.BindingAddress.Port));
                    }

                    // New and Migrate register with a new 32-hex-digit secret (GUID "N" format);
                    // Update keeps its registration. A failed registration returns before
                    // settings.Update runs.
                    if (this.ConfigurationMode != ConfigureMode.Update
                        && !this.RegisterWithAim(settings, ApplicationId, Guid.NewGuid().ToString("N")))
                    {
                        return StatusEnum.Error;
                    }

                    // The settings are written before the password and validation steps, so a
                    // failure after this point returns Error with them already updated.
                    settings.Update();

                    if (!this.ApplyDatabasePassword(settings, isNew))
                    {
                        return StatusEnum.Error;
                    }

                    settings.Validate();

                    if (this.AddPortToFirewall)
                    {
                        // The firewall rule is opened for the binding port under the fixed rule
                        // name.
                        FirewallSettings.OpenPort(FirewallRuleName, (ushort)settings.BindingAddress.Port);
                    }

                    // The start option's outcome becomes the final status.
                    return this.ApplyStartOption(settings.ServiceRestartTimeout);
                }
            }
            catch (DeploymentConfigurationException ex)
            {
                // Configuration errors get the validation message, any other exception the general
                // configure-failed message; both end in Error.
                this.LogMessage(Resources.ConfigValidateFailedLongMessage + Environment.NewLine + Environment.NewLine + ex, Resources.ConfigValidateFailedShortMessage, Resources.ConfigValidateFailedAction, "Error");
            }
            catch (Exception ex)
            {
                this.LogMessage(Resources.CmdConfigureFailLongMessage + Environment.NewLine + Environment.NewLine + ex, Resources.CmdConfigureFailShortMessage, Resources.CmdConfigureFailAction, "Error");
            }

            return StatusEnum.Error;
        }

        /// <summary>
        /// A new store is created with the password; an entered password of an existing store must
        /// open it.
        /// </summary>
        private bool ApplyDatabasePassword(ServerAppSettings settings, bool isNew)
        {
            if (!this.ShouldUpdatePassword)
            {
                return true;
            }

            // A new install, or one whose database is missing, gets a new store at
            // DeploymentServer.DatabasePath plus "deploymentstore.sqlite", made absolute against
            // the current directory.
            if (isNew || !settings.IsDatabaseExist())
            {
                var databaseFile = Path.Combine(settings.ReadAppSetting("DeploymentServer.DatabasePath"), "deploymentstore.sqlite");
                // Constructed for its effect and not kept.
                new ConfiguratorDatabaseConnectionFactory(Path.GetFullPath(databaseFile), this.DatabasePassword);
                return true;
            }

            // An existing store must open with the entered password, or Configure fails.
            if (!settings.IsDatabaseValid(this.DatabasePassword))
            {
                this.LogMessage(Resources.ConfigDBPasswordInvalidLongMessage, Resources.ConfigDBPasswordInvalidShortMessage, Resources.ConfigDBPasswordInvalidAction, "Error");
                return false;
            }

            return true;
        }

        private bool RegisterWithAim(ServerAppSettings settings, string clientId, string clientSecret)
        {
            try
            {
                // The filters are tried in order: a message containing "Forbidden" wins over an
                // inner "invalid_grant"; the catch-all comes last. Every failure logs its own
                // message and returns false.
                return settings.RegisterWithAim(clientId, clientSecret, this.UserName, this.UserPassword);
            }
            catch (Exception e) when (e.Message.Contains("Forbidden"))
            {
                this.LogMessage(Resources.CmdConfigureFailed_AimRegistration_Unauthorized_User_LongMessage, Resources.CmdConfigureFailed_AimRegistration_Unauthorized_User_ShortMessage, Resources.CmdConfigureFailed_AimRegistration_Unauthorized_User_Action, "Error");
            }
            catch (Exception e) when (string.Equals(e.InnerException?.Message, "invalid_grant", StringComparison.OrdinalIgnoreCase))
            {
                this.LogMessage(Resources.CmdConfigureFailed_AimRegistration_Invalid_Username_Or_Password_LongMessage, Resources.CmdConfigureFailed_AimRegistration_Invalid_Username_Or_Password_ShortMessage, Resources.CmdConfigureFailed_AimRegistration_Invalid_Username_Or_Password_Action, "Error");
            }
            catch (UriFormatException)
            {
                this.LogMessage(Resources.CmdConfigureFailed_AimInvalidUri_LongMessage, Resources.CmdConfigureFailed_AimInvalidUri_ShortMessage, Resources.CmdConfigureFailed_AimInvalidUri_Action, "Error");
            }
            catch (Exception)
            {
                this.LogMessage(Resources.CmdConfigureFailed_AimRegistration_Exception_LongMessage, Resources.CmdConfigureFailed_AimRegistration_Exception_ShortMessage, Resources.CmdConfigureFailed_AimRegistration_Exception_Action, "Error");
            }

            return false;
        }

        private StatusEnum ApplyStartOption(int timeoutMilliseconds)
        {
            if (this.StartOption == ServiceStartOption.StartAfterConfigure)
            {
                // The status comes from StartService, which gets three callbacks: start mode set,
                // configure succeeded, start failed.
                return ServiceHelper.StartService(
                    this.ServiceName,
                    timeoutMilliseconds,
                    () => this.LogMessage(string.Format(CultureInfo.InvariantCulture, Resources.CmdStartModeOkLongMessage, Resources.ServiceModeAutomatic), Resources.CmdStartModeOkShortMessage, string.Empty, "Info"),
                    () => this.LogMessage(Resources.CmdConfigureOkLongMessage, Resources.CmdConfigureOkShortMessage, Resources.CmdConfigureOkAction, "Info"),
                    () => this.LogMessage(Resources.CmdStartFailLongMessage, Resources.CmdStartFailShortMessage, Resources.CmdStartFailAction, "Warning"));
            }

            // Only Automatic and Manual reach here; both always end Configured after logging.
            bool automatic = this.StartOption == ServiceStartOption.Automatic;
            ServiceHelper.ChangeStartMode(this.ServiceName, automatic ? ServiceStartMode.Automatic : ServiceStartMode.Manual);
            this.LogMessage(
                string.Format(CultureInfo.InvariantCulture, Resources.CmdStartModeOkLongMessage, automatic ? Resources.ServiceModeAutomatic : Resources.ServiceModeManual),
                Resources.CmdStartModeOkShortMessage,
                string.Empty,
                "Info");
            this.LogMessage(Resources.CmdConfigureOkLongMessage, Resources.CmdConfigureOkShortMessage, Resources.CmdConfigureOkAction, "Info");
            return StatusEnum.Configured;
        }

        /// <summary>
        /// Page order matches the steps collection and isPageSelected.
        /// </summary>
        private enum PageIndex
        {
            Start = 0,
            Login = 1,
            Settings = 2,
            Finish = 3,
        }
    }
}
