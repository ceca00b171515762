/*
 * Templated control whose change button opens a modal set-password dialog for the IClientEntity
 * items in ClientEntities. Its style comes from the "PasswordEditBoxStyle" resource key. Once
 * loaded, it finds the PART_ChangeButton element in its visual tree and binds it to
 * ChangePasswordCommand, which gets its services from the first running App.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ArchestrA.Visualization.Client.Application.View;
using GalaSoft.MvvmLight.Command;
using JaldeMex.ValraRio.Services;
using JaldeMex.Common.DialogService;

namespace JaldeMex.ValraRio.Controls
{
    [TemplatePart(Name = "PART_ChangeButton", Type = typeof(ButtonBase))]
    public class PasswordEditBox : Control
    {
        public static readonly DependencyProperty ClientEntitiesProperty = DependencyProperty.Register(
            "ClientEntities", typeof(IEnumerable), typeof(PasswordEditBox), new PropertyMetadata(null));

        private readonly IServiceProvider serviceProvider;

        static PasswordEditBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof (PasswordEditBox), new FrameworkPropertyMetadata("PasswordEditBoxStyle"));
        }

        public PasswordEditBox()
        {
            // With no App running, the constructor stops here: there is no service provider, no
            // command and no Loaded handler, so the button is never wired.
            var currentApp = App.Apps.FirstOrDefault();
            if (currentApp == null)
                return;

            serviceProvider = new AppToIServiceProviderAdapter(currentApp);

            ChangePasswordCommand = new RelayCommand(OnChangePassword, () => true);
            Loaded += OnLoaded;
        }

        public IEnumerable ClientEntities
        {
            get { return (IEnumerable) GetValue(ClientEntitiesProperty); }
            set { SetValue(ClientEntitiesProperty, value); }
        }

        public ICommand ChangePasswordCommand { get; private set; }

        private static FrameworkElement GetElement(FrameworkElement root, string name)
        {
            var child = root.FindVisualChild<FrameworkElement>(e => e.Name == name);
            // Falls back to the root when no child has the name; the root is not a ButtonBase, so
            // the caller's cast then gives null.
            return child ?? root;
        }

        private void OnChangePassword()
        {
            var selectedEntities = ClientEntities == null ? null : ClientEntities.OfType<IClientEntity>().ToArray();
            // A null or empty list, including one with no IClientEntity items, shows no dialog.
            if (selectedEntities == null || !selectedEntities.Any()) return;

            var postControlDialogue = new SetPasswordDialog(selectedEntities);
            var dialogService = (IDialogService) serviceProvider.GetService(typeof (IDialogService));
            // The dialog's password version is read from the IAsbClientManager service before the
            // dialog is shown.
            postControlDialogue.PasswordVersion = ServerUserHelper.GetPasswordVersion((IAsbClientManager)serviceProvider.GetService(typeof(IAsbClientManager)));
            dialogService.DisplayModalDialog(postControlDialogue);
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // Unsubscribed first, so the button is wired only on the first Loaded event.
            Loaded -= OnLoaded;
            var button = GetElement(this, "PART_ChangeButton") as ButtonBase;
            if (button != null)
            {
                button.Command = ChangePasswordCommand;
            }
        }
    }
}
