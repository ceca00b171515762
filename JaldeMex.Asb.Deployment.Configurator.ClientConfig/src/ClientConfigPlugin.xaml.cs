/*
 * A WPF user control that serves as a host-facing feature, handing lifecycle calls, the Host
 * property and Configure through to a ClientConfigViewModel that it creates in the constructor and
 * uses as its DataContext. The password entered in the PasswordBox reaches the view model in two
 * ways: through a binding on an attached SecurePassword property, and through a change handler.
 * Attribute queries are answered by matching upper-cased names. Input handlers block spaces and
 * non-numeric text, and re-sync combo box text when a drop-down closes. Dispose releases the view
 * model once.
 */
using System;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using IWWPluginInterfaces;
using JaldeMex.Asb.Deployment.Configurator.Common;
using Torleren.Configurator.OpcUaServer;

namespace JaldeMex.Asb.Deployment.Configurator.ClientConfig
{
    [pluginFeatureOrder(-10)]
    public partial class ClientConfigPlugin : UserControl, IWWFeature, IDisposable
    {
        public ClientConfigPlugin()
        {
            // The view model is set as DataContext before InitializeComponent, so bindings
            // declared in the XAML already have a source when they are built.
            _viewModel = new ClientConfigViewModel(WWFeatureHelper.CreateLogger(_featureName));
            DataContext = _viewModel;
            InitializeComponent();

            // A Style is created if the XAML gave none, because the Setter below needs a style to
            // be added to.
            if (this.WizardPages.ItemContainerStyle == null)
            {
                this.WizardPages.ItemContainerStyle = new Style();
            }

            // Every item container generated for WizardPages is collapsed, whatever the rest of
            // the style sets.
            this.WizardPages.ItemContainerStyle.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));

            // The path is taken from the lambda, so it follows the property's name when that name
            // changes.
            var pwdBinding = new Binding
            {
                Path = new PropertyPath(PropertySupport.ExtractPropertyName(() => _viewModel.UserPassword)),
                Source = _viewModel
            };
            UserPassword.SetBinding(SecurePasswordProperty, pwdBinding);

            // An existing install starts in Update mode and is already marked configured. A clean
            // install starts in New mode and is not configured.
            if(!_viewModel.IsCleanInstall)
            {
                _viewModel.ConfigurationMode = ConfigureMode.Update;
                _viewModel.IsConfigured = true;
            }
            else
            {
                _viewModel.ConfigurationMode = ConfigureMode.New;
                _viewModel.IsConfigured = false;
            }

            // Only hiding is handled; when the control becomes visible again, nothing is called.
            this.IsVisibleChanged += (s,e)=>
            {
                if((bool)e.NewValue == false)
                {
                    _viewModel.OnHidden();
                }
            };
        }

        public bool ConfigurationAllowed
        {
            // This uses the same CanExecute(null) check that Configure applies before it executes.
            get { return _viewModel.ConfigureCommand.CanExecute(null); }
        }

        public IWWFeatureHost Host
        {
            get { return _viewModel.Host; }
            set { _viewModel.Host = value; }
        }

        private string Status
        {
            get { return WWFeatureHelper.StatusAsString(_viewModel.Status); }
        }

        private string VersionString
        {
            get
            {
                return WWFeatureHelper.ProductName
                    + " "
                    + _featureName
                    + ", "
                    + _viewModel.VersionString;
            }
        }

        public void Configure()
        {
            var cfg = _viewModel.ConfigureCommand;

            if (cfg.CanExecute(null))
            {
                cfg.Execute(null);
            }
        }

        public string GetAttribute(string attributename)
        {
            if (attributename != null)
            {
                // The name is upper-cased before the comparisons, so "status" and "Status" both
                // become "STATUS". A null or unmatched name falls through to an empty string.
                var name = attributename.ToUpperInvariant();

                if (WWFeatureHelper.GetName(AttributeNameEnum.Status) ==
                    name)
                {
                    return Status;
                }

                if (WWFeatureHelper.GetName(AttributeNameEnum.FeatureName) ==
                    name)
                {
                    return _featureName;
                }

                if (WWFeatureHelper.GetName(AttributeNameEnum.ProductName) ==
                    name)
                {
                    return WWFeatureHelper.ProductName;
                }

                if (WWFeatureHelper.GetName(AttributeNameEnum.VersionString) ==
                    name)
                {
                    return VersionString;
                }
            }

            return string.Empty;
        }

        public void Initialize()
        {
            _viewModel.Initialize();
        }

        public void LoadFeature()
        {
            _viewModel.LoadFeature();
        }

        public void UnConfigure()
        {
        }

        private void UserPasswordBoxPasswordChanged(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as ClientConfigViewModel;
            var passwordbox = sender as PasswordBox;

            if (viewModel != null)
            {
                // The SecureString is copied on every change. Nothing happens if the DataContext
                // is no longer a ClientConfigViewModel.
                viewModel.UserPassword = passwordbox.SecurePassword;
            }
        }

        private void PreviewKeyDown_SkipSpace(object sender, KeyEventArgs e)
        {
            // Blocking Space in the preview stage stops it from reaching the control, while all
            // other keys pass through.
            e.Handled = (e.Key == Key.Space);
        }

        private void PreviewTextInput_KeepNumber(object sender, TextCompositionEventArgs e)
        {
            int n;
            // Text that int.TryParse rejects is swallowed: "7" gets through, but "a" or "-" is
            // blocked.
            e.Handled = !int.TryParse(e.Text, out n);
        }

        #region IDisposable Support

        private bool _disposed;
        private ClientConfigViewModel _viewModel;
        /// <summary>
        /// This is the binding target attached to the PasswordBox in the constructor.
        /// </summary>
        public static readonly DependencyProperty SecurePasswordProperty = DependencyProperty.RegisterAttached
        ("SecurePassword",
                typeof(SecureString),
                typeof(ClientConfigPlugin));
        private readonly string _featureName = "Deployment Client";

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(Boolean disposing)
        {
            // The guard makes repeated Dispose calls harmless.
            if (_disposed)
            {
                return;
            }

            // The view model is disposed and released only on the explicit path (disposing is
            // true).
            if (disposing)
            {
                if (_viewModel != null)
                {
                    _viewModel.Dispose();
                    _viewModel = null;
                }
            }
            
            _disposed = true;
        }

        #endregion
        private void ComboBox_DropDownClosed(object sender, EventArgs e)
        {
            var comboBox = sender as ComboBox;
            if (comboBox != null)
            {
                var selectedValue = comboBox.SelectedValue;
                var text = comboBox.Text;
                // If the shown text differs from the selected value's string, it is reset: typed
                // "serv" with "Server1" selected becomes "Server1", but "SERVER1" is left alone
                // because the comparison ignores case.
                if (selectedValue != null && !text.Equals(selectedValue.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.Text = selectedValue.ToString();
                }
            }
        }
    }
}
