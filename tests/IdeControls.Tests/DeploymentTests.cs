using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading.Tasks;
using System.Xml.Serialization;
using DeploymentServer;
using IdentityServer;
using IdeServices.Tests;
using JaldeMex.Asb.Deployment.Core.Model;
using JaldeMex.Asb.Web.OperateV1;
using JaldeMex.Common.DialogService;
using JaldeMex.Common.Util;
using JaldeMex.ConfigBrowseProvider.Utilities;
using JaldeMex.Scada.Deployment.Model;
using JaldeMex.ValraRio.Controls;
using JaldeMex.ValraRio.Controls.Deployment;
using JaldeMex.ValraRio.Services;
using Newtonsoft.Json;
using Torleren.PelnoVik.RuntimeManager;
using Xunit;
using AppToIServiceProviderAdapter = JaldeMex.ValraRio.Controls.AppToIServiceProviderAdapter;
using Resources = JaldeMex.ValraRio.Controls.Resources;

namespace IdeControls.Tests
{
    public class DeploymentTests
    {
        [Fact]
        public async Task AddingAVersionListsIt()
        {
            using (var pages = new DeploymentPages())
            {
                var build = await pages.Open("DeploymentBuild", s => new DeploymentBuildViewModel(s));

                // What AddPackageViewModel's OK runs (the dialog can't load under Mono: its base names WPF's SizeToContent).
                Assert.Equal(DialogTaskResultCode.Success, (await build.PrepareAndUploadPackageAsync("Main", "Test", "1.0")).ResultCode);

                // The page's rows need WPF (CollectionViewSource): what its load reads lists the version.
                var files = new List<PackageFileEntity>();
                await DeploymentServiceManager.LoadVersionEntitiesAsync(new List<PackageEntity>(), files);
                Assert.Equal("Main 1", string.Join(", ", files.Select(f => f.Package.Name + " " + f.Version.ParseVersion().ToSimpleString())));
                build.Dispose();
            }
        }

        [Fact]
        public async Task DeployingAVersionToANodeShowsItInTheNodesStatus()
        {
            using (var pages = new DeploymentPages())
            {
                var (node, _, operation) = await pages.DeployToNode1("Main", "1.0");

                // As the node's online status polls its operation.
                for (var i = 0; i < 60 && !operation.IsDeploymentCompleted(); i++)
                {
                    await Task.Delay(500);
                    operation = (await DeploymentServiceManager.GetOperationStatusAsync(operation)).ReturnValue;
                }

                Assert.True(operation.IsDeploymentSuccessful());
                Assert.Equal("Main(1.0)", (await DeploymentServiceManager.GetDeviceStatusEntityAsync(node.Id)).ReturnValue.GetTorlerenRuntimeStatus().ActiveProjectVersion);
            }
        }

        [Fact]
        public async Task ANodesNextDeploymentCanBeCancelledAgain()
        {
            using (var pages = new DeploymentPages())
            {
                var build = await pages.Open("DeploymentBuild", s => new DeploymentBuildViewModel(s));
                var (node, file, first) = await pages.DeployToNode1("Main", "1.0");

                // The node's online status on the deploy page (which can't load under Mono), as its Deploy button starts it.
                var status = new DeployOnlineStatusViewModel(build, node.Id, DeploymentNodeStatus.Ready);
                status.StartOperation(first);
                for (var i = 0; i < 60 && status.IsDeploying; i++)
                {
                    await Task.Delay(500);
                }

                Assert.False(status.IsDeploying);
                var request = new DeploymentServiceManager.DeploymentRequest { DeviceId = node.Id, PackageId = file.PackageId, PackageFileId = file.Id, ProfileName = string.Empty, UpdateMethod = DeployRestartMode.Now };
                status.StartOperation((await DeploymentServiceManager.DeployAsync(new[] { request })).ReturnValue[node.Id]);

                Assert.True(status.OnCancelCommand.CanExecute(null));
                status.Cleanup();
                build.Dispose();
            }
        }

