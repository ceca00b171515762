/*
 * Lets a user view and edit one value of a client entity taken from the ClientEntities collection,
 * using a templated text box and a browse button. The entity's definition reference decides both
 * which field is edited and what browsing does: "units" maps to EXTERNDB and a data-source browse
 * through the config provider, while "custfile" maps to FILENAME and a file-open dialog. The
 * constructor finds the application, builds a service provider from it and creates the browse
 * command. On first load the command is bound to the template button, and the text box writes its
 * text back when it loses focus. While loaded, each instance listens to a static event raised when
 * any instance's ClientEntities changes, and refreshes its text box from its own entity.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using JaldeMex.ValraRio.Services;
using ArchestrA.Visualization.Client.Application.View;
using JaldeMex.ConfigBrowseProvider.Interfaces;

namespace JaldeMex.ValraRio.Controls
{
    [TemplatePart(Name = "PART_ValueTextBox", Type = typeof(TextBox))]
    [TemplatePart(Name = "PART_BrowseButton", Type = typeof(ButtonBase))]
    public class BrowseEditBox : Control
    {
        public static readonly DependencyProperty ClientEntitiesProperty;
        private readonly IServiceProvider serviceProvider;

        static BrowseEditBox()
        {
            // The change callback only forwards to the static event, so it reaches just the
            // instances that are loaded and subscribed at that moment; with no subscribers nothing
            // happens.
            ClientEntitiesProperty = DependencyProperty.Register(
                "ClientEntities",
                typeof(IEnumerable),
                typeof(BrowseEditBox),
                new PropertyMetadata(
                    null,
                    (sender, eventArgs) => { ClientEntitiesPropertyChanged?.Invoke(sender, eventArgs); }));

            // The default style is looked up by this string resource key instead of by the
            // control's type, so the template, and with it the named parts, comes from the
            // resource with that key.
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(BrowseEditBox),
                new FrameworkPropertyMetadata("BrowseEditBoxStyle"));
        }

        public BrowseEditBox()
        {
            // With no app, BrowseCommand stays null and Loaded is never hooked.
            ArchestrA.Visualization.Client.Application.View.App app = ArchestrA.Visualization.Client.Application.View.App.Apps.FirstOrDefault();
            if (app == null)
            {
                return;
            }

            // Both browse paths ask this adapter for IAsbClientManager; without an app it is never
            // assigned.
            serviceProvider = new AppToIServiceProviderAdapter(app);

            // The command can always execute; OnBrowse itself does nothing when there is no entity
            // or the definition is neither "units" nor "custfile".
            this.BrowseCommand = new RelayCommand(
                async () => { await OnBrowse(); },
                () => { return true; });

            // OnLoaded detaches itself on its first run, so the button binding and the lost-focus
            // handler are added once, while the lambda below runs on every load.
            this.Loaded += OnLoaded;
            // This handler is attached to a static event only while the control is loaded, so the
            // event does not keep unloaded controls reachable.
            this.Loaded += (s, e) =>
            {
                // Removing before adding keeps exactly one subscription when Loaded fires more
                // than once without an Unloaded in between.
                BrowseEditBox.ClientEntitiesPropertyChanged -= this.OnClientEntitiesPropertyChanged;
                BrowseEditBox.ClientEntitiesPropertyChanged += this.OnClientEntitiesPropertyChanged;
                // Refreshes on each load, since changes raised while the control was unloaded were
                // not received.
                this.UpdateValueTextBox();
            };
            this.Unloaded += (s, e) =>
            {
                BrowseEditBox.ClientEntitiesPropertyChanged -= this.OnClientEntitiesPropertyChanged;
            };
        }

        private void OnClientEntitiesPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The static event fires for a change on any instance, so this refresh also runs when
            // another BrowseEditBox's ClientEntities changes; it always rereads this control's own
            // entity.
            this.UpdateValueTextBox();
        }

        private static event PropertyChangedCallback ClientEntitiesPropertyChanged;

        public IEnumerable ClientEntities
        {
            get { return (IEnumerable)GetValue(ClientEntitiesProperty); }
            set { SetValue(ClientEntitiesProperty, value); }
        }

        public string Text { get; private set; }

        public ICommand BrowseCommand { get; private set; }

        private TextBox ValueTextBox
        {
            get { return GetElement(this, "PART_ValueTextBox") as TextBox; }
        }

        private ButtonBase BrowseButton
        {
            get { return GetElement(this, "PART_BrowseButton") as ButtonBase; }
        }

        private IClientEntity ClientEntity
        {
            get
            {
                // Items that are not IClientEntity are skipped and the first match is used; a null
                // or empty collection, or one with no match, gives null.
                IClientEntity[] clientEntities = this.ClientEntities == null ? null : this.ClientEntities.OfType<IClientEntity>().ToArray();
                if (clientEntities == null || !clientEntities.Any())
                {
                    return null;
                }

                return clientEntities.FirstOrDefault();
            }
        }

        #region Private
        private static FrameworkElement GetElement(FrameworkElement root, string name)
        {
            // If no descendant with the name is found, root itself is returned; the callers'
            // as-casts then yield null unless root is itself a TextBox or ButtonBase.
            FrameworkElement element = root.FindVisualChild<FrameworkElement>(e => e.Name == name);

            // When running unit tests, root is not actually a visual child of the hosted control.
            // This ensures that the visual controls are are found to test the code paths where
            // they are only deferred from being applied to the tree.
            return element ?? root;
        }

        private async Task OnBrowse()
        {
            IClientEntity clientEntity = this.ClientEntity;
            if (clientEntity == null)
            {
                return;
            }

            // Definition references are compared ignoring case; any other reference makes the
            // browse a no-op.
            if (clientEntity.EntityDefinitionRef.Equals("units", StringComparison.OrdinalIgnoreCase))
            {
                await DoDataSouresBrowse(clientEntity);
            }
            else if (clientEntity.EntityDefinitionRef.Equals("custfile", StringComparison.OrdinalIgnoreCase))
            {
                DoFileBrowse(clientEntity);
            }
        }

        private async Task DoDataSouresBrowse(IClientEntity clientEntity)
        {
            // LINKED becomes "TRUE" or "FALSE": invariant culture, then upper-cased, so the
            // provider gets the same text on any locale. A null LASTVARMOD value counts as unlinked.
            bool isLinkedDeviceChecked = !string.IsNullOrEmpty(clientEntity["LASTVARMOD"].Value?.ToString());
            // The record carries the entity's current values to the provider action; DRIVERID uses
            // the field's display value, and the others use the raw value cast directly to string.
            IODeviceBrowseRec dataExchange = new IODeviceBrowseRec
            {
                SERVER = (string)clientEntity["SERVER"].Value,
                DRIVERID = (string)clientEntity.GetFieldDisplayValue("DRIVERID"),
                PROTOCOL = (string)clientEntity["PROTOCOL"].Value,
                LINKED = isLinkedDeviceChecked.ToString(CultureInfo.InvariantCulture).ToUpperInvariant(),
                NAME = (string)clientEntity["NAME"].Value,
                ADDRESS = (string)clientEntity["ADDR"].Value,
                EXTERNDB = (string)clientEntity["EXTERNDB"].Value,
                CONNSTRING = (string)clientEntity["CONNSTRING"].Value,
                TAGGEN = (string)clientEntity["TAGGEN"].Value,
                TAGGENTEMP = (string)clientEntity["TAGGENTEMP"].Value
            };

            var clientManager = (IAsbClientManager)serviceProvider.GetService(typeof(IAsbClientManager));
            var client = await clientManager.GetConfigOperateClient();
            // The record is passed inside a one-element array; after the action completes, only
            // NAME, EXTERNDB, CONNSTRING, TAGGEN and TAGGENTEMP are read back from it into the
            // entity.
            await client.ExecuteActionAsync("ConfigProvider", "Config.BrowseDataSources", new[] { dataExchange });
            clientEntity.UpdateField("NAME", dataExchange.NAME);
            clientEntity.UpdateField("EXTERNDB", dataExchange.EXTERNDB);
            clientEntity.UpdateField("CONNSTRING", dataExchange.CONNSTRING);
            clientEntity.UpdateField("TAGGEN", dataExchange.TAGGEN);
            clientEntity.UpdateField("TAGGENTEMP", dataExchange.TAGGENTEMP);
        }

        private void DoFileBrowse(IClientEntity clientEntity)
        {
            // The dialog is titled after the entity definition and starts in the LASTDATABASEPATH
            // value of the CTEDIT section of the client manager's ini file.
            var openFileDialog = new OpenFileDialog
                                     {
                                         Title = clientEntity.EntityDefinition.Title,
                                         InitialDirectory = ((IAsbClientManager)serviceProvider.GetService(typeof(IAsbClientManager))).IniFile.GetString("CTEDIT", "LASTDATABASEPATH", null)
                                     };

            // ShowDialog returns a nullable bool, and only true updates FILENAME; cancelling
            // leaves the field unchanged.
            if (openFileDialog.ShowDialog() == true)
            {
                clientEntity.UpdateField("FILENAME", openFileDialog.FileName);
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            this.Loaded -= this.OnLoaded;

            this.UpdateBrowseButtonCommand();

            var textBox = ValueTextBox;
            if (textBox != null)
            {
                // Text typed in the box is written to the entity only when the box loses focus,
                // not on every keystroke.
                textBox.LostFocus += (obj, e) =>
                                         {
                                             TextBox control = obj as TextBox;
                                             if (control != null)
                                             {
                                                 SetClientEntityValueField(control.Text);
                                             }
                                         };
            }
        }

        private void UpdateBrowseButtonCommand()
        {
            var buttonBase = BrowseButton;
            if (buttonBase != null)
            {
                // If BrowseButton resolved to null, no command is assigned here.
                buttonBase.Command = BrowseCommand;
            }
        }

        private void SetClientEntityValueField(string newValue)
        {
            var clientEntity = this.ClientEntity;
            if (clientEntity != null)
            {
                var fieldName = ValueFieldName(clientEntity);
                if (!string.IsNullOrEmpty(fieldName))
                {
                    clientEntity.UpdateField(fieldName, newValue);
                }
            }

            // Text is updated even when there is no entity or no mapped field, so it can differ
            // from the entity's value.
            this.Text = newValue;
        }

        private void UpdateValueTextBox()
        {
            var textBox = ValueTextBox;
            var clientEntity = this.ClientEntity;
            if (textBox != null && clientEntity != null)
            {
                string fieldName = ValueFieldName(clientEntity);
                if (!string.IsNullOrEmpty(fieldName))
                {
                    // A non-string field value becomes null through the as-cast, which clears the
                    // box.
                    textBox.Text = clientEntity[fieldName].Value as string;
                    this.Text = textBox.Text;
                }
            }
        }

        private string ValueFieldName(IClientEntity clientEntity)
        {
            if (clientEntity.EntityDefinitionRef.Equals("units", StringComparison.OrdinalIgnoreCase))
            {
                // These are the same fields the two browse paths write, so a browse result and
                // typed text edit the same field.
                return "EXTERNDB";
            }

            if (clientEntity.EntityDefinitionRef.Equals("custfile", StringComparison.OrdinalIgnoreCase))
            {
                return "FILENAME";
            }

            // Null makes both the text-box refresh and the write-back skip the entity.
            return null;
        }
        #endregion
    }
}
