/*
 * A WPF user control that a feature host loads as the deployment server configuration feature,
 * with nearly all state and actions held by a ServerConfigViewModel built in the constructor and
 * set as the DataContext. The constructor binds the user password box to the view model through an
 * attached SecureString property, then chooses update or new mode from whether the install is
 * clean. Host calls such as Configure, Initialize, LoadFeature and GetAttribute forward to the
 * view model, and PasswordChanged handlers copy each password box's SecureString into it.
 */
#define CODE_ANALYSIS
namespace JaldeMex.Asb.Deployment.Configurator.ServerConfig
{
    using IWWPluginInterfaces;
    using JaldeMex.Asb.Deployment.Configurator.Common;
    using Torleren.Configurator.OpcUaServer;
    using System;
    using System.Linq.Expressions;
    using System.Security;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Input;

    [pluginFeatureOrder(-20)]
    public partial class ServerConfigPlugin : System.Windows.Controls.UserControl, IWWFeature, IDisposable
    {
        /// <summary>
        /// Attached SecureString property; the constructor sets it on the UserPassword box and
        /// binds it to the view model's UserPassword.
        /// </summary>
        public static readonly DependencyProperty SecurePasswordProperty = DependencyProperty.RegisterAttached("SecurePassword", typeof(SecureString), typeof(ServerConfigPlugin));
        private readonly string featureName = "Deployment Server";
        private ServerConfigViewModel viewModel;
        private bool disposed;

        public ServerConfigPlugin()
        {
            // DataContext is set before InitializeComponent, so elements created from markup
            // inherit the view model from the start.
            this.viewModel = new ServerConfigViewModel(WWFeatureHelper.CreateLogger(this.featureName));
            this.DataContext = this.viewModel;

            this.InitializeComponent();

            // The path comes from a property expression rather than a literal string, and the
            // source is the view model itself.
            Binding securePasswordBinding = new Binding
            {
                Path = new PropertyPath(PropertySupport.ExtractPropertyName<SecureString>(() => this.viewModel.UserPassword)),
                Source = this.viewModel,
            };
            this.UserPassword.SetBinding(SecurePasswordProperty, securePasswordBinding);

            // On an existing install both database password boxes get the placeholder value;
            // setting Password raises the PasswordChanged handlers, which set ShouldUpdatePassword
            // to true, so it is reset to false afterwards.
            if (!this.viewModel.IsCleanInstall)
            {
                this.DatabasePassword.Password = this.viewModel.FakePassword.ToString();
                this.ConfirmDatabasePassword.Password = this.viewModel.FakePassword.ToString();
                this.viewModel.ShouldUpdatePassword = false;
                this.viewModel.IsConfigured = true;
                this.viewModel.ConfigurationMode = ConfigureMode.Update;
            }
            else
            {
                this.viewModel.IsConfigured = false;
                this.viewModel.ConfigurationMode = ConfigureMode.New;
            }

            // A new empty Style is created when none exists, so the Setter below has a style to go
            // into.
            if (this.WizardPages.ItemContainerStyle == null)
            {
                this.WizardPages.ItemContainerStyle = new Style();
            }

            // Every item container of WizardPages is collapsed through this style.
            this.WizardPages.ItemContainerStyle.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
        }

        /// <summary>
        /// Same check Configure makes before executing, with a null parameter.
        /// </summary>
        public bool ConfigurationAllowed => this.viewModel.ConfigureCommand.CanExecute(null);

        public IWWFeatureHost Host
        {
            get
            {
                return this.viewModel.Host;
            }

            set
            {
                this.viewModel.Host = value;
            }
        }

        private string Status => WWFeatureHelper.StatusAsString(this.viewModel.Status);

        private string VersionString => string.Format("{0} {1}, {2}", WWFeatureHelper.ProductName, this.featureName, this.viewModel.VersionString);

        public void Configure()
        {
            var command = this.viewModel.ConfigureCommand;
            if (command.CanExecute(null))
            {
                command.Execute(null);
            }
        }

        /// <summary>
        /// The name is upper-cased with the invariant culture and compared with each
        /// WWFeatureHelper.GetName result, so a match needs those names in upper case; null or
        /// unrecognised names yield an empty string.
        /// </summary>
        public string GetAttribute(string attributename)
        {
            if (attributename != null)
            {
                var attribute = attributename.ToUpperInvariant();
                if (WWFeatureHelper.GetName(AttributeNameEnum.Status) == attribute)
                {
                    return this.Status;
                }
                else if (WWFeatureHelper.GetName(AttributeNameEnum.FeatureName) == attribute)
                {
                    return this.featureName;
                }
                else if (WWFeatureHelper.GetName(AttributeNameEnum.ProductName) == attribute)
                {
                    return WWFeatureHelper.ProductName;
                }
                else if (WWFeatureHelper.GetName(AttributeNameEnum.VersionString) == attribute)
                {
                    return this.VersionString;
                }
            }

            return string.Empty;
        }

        public void Initialize()
        {
            this.viewModel.Initialize();
        }

        public void LoadFeature()
        {
            this.viewModel.LoadFeature();
        }

        private void UserPasswordBoxPasswordChanged(object sender, RoutedEventArgs e)
        {
            // If the DataContext is not a ServerConfigViewModel, the change is ignored.
            var context = this.DataContext as ServerConfigViewModel;
            if (context != null)
            {
                context.UserPassword = ((System.Windows.Controls.PasswordBox)sender).SecurePassword;
            }
        }

        public void UnConfigure() { }

        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A second call returns at once; with disposing true the view model is disposed and the
        /// field cleared.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                // Dispose managed resources
                if (this.viewModel != null)
                {
                    this.viewModel.Dispose();
                    this.viewModel = null;
                }
            }

            // set flag that we don't need to re-dispose
            this.disposed = true;
        }

        #endregion IDisposable Members

        /// <summary>
        /// Marks only the Space key handled, so a space never reaches the control while other keys
        /// pass through.
        /// </summary>
        private void PreviewKeyDown_SkipSpace(object sender, KeyEventArgs e)
        {
            e.Handled = e.Key == Key.Space;
        }

        /// <summary>
        /// Each text input must parse as an int by itself: "7" passes, while "a", "." or a lone "-"
        /// is blocked.
        /// </summary>
        private void PreviewTextInput_KeepNumber(object sender, TextCompositionEventArgs e)
        {
            int numberValue;
            e.Handled = !int.TryParse(e.Text, out numberValue);
        }

        /// <summary>
        /// Any edit flags the password for update, and ShouldUpdatePassword stays true even if the
        /// text is set back to the placeholder.
        /// </summary>
        private void DatabasePasswordBoxPasswordChanged(object sender, RoutedEventArgs e)
        {
            var context = this.DataContext as ServerConfigViewModel;
            if (context != null)
            {
                context.DatabasePassword = ((System.Windows.Controls.PasswordBox)sender).SecurePassword;
                context.ShouldUpdatePassword = true;
            }
        }

        /// <summary>
        /// Stores the confirmation separately; this handler does not compare it with
        /// DatabasePassword.
        /// </summary>
        private void ConfirmDatabasePasswordBoxPasswordChanged(object sender, RoutedEventArgs e)
        {
            var context = this.DataContext as ServerConfigViewModel;
            if (context != null)
            {
                context.ConfirmDatabasePassword = ((System.Windows.Controls.PasswordBox)sender).SecurePassword;
                context.ShouldUpdatePassword = true;
            }
        }
    }
}