        [Fact]
        public async Task RemovingADeployedVersionSaysItIsDeployed()
        {
            using (var pages = new DeploymentPages())
            {
                var (_, file, _) = await pages.DeployToNode1("Main", "1.0");

                // What the Remove confirmation's Remove button runs for the version's row (the page's rows need WPF).
                var remove = (ConfirmationDialogCommand)Activator.CreateInstance(typeof(DeploymentBuildViewModel).GetNestedType("ConfirmationDialogRemoveCommand", BindingFlags.NonPublic), true, file.Id, "1");
                Assert.Equal(string.Format(Resources.Deployment_Cannot_remove_a_package_version_that_is_already_deployed, "1"), (await remove.ActionMethod()).ErrorMessage);
            }
        }

        [Fact]
        public async Task AWrongPasswordIsRefusedAsSuch()
        {
            using (var pages = new DeploymentPages())
            {
                var result = await pages.Login("operator", "wrong");
                Assert.Equal(DialogTaskResultCode.Failed, result.ResultCode);
                Assert.Equal(Resources.InvalidUsernamePassword, result.ErrorMessage);
            }
        }

        [Fact]
        public void AfterTheRefreshTheChosenVersionIsStillOffered()
        {
            // The deploy page can't load under Mono: its version cells show a stored version as ParseVersion().ToSimpleString(),
            // its refresh writes a node's deployed version as its major number, and Deploy finds the node's version among
            // the cells by that text. Add Version stores what it proposes, "2", as "2.0".
            var stored = "2".ParseVersion().ToString();
            Assert.Equal(stored.ParseVersion().ToSimpleString(), new Version(stored).Major.ToString(CultureInfo.InvariantCulture));
        }

        [Fact]
        public void AVersionThatIsNoVersionIsNotValid()
        {
            // AddPackageViewModel can't load under Mono (its dialog base names WPF's SizeToContent): its IsVersionValid
            // counts an exception from ParseVersion of the typed version as invalid.
            Assert.ThrowsAny<Exception>(() => "abc".ParseVersion());
        }

        // The IDE host with the sign-in and deployment server stand-ins running (node Node1 runs packages of type Project),
        // the deployment server the active one of the deployment settings, and a user who signs in to it.
        private sealed class DeploymentPages : IDisposable
        {
            private readonly IdentityServerHost identity = IdentityServerHost.Start(new Dictionary<string, string> { ["operator"] = "secret" });
            private readonly DeploymentServerHost deployment;
            private readonly IdeHost host = new IdeHost();

            public DeploymentPages()
            {
                // As MenuPageRenameTests: Mono reads the texts from the embedded resources.
                typeof(Resources).GetField("resourceMan", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new MenuPageRenameTests.EmbeddedResources(typeof(Resources)));
                this.deployment = DeploymentServerHost.Start(this.identity.Issuer, "YOUR_CLIENT_ID", "YOUR_CLIENT_SECRET", new Dictionary<string, string[]> { ["Node1"] = new[] { "Project" } });
                var settings = new ObservableCollection<DeploymentServerViewModel> { new DeploymentServerViewModel { Address = "127.0.0.1", Port = new Uri(this.deployment.Address).Port, IsActive = true } };
                using (var file = File.Create(Path.Combine(this.host.Data.ConfigPath, "DeploymentSettings.xml")))
                {
                    new XmlSerializer(settings.GetType()).Serialize(file, settings);
                }

                // The activity monitor that the host makes when its window shows.
                typeof(AsbClientManager).GetField("activityMonitor", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this.host.ClientManager, new ActivityMonitor());
                this.host.App.RegisterService(new BrowsePagesDeleteTests.Commands());
                this.Dialogs = new BrowsePagesDeleteTests.Dialogs(new AppToIServiceProviderAdapter(this.host.App));
            }

            public BrowsePagesDeleteTests.Dialogs Dialogs { get; }

