/*
 * Login view model that resolves the active deployment server, derives a domain from the typed
 * user name, and logs in with the password read from the view. OnLoadCommand hands in the view,
 * and login and unload both use it afterwards. The domain comes from the user name when it names
 * one. Otherwise it comes from the machine's joined domain, or else from the active server's host
 * name, so a change of host recomputes it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ArchestrA.Visualization.Controls;
using GalaSoft.MvvmLight.Command;
using JaldeMex.ValraRio.Controls.Deployment;
using JaldeMex.ValraRio.Services;
using JaldeMex.Common.DialogService;
using JaldeMex.Common.ThrowHelper;

namespace JaldeMex.ValraRio.Controls
{
    public class SecurityViewModel : ViewModelBase
    {
        private readonly AwaitableDelegateCommand<ISecurityView> onLoadCommand;
        private readonly RelayCommand onVisibilityChangedCommand;
        private readonly RelayCommand onLoginCommand;
        private readonly RelayCommand onUnloadCommand;
        private readonly ILoginContext loginContext;
        private readonly string machineDomainName;
        private string userName;
        private string domainName;
        private string activeServerName;
        private string activeServerHostName;

        public SecurityViewModel(IAsbClientManager asbClientManager, ILoginContext loginContext)
        {
            ThrowHelper.ThrowIfArgumentNull(asbClientManager, nameof(asbClientManager));
            ThrowHelper.ThrowIfArgumentNull(loginContext, nameof(loginContext));

            // Read once at construction; null when the machine is not joined to a domain.
            this.machineDomainName = GetJoinedDomainName();
            this.userName = string.Empty;
            this.domainName = string.Empty;
            this.loginContext = loginContext;

            this.onLoadCommand = new AwaitableDelegateCommand<ISecurityView>(async view =>
            {
                // The view is stored before the active server is resolved, so login and unload can
                // reach it while the lookup runs; focus lands on the user name box once the domain
                // name is known.
                this.View = view;
                await this.UpdateActiveServer(asbClientManager);
                this.View.SetFocus();
            });

            // Focus is restored only after the view has been loaded and is visible again.
            this.onVisibilityChangedCommand = new RelayCommand(() =>
            {
                if (this.View != null && this.View.IsVisible)
                {
                    this.View.SetFocus();
                }
            });

            this.onLoginCommand = new RelayCommand(this.LoginCommand);
            this.onUnloadCommand = new RelayCommand(this.UnloadCommand);
        }

        public AwaitableDelegateCommand<ISecurityView> OnLoadCommand => this.onLoadCommand;

        public RelayCommand OnVisibilityChangedCommand => this.onVisibilityChangedCommand;

        public RelayCommand OnLoginCommand => this.onLoginCommand;

        public RelayCommand OnUnloadCommand => this.onUnloadCommand;

        public string UserName
        {
            get => this.userName;
            set
            {
                // SetProperty reports whether the value changed, so the domain is derived again
                // only on a real change.
                if (this.SetProperty(ref this.userName, value, nameof(UserName)))
                {
                    this.DomainName = this.GetDomainNameFromUserName(value);
                }
            }
        }

        public string ActiveServerName
        {
            get => this.activeServerName;
            set => this.SetProperty(ref this.activeServerName, value, nameof(ActiveServerName));
        }

        public ISecurityView View { get; private set; }

        public string DomainName
        {
            get => this.domainName;
            set => this.SetProperty(ref this.domainName, value, nameof(DomainName));
        }

        private string DomainUserName
        {
            get
            {
                if (!string.IsNullOrEmpty(this.UserName))
                {
                    if (this.UserName.StartsWith(".\\", StringComparison.Ordinal))
                    {
                        return this.DomainName + this.UserName.Substring(1);
                    }

                    if (!this.UserName.Contains("\\") && !this.UserName.Contains("@"))
                    {
                        return this.DomainName + "\\" + this.UserName;
                    }

                    if (this.UserName.Contains("@"))
                    {
                        int atIndex = this.UserName.LastIndexOf("@", StringComparison.Ordinal);
                        string accountName = this.UserName.Substring(0, atIndex);
                        return this.DomainName + "\\" + accountName;
                    }
                }

                return this.UserName;
            }
        }

        public async Task<bool> UpdateActiveServer(IAsbClientManager asbClientManager)
        {
            ThrowHelper.ThrowIfArgumentNull(asbClientManager, nameof(asbClientManager));

            // The server list is fetched on a worker thread so the view is not blocked; the first
            // server marked active after TryApplyActiveServer is used.
            ObservableCollection<DeploymentServerViewModel> servers = await Task.Run(() => ActiveServerHelper.GetDeploymentServerViewModel(asbClientManager));
            servers = ActiveServerHelper.TryApplyActiveServer(servers);

            var activeServer = servers.FirstOrDefault(s => s.IsActive);
            if (activeServer == null)
            {
                // With no active server, the name, host and domain are left as they were.
                return false;
            }

            string description = activeServer.Description;
            // The description is shown when it has text, otherwise the raw address.
            this.ActiveServerName = !string.IsNullOrEmpty(description) ? description : activeServer.Address;

            string hostName = GetHostNameFromAddress(activeServer.Address);
            // DomainName depends on the host name for ".\" user names and for the fallback when no
            // domain is joined, so it is recomputed when the host changes.
            if (!string.Equals(this.activeServerHostName, hostName))
            {
                this.activeServerHostName = hostName;
                this.DomainName = this.GetDomainNameFromUserName(this.UserName);
            }

            return true;
        }

        /// <summary>
        /// Resolves an IP address to a host name by reverse DNS. Text that does not parse as an IP
        /// address is returned as it is, and a lookup that throws SocketException also returns the
        /// address unchanged.
        /// </summary>
        private static string GetHostNameFromAddress(string address)
        {
            string hostName = address;
            try
            {
                if (IPAddress.TryParse(hostName, out IPAddress ipAddress))
                {
                    IPHostEntry hostEntry = Dns.GetHostEntry(ipAddress);
                    hostName = hostEntry.HostName;
                }
            }
            catch (SocketException)
            {
            }

            return hostName;
        }

        /// <summary>
        /// Asks Windows through NetGetJoinInformation which domain this machine belongs to. A name
        /// is returned only when the call returns zero and the status is domain-joined; any other
        /// outcome yields null. The buffer is freed in finally whenever one was returned.
        /// </summary>
        private static string GetJoinedDomainName()
        {
            int result = 0;
            string joinedDomainName = null;
            IntPtr buffer = IntPtr.Zero;
            NativeMethods.NETSETUP_JOIN_STATUS status = NativeMethods.NETSETUP_JOIN_STATUS.NetSetupUnknownStatus;
            try
            {
                result = NativeMethods.NetGetJoinInformation(null, out buffer, out status);
                if (result == 0 && status == NativeMethods.NETSETUP_JOIN_STATUS.NetSetupDomainName)
                {
                    joinedDomainName = Marshal.PtrToStringAuto(buffer);
                }
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    NativeMethods.NetApiBufferFree(buffer);
                }
            }

            return joinedDomainName;
        }

        private void LoginCommand()
        {
            this.loginContext.GetLoginInteractionService().ShowIfBusyDialog(
                async () =>
                {
                    IDialogTaskResult result = await DeploymentServiceManager.Login(this.DomainUserName, this.View.UserPassword.SecurePassword);
                    // Success alone is not enough: the callback runs only if the context no longer
                    // requires a login. Otherwise the password is cleared and focused for another
                    // try.
                    if (!this.loginContext.LoginIsRequired() && result.ResultCode == DialogTaskResultCode.Success)
                    {
                        this.loginContext.LoginFuncCallback(result);
                        // Clearing the fields after success leaves nothing typed in the view for
                        // the next time it is shown.
                        this.UnloadCommand();
                    }
                    else
                    {
                        this.View.UserPassword.Clear();
                        this.View.UserPassword.Focus();
                    }

                    return result;
                },
                Services.Resources.LoginDialog_BusyMessage,
                string.Empty,
                Services.Resources.LoginDialog_Title,
                false);
        }

        private void UnloadCommand()
        {
            // Setting UserName to empty also resets DomainName through the setter, to the joined
            // domain or the server host name.
            this.UserName = string.Empty;
            this.View.UserPassword.Clear();
        }

        private string GetDomainNameFromUserName(string userName)
        {
            if (!string.IsNullOrEmpty(userName))
            {
                if (userName.StartsWith(".\\", StringComparison.Ordinal))
                {
                    return this.activeServerHostName;
                }

                int index;
                if ((index = userName.IndexOf("\\", StringComparison.Ordinal)) != -1)
                {
                    return userName.Substring(0, index);
                }

                if ((index = userName.LastIndexOf("@", StringComparison.Ordinal)) != -1)
                {
                    return userName.Substring(index + 1);
                }
            }

            return this.machineDomainName ?? this.activeServerHostName;
        }
    }
}
