/*
 * Holds the editable OPC UA server settings (port, encryption, authentication and browsing
 * restriction) for WPF binding and writes them back through an IConfigFileManager. The constructor
 * loads the existing config and applies it through the property setters, collecting problems in
 * loadErrors. Those errors are logged later, by Initialize, which uses Logger. Each setter marks
 * the model dirty, and UpdateConfigure recomputes whether configuring is allowed and sends each
 * change to the host. Persist saves the settings, restarts the connectivity service and then
 * clears the dirty and enabled flags directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Torleren.Configurator.OpcUaServer.Properties;
using IWWPluginInterfaces;
using JaldeMex.Asb.Deployment.Configurator.Common;
namespace Torleren.Configurator.OpcUaServer
{
  internal sealed class OpcUaServerViewModel : INotifyPropertyChanged, IDataErrorInfo
  {
    /// <summary>
    /// Request key passed to host.GetHostInfo whenever EnableConfigure changes.
    /// </summary>
    private const string EnableConfigureRequest = "setconfigurebuttonenabled";
    private readonly Dispatcher dispatcher;
    /// <summary>
    /// Filled during construction; any entry sets Status to Error, and all entries are logged when
    /// Initialize runs.
    /// </summary>
    private readonly ICollection<string> loadErrors = new List<string>();
    private readonly IConfigFileManager configFileManager;
    private string versionString;
    /// <summary>
    /// Default port, kept unless InitFromConfig reads a valid base address.
    /// </summary>
    private string port = "48031";
    private string error;
    private bool enableAuthentication = true;
    private bool enableEncryption;
    private bool disablePropertyAndExtensionBrowsing;
    private bool enableConfigure;
    private bool isDirty;
    private bool initialized;

    /// <summary>
    /// Only this constructor captures a dispatcher; the injectable constructor leaves it null, so
    /// Persist then skips the command requery.
    /// </summary>
    public OpcUaServerViewModel()
      : this(new ConfigFileManager())
    {
      this.dispatcher = Dispatcher.CurrentDispatcher;
    }

    internal OpcUaServerViewModel(IConfigFileManager configFileManager)
    {
      this.configFileManager = configFileManager;
      // Without a valid config path nothing is loaded and the field defaults stay in place.
      if (this.configFileManager.HasValidConfigPath)
      {
        (IXRORIO.Provider.OpcUa.Configuration.Model.OpcUaConfiguration Config, UaBrowseOptions Options) = this.configFileManager.LoadConfig();
        if (Config != null && Options != null)
          this.InitFromConfig(Config, Options);
        else
          this.loadErrors.Add(Resources.ReadError_Message);
      }
      else
        this.loadErrors.Add(Resources.FailedToFindConfigFileError_Message);
      // Errors added by InitFromConfig count too, so a config with two base addresses still ends
      // in Error.
      this.Status = this.loadErrors.Any() ? StatusEnum.Error : StatusEnum.Configured;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public static int MaxPortLength => 5;

    public static Func<char, bool> ValidateNameCharacter => new Func<char, bool>(char.IsDigit);

    public IWWFeatureLogger Logger { get; set; }

    public IWWFeatureHost Host { get; set; }

    public StatusEnum Status { get; private set; }

    public string Port
    {
      get => this.port;
      set
      {
        if (string.Equals(this.Port, value, StringComparison.Ordinal))
          return;
        this.port = value;
        // "80" parses but is below 1024 and "70000" is above 65535, so both set the error message,
        // while "48031" clears it. The error must be set before UpdateConfigure reads it.
        this.error = !int.TryParse(value, out int result) || result < 1024 || result > ushort.MaxValue ? Resources.InvalidPortNumber_Message : string.Empty;
        // Uri embeds the port, so its binding is refreshed as well.
        this.OnPropertyChanged("Uri");
        this.IsDirty = true;
        // Called even when IsDirty was already true, because only the error state may have
        // changed.
        this.UpdateConfigure();
        this.OnPropertyChanged(nameof (Port));
      }
    }

    /// <summary>
    /// Rebuilt from the current port text on every read; IsValidUri accepts only this scheme, host
    /// and path.
    /// </summary>
    public string Uri => "opc.tcp://" + Constants.Host + ":" + this.port + "/plantscada";

    public bool EnableEncryption
    {
      get => this.enableEncryption;
      set
      {
        if (this.EnableEncryption == value)
          return;
        this.enableEncryption = value;
        this.IsDirty = true;
        this.OnPropertyChanged(nameof (EnableEncryption));
      }
    }

    public bool EnableAuthentication
    {
      get => this.enableAuthentication;
      set
      {
        if (this.EnableAuthentication == value)
          return;
        this.enableAuthentication = value;
        this.IsDirty = true;
        this.OnPropertyChanged(nameof (EnableAuthentication));
      }
    }

    public bool DisablePropertyAndExtensionBrowsing
    {
      get => this.disablePropertyAndExtensionBrowsing;
      set
      {
        if (this.disablePropertyAndExtensionBrowsing == value)
          return;
        this.disablePropertyAndExtensionBrowsing = value;
        this.IsDirty = true;
        this.OnPropertyChanged(nameof (DisablePropertyAndExtensionBrowsing));
      }
    }

    string IDataErrorInfo.Error => string.Empty;

    public string VersionString
    {
      get
      {
        // The assembly's file version is read on first use and cached.
        if (this.versionString == null)
        {
          string location = Assembly.GetExecutingAssembly().Location;
          this.versionString = FileVersionInfo.GetVersionInfo(location).FileVersion;
        }
        return this.versionString;
      }
    }

    /// <summary>
    /// Each read returns a new command whose CanExecute reflects EnableConfigure at the time it is
    /// asked.
    /// </summary>
    public ICommand ConfigureCommand => new DelegateCommand(this.Persist, _ => this.EnableConfigure);

    internal bool EnableConfigure
    {
      get => this.enableConfigure;
      set
      {
        if (this.enableConfigure == value)
          return;
        this.enableConfigure = value;
        IWWFeatureHost host = this.Host;
        if (host == null)
          return;
        // Sends the flag as "True" or "False" using the invariant culture.
        host.GetHostInfo(EnableConfigureRequest, this.enableConfigure.ToString(CultureInfo.InvariantCulture), null);
      }
    }

    private bool IsDirty
    {
      get => this.isDirty;
      set
      {
        if (this.isDirty == value)
          return;
        this.isDirty = value;
        this.UpdateConfigure();
      }
    }

    /// <summary>
    /// Only Port is validated; every other column reports no error.
    /// </summary>
    public string this[string columnName] => columnName == nameof (Port) ? this.error : string.Empty;

    public void Initialize()
    {
      // Guarded so that repeated calls log the load errors only once.
      if (this.initialized)
        return;
      this.initialized = true;
      // Setters run during loading may already have set IsDirty, so the error-free case resets it
      // explicitly.
      if (this.loadErrors.Any())
      {
        // Marking the model dirty lets the user save over a config that failed to load, as long as
        // the path and port are valid.
        this.IsDirty = true;
        string action = this.configFileManager.HasValidConfigPath ? Resources.GenericError_Action : Resources.FailedToFindConfigFileError_Action;
        foreach (string loadError in this.loadErrors)
          this.Logger.WriteLine(string.Empty, loadError, action, "Error");
      }
      else
        this.IsDirty = false;
    }

    private static bool TryGetPort(string baseAddress, out int port)
    {
      Uri result;
      bool isValid = System.Uri.TryCreate(baseAddress, UriKind.Absolute, out result) && OpcUaServerViewModel.IsValidUri(result);
      port = isValid ? result.Port : -1;
      return isValid;
    }

    private static bool IsValidUri(Uri uri) => string.Equals(uri.Scheme, "opc.tcp", StringComparison.OrdinalIgnoreCase) && string.Equals(uri.Host, Constants.Host, StringComparison.OrdinalIgnoreCase) && string.Equals(uri.PathAndQuery, "/plantscada", StringComparison.OrdinalIgnoreCase);

    private void InitFromConfig(
      IXRORIO.Provider.OpcUa.Configuration.Model.OpcUaConfiguration config,
      UaBrowseOptions options)
    {
      // Exactly one base address is accepted; zero or several record an error and keep the default
      // port.
      if (config.BaseAddresses.Count == 1 && OpcUaServerViewModel.TryGetPort(config.BaseAddresses.First(), out int port))
        this.Port = port.ToString(CultureInfo.CurrentCulture);
      else
        this.loadErrors.Add(Resources.InvalidBaseAddressError_Message);
      // Exactly one of the two policies must be enabled, and encryption is on only when it is
      // Basic256Sha256. Both on or both off records an error and leaves EnableEncryption false.
      if (config.NoneSecurityPolicyEnabled ^ config.Basic256Sha256SecurityPolicyEnabled)
        this.EnableEncryption = !config.NoneSecurityPolicyEnabled && config.Basic256Sha256SecurityPolicyEnabled;
      else
        this.loadErrors.Add(Resources.InvalidEncryptionSettingsError_Message);
      // Authentication is the inverse of anonymous access.
      this.EnableAuthentication = !config.AnonymousAuthenticationEnabled;
      this.DisablePropertyAndExtensionBrowsing = options.DisablePropertyAndExtensionBrowsing;
    }

    private void UpdateConfigure()
    {
      // Configuring requires a valid config path, a valid port and unsaved changes.
      this.EnableConfigure = this.configFileManager.HasValidConfigPath && string.IsNullOrEmpty(this.error) && this.IsDirty;
    }

    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
      if (propertyChanged == null)
        return;
      propertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Only I/O, XML and access errors are caught; any other exception propagates to the command
    /// caller before Status is updated.
    /// </summary>
    private void Persist(object _)
    {
      try
      {
        this.configFileManager.SaveConfig(this.Uri, this.EnableEncryption, this.EnableAuthentication, this.DisablePropertyAndExtensionBrowsing);
      }
      catch (Exception ex) when (ex is System.IO.IOException || ex is System.Xml.XmlException || ex is UnauthorizedAccessException)
      {
        this.Logger.WriteLine(string.Empty, Resources.WriteError_Message, Resources.WriteError_Action, "Error");
        this.Status = StatusEnum.Error;
        return;
      }
      this.Logger.WriteLine(string.Empty, Resources.RestartingConnectivityService_Message, string.Empty, "Info");
      // Waits up to 10000 ms for the restart; a failed restart only logs a warning, and the
      // settings still count as saved.
      if (ServiceHelper.RestartService("ConnectivityService", 10000))
        this.Logger.WriteLine(string.Empty, Resources.SaveSuccess_Message, string.Empty, "Info");
      else
        this.Logger.WriteLine(string.Empty, Resources.RestartConnectivityServiceWarning_Message, Resources.RestartConnectivityServiceWarning_Action, "Warning");
      this.Status = StatusEnum.Configured;
      // The fields are set directly, bypassing the setters, so neither UpdateConfigure nor a host
      // request runs here. InvalidateRequerySuggested then makes WPF re-query CanExecute, which
      // now returns false.
      this.enableConfigure = false;
      this.isDirty = false;
      this.dispatcher?.Invoke(new Action(CommandManager.InvalidateRequerySuggested));
    }
  }
}
