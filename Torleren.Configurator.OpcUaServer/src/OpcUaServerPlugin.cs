/*
 * Exposes the OPC UA server settings to the plugin host as a WPF user control that builds its view
 * model in the constructor and binds it as the DataContext. Calls from the host go to that view
 * model: Configure runs its configure command, ConfigurationAllowed asks the same command whether
 * it can run, and Host is stored on the view model so it can be sent requests later. GetAttribute
 * answers the host's string queries by matching the name to AttributeNameEnum, ignoring case.
 */
using System;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using IWWPluginInterfaces;

namespace Torleren.Configurator.OpcUaServer
{
    [pluginFeatureOrder(50)]
    public sealed partial class OpcUaServerPlugin : UserControl, IWWFeature
    {
        private const string FeatureName = "OPC UA Server";

        public OpcUaServerPlugin()
        {
            // DataContext is set before InitializeComponent, so bindings in the markup resolve
            // against the view model from the start.
            this.ViewModel = new OpcUaServerViewModel() { Logger = WWFeatureHelper.CreateLogger(FeatureName) };
            DataContext = this.ViewModel;
            InitializeComponent();
        }

        public bool ConfigurationAllowed => this.ViewModel.ConfigureCommand.CanExecute(null);

        public IWWFeatureHost Host
        {
            get => this.ViewModel.Host;
            set => this.ViewModel.Host = value;
        }

        private string Status => WWFeatureHelper.StatusAsString(this.ViewModel.Status);

        private string VersionString => WWFeatureHelper.ProductName + " OPC UA Server, " + this.ViewModel.VersionString;

        private OpcUaServerViewModel ViewModel { get; }

        public void Configure()
        {
            this.ViewModel.ConfigureCommand.Execute(null);
        }

        public string GetAttribute(string attributename)
        {
            if (attributename != null && Enum.TryParse(attributename, true, out AttributeNameEnum attributeName))
            {
                switch (attributeName)
                {
                    case AttributeNameEnum.Status:
                        return this.Status;

                    case AttributeNameEnum.FeatureName:
                        return FeatureName;

                    case AttributeNameEnum.ProductName:
                        return WWFeatureHelper.ProductName;

                    case AttributeNameEnum.VersionString:
                        return this.VersionString;
                }
            }

            // A null name, an unknown name or an enum value with no case above all return an empty
            // string.
            return string.Empty;
        }

        public void Initialize()
        {
            // Runs the view model's one-time initialization on the control's UI thread, whichever
            // thread the host calls from.
            this.Dispatcher.Invoke(() => this.ViewModel.Initialize());
        }

        public void LoadFeature()
        {
        }

        public void UnConfigure()
        {
        }
    }
}
