/*
 * Backs the license panel with three commands. One runs a named application operation, one opens a
 * modal dialog for the license manager address, and one opens that address after checking it. The
 * view model also exposes the Windows shield icon and whether the process token is owned by the
 * Administrators group. The address is read from the General section of the INI file held by the
 * IAsbClientManager service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using JaldeMex.ValraRio.Services;
using JaldeMex.Common.DialogService;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.Common.Util;

namespace JaldeMex.ValraRio.Controls
{
    internal class LicenseViewModel : NavigatableViewModelBase
    {
        private readonly System.IServiceProvider serviceProvider;

        public LicenseViewModel(System.IServiceProvider serviceProvider) : base(serviceProvider)
        {
            this.serviceProvider = serviceProvider;
            // Builds a command that, when run, passes the given operation id with an empty
            // argument list to OperationContextHelper.RunTask.
            Func<string, ICommand> getApplicationCommand = id =>
            {
                ICommand command = null;
                return RelayCommand.Create(ref command, async () => { await OperationContextHelper.RunTask(this.serviceProvider, id, new List<Object>()); });
            };
            // Resolved once here; the cast throws if the provider returns an object of another
            // type.
            this.DialogService = (IDialogService)this.serviceProvider.GetService(typeof(IDialogService));
            ConfigureAELManagerUrlCommand = new RelayCommand(LaunchConfigureAELManagerUrlDialog);
            SentinelKeyUpdateCommand = getApplicationCommand("License.LaunchSentinelKeyUpdate");
            LaunchAELinBrowserCommand = new RelayCommand(LaunchAELManagerInBrowser);
        }

        public ICommand ConfigureAELManagerUrlCommand { get; private set; }
        public ICommand SentinelKeyUpdateCommand { get; private set; }
        public ICommand LaunchAELinBrowserCommand { get; private set; }


        protected IDialogService DialogService { get; }

        public BitmapSource UACIcon
        {
            get
            {
                NativeMethods.SHSTOCKICONINFO stockIconInfo = new NativeMethods.SHSTOCKICONINFO();
                // The struct size must be stored in cbSize before the shell call.
                stockIconInfo.cbSize = (uint)Marshal.SizeOf(typeof(NativeMethods.SHSTOCKICONINFO));
                try
                {
                    int result = NativeMethods.SHGetStockIconInfo(NativeMethods.SHSTOCKICONID.SIID_SHIELD, NativeMethods.SHGSI.SHGSI_ICON | NativeMethods.SHGSI.SHGSI_SMALLICON, ref stockIconInfo);
                    // A result of 0 means hIcon was filled; the small shield is copied into a new
                    // BitmapSource, so each read of this property creates a fresh bitmap.
                    return result == 0 ? Imaging.CreateBitmapSourceFromHIcon(stockIconInfo.hIcon, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()) : null;
                }
                finally
                {
                    // The bitmap holds its own copy, so the native handle is destroyed in finally
                    // whether or not the conversion ran.
                    NativeMethods.DestroyIcon(stockIconInfo.hIcon);
                }
            }
        }

        public bool IsElevated
        {
            get
            {
                // True when the owner SID of the current token is the built-in Administrators
                // group.
                return WindowsIdentity.GetCurrent().Owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid);
            }
        }

        protected override void OnRegisterCommands()
        {            
        }

        protected override Task<bool> OnInitializeAsync()
        {
            return Task.FromResult(true);
        }

        private bool IsValidUrl(string url)
        {
            string pattern = @"^(ht)tp(s?)\:\/\/[0-9a-zA-Z]([-.\w]*]?[0-9a-zA-Z])*(:(0-9)*)*(\/?)([a-zA-Z0-9\-\.\?\,\'\/\\\+&%\$#_]*)?\/(?i)aeLicenseManager(?-i)$";
            return Regex.IsMatch(url, pattern);
        }

        private void LaunchConfigureAELManagerUrlDialog()
        {               
            ConfigureAELManagerUrlDialog dialog = new ConfigureAELManagerUrlDialog(this.serviceProvider);
            this.DialogService.DisplayModalDialog(dialog);
        }

        private string ReadAELManagerUrlFromIni()
        {
            IAsbClientManager asbClientManagerService = (IAsbClientManager)this.serviceProvider.GetService(typeof(IAsbClientManager));
            // Falls back to an empty string when the key is absent, and an empty string fails
            // IsValidUrl.
            return asbClientManagerService.IniFile.GetString("General", "AELManagerUrl", string.Empty);
        }

        private void LaunchAELManagerInBrowser()
        {          
            string url = ReadAELManagerUrlFromIni();
            if (!IsValidUrl(url) || string.IsNullOrWhiteSpace(url))
            {
                LaunchConfigureAELManagerUrlDialog();
                // After the modal dialog closes, the INI is read again, so the next check sees
                // whatever value the file now holds.
                url = ReadAELManagerUrlFromIni();
            }

            // If the address is still invalid, nothing is launched.
            if (IsValidUrl(url))
            {
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = url;
                Process.Start(info);
            }
        }

    }
}