            // Navigates to the page, builds its view model as its view does, initialises it and signs in.
            public async Task<T> Open<T>(string page, Func<IServiceProvider, T> create)
                where T : DeploymentViewModelBase
            {
                this.host.Navigation.NavigateTo(this.host.Navigation.RootLocations.SelectMany(l => l.SelfAndDescendants).First(l => l.ContentUri?.AbsoluteUri == "cit://nodes/" + page));
                var viewModel = create(this.Dialogs);
                try
                {
                    await viewModel.InitializeAsync();
                }
                catch (TypeInitializationException e) when (e.TypeName == typeof(ControlsModule).FullName)
                {
                    // As BrowsePagesDeleteTests: only the command bar's registration fails under Mono.
                }

                // The user types "operator" in the login panel, which names a user of a machine in no domain by the
                // server's host; it then reloads the page (LoginFuncCallback), whose rows need WPF.
                viewModel.SecurityViewDataContext.UserName = "operator";
                await this.SignIn((string)typeof(SecurityViewModel).GetProperty("DomainUserName", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(viewModel.SecurityViewDataContext));
                return viewModel;
            }

            public async Task SignIn(string userName = "operator") =>
                Assert.Equal(DialogTaskResultCode.Success, (await this.Login(userName, "secret")).ResultCode);

            // What the deployment pages' login panel runs (its password box is WPF's).
            public async Task<IDialogTaskResult> Login(string userName, string password)
            {
                await DeploymentServiceManager.Initialize(this.Dialogs);
                var securePassword = new SecureString();
                password.ToList().ForEach(securePassword.AppendChar);
                return await DeploymentServiceManager.Login(userName, securePassword);
            }

            // The deploy page's view model can't load under Mono (its fields name Telerik's WPF event args): what its load
            // and its Deploy button run, the request as PrepareDeploymentRequests makes it for Node1 given the package's
            // version (its first method, Now).
            public async Task<(DeviceEntity Node, PackageFileEntity File, OperationStatus Operation)> DeployToNode1(string name, string version)
            {
                await this.SignIn();
                await DeploymentServiceManager.UploadPackageAsync(this.Package(name, version), DeploymentServiceManager.ClonedRestClients().SecureBrowseClient.UncheckedAccess);
                var files = new List<PackageFileEntity>();
                var devices = new List<DeviceEntity>();
                await DeploymentServiceManager.LoadComputerEntitiesAsync(new List<PackageEntity>(), files, new List<PackageInstanceEntity>(), new List<AssignmentEntity>(), new List<GroupEntity>(), devices, new List<DeviceStatusEntity>(), new List<OperationStatus>());
                var node = devices.Single(d => d.Name == "Node1");
                var request = new DeploymentServiceManager.DeploymentRequest { DeviceId = node.Id, PackageId = files.Single().PackageId, PackageFileId = files.Single().Id, ProfileName = string.Empty, UpdateMethod = DeployRestartMode.Now };
                var deployed = await DeploymentServiceManager.DeployAsync(new[] { request });
                Assert.Null(deployed.Exception);
                return (node, files.Single(), deployed.ReturnValue[node.Id]);
            }

            // A package as the deployment server takes it.
            public string Package(string name, string version)
            {
                var path = Path.Combine(this.host.Data.Root, name + "-" + version + ".aaspkg");
                using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
                using (var writer = new StreamWriter(zip.CreateEntry("package.json").Open()))
                {
                    writer.Write(JsonConvert.SerializeObject(new { Name = name, Version = version, PackageType = "Project", Description = "{\"Description\":\"Test\"}" }));
                }

                return path;
            }

            public void Dispose()
            {
                this.host.Dispose();
                this.deployment.Dispose();
                this.identity.Dispose();
            }
        }

        private sealed class ActivityMonitor : IApplicationActivityMonitor
        {
            public event EventHandler<DataEventArgs<TimeSpan>> ApplicationInactive;

            public void Start(TimeSpan activityCheckInterval)
            {
            }

            public void Stop() => this.ApplicationInactive = null;
        }
    }
}
