/*
 * Handles the main window's commands by passing them to a MainWindowViewModel, which is built on
 * Loaded from the App's INI settings. The view model's IsDirty is copied into EnableSave, which
 * gates the Save command and decides whether a prompt appears on close and on equipment update.
 * The layouts of both editor views are saved when the tab changes and when the window closes.
 * Native libraries supply help and the about box. Every handler that uses _mainWindowVm depends on
 * Loaded having created it.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NLog;
using JaldeMex.Scada.EquipmentEditor.Model;
using JaldeMex.Scada.EquipmentEditor.Shell.Resources;
using JaldeMex.Scada.EquipmentEditor.Shell.Util;
using JaldeMex.Scada.EquipmentEditor.Shell.ViewModels;

namespace JaldeMex.Scada.EquipmentEditor.Shell
{
    public partial class MainWindow 
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private const string TheEquipmentEditorHtmlHelpFile = "Help\\SCADA Help\\Default.htm";
        private const int TheEquipmentEditorHelpTopic = 23110;
        /// <summary>
        /// Null until Loaded runs, and it stays null if creating the view model throws, because
        /// that exception is only logged.
        /// </summary>
        private MainWindowViewModel _mainWindowVm;

        public static readonly RoutedCommand SaveAllCommand = new RoutedCommand();
        public static readonly RoutedCommand ViewEquipmentCommand = new RoutedCommand();
        public static readonly RoutedCommand ViewEquipmentTypesCommand = new RoutedCommand();
        public static readonly RoutedCommand RefreshCommand = new RoutedCommand();
        public static readonly RoutedCommand ShowAboutboxCommand = new RoutedCommand();
        public static readonly RoutedCommand UpdateEquipmentCommand = new RoutedCommand();
        public static readonly RoutedCommand WebHelpCommand = new RoutedCommand();
        /// <summary>
        /// Defaults to false, so Save stays disabled until the view model reports that it is dirty.
        /// </summary>
        public static readonly DependencyProperty EnableSaveProperty =
            DependencyProperty.Register("EnableSave", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

        [DllImport("ZalvoTo.dll", EntryPoint = "ShowZallanexAboutbox")]
        private static extern void ShowZallanexAboutbox([MarshalAs(UnmanagedType.Bool)] bool bCheckTopMost);

        public MainWindow()
        {
            this.InitializeComponent();
            this.MainWindowTabControl.SelectionChanged += MainWindowTabControl_SelectionChanged;

            // Set the help file
            this.Loaded += (object sender, RoutedEventArgs args) =>
            {
                try
                {
                    // App.OnStartup sets TorlerenIni before it constructs this window, so the
                    // value is available by the time Loaded fires.
                    TorlerenIni torlerenIni = ((App)Application.Current).TorlerenIni;
                    _mainWindowVm = new MainWindowViewModel(torlerenIni);
                    _mainWindowVm.PropertyChanged += OnViewModelPropertyChanged;
                    DataContext = _mainWindowVm;
                    _mainWindowVm.UpgradeRequiredMessageBoxAction = ShowUpgradeRequiredMessageBox;
                    _mainWindowVm.GeneratedItemMessageBoxAction = ShowGeneratedItemsMessageBox;
                    // Initializes help with the start page under the application folder. OnHelp
                    // relies on this step having run.
                    Techdo32.Html5HelpInitialize(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TheEquipmentEditorHtmlHelpFile));
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Exception loading project");
                }
            };
        }

        public bool EnableSave
        {
            get { return (bool) GetValue(EnableSaveProperty); }
            set { SetValue(EnableSaveProperty, value); }
        }

        void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Only IsDirty changes are copied into EnableSave. Other property changes are ignored.
            if (propertyChangedEventArgs.PropertyName == "IsDirty")
            {
                this.EnableSave = _mainWindowVm.IsDirty;
            }
        }

        void OnSave(object sender, ExecutedRoutedEventArgs e)
        {
            _mainWindowVm.Save();
        }

        void CanSave(object sender, CanExecuteRoutedEventArgs e)
        {
            // WPF re-queries this handler to enable or disable Save, so the command follows
            // EnableSave as IsDirty changes.
            e.CanExecute = EnableSave;
        }

        //We redirect to the upgrade utility to provide the upgrade operation to the user
        private void ShowUpgradeRequiredMessageBox()
        {

            // Yes starts the migration tool and then closes this window, even if the launch
            // failed. No and Cancel leave the editor open.
            MessageBoxResult result = MessageBox.Show(Strings.EquipmentTypeUpgradableMessage, Strings.TypeEditor_TabHeader, MessageBoxButton.YesNoCancel);
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    Process.Start("Torleren.PelnoVik.Migration.exe");

                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to launch migration tool");
                }
                Close();
            }

            else
            {
                return;
            }

        }

        private void ShowGeneratedItemsMessageBox()
        {
            // Switches to the equipment types tab before showing the message. Passing null is
            // harmless because the handler ignores its arguments.
            OnViewEquipmentTypes(this, null);
            MessageBox.Show(Strings.ElementsWithNoItemMessage, Strings.TypeEditor_TabHeader);
        }

        void OnWebHelp(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                Process.Start(RegistrySettings.GetWebHelpUrl());
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to launch web help");
            }
        }

        void MainWindowTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors inside the tabs, such as lists and combo
            // boxes, so only the tab control's own changes are handled here. Nothing is saved
            // before the window has loaded, and only views that are loaded have their layout
            // saved.
            if (e.Source is TabControl && IsLoaded != false)
            {
                if (equipmentEditorView.IsLoaded != false)
                {
                    LayoutSerialation.SaveLayout(equipmentEditorView);
                }
                if (equipmentTypesEditorView.IsLoaded != false)
                {
                    LayoutSerialation.SaveLayout(equipmentTypesEditorView);
                }
            }
        }

        void OnClosing(object sender, CancelEventArgs e)
        {
            // With unsaved changes, Yes saves and then closes, and No closes without saving.
            // Cancel keeps the window open and also skips saving the layouts.
            if (EnableSave)
            {
                MessageBoxResult res = MessageBox.Show(Strings.SaveWarningDialog_Text, Strings.SaveWarningDialog_Title, MessageBoxButton.YesNoCancel);
                if (res == MessageBoxResult.Yes)
                {
                    OnSave(null, null);
                }
                else if (res == MessageBoxResult.Cancel)
                {
                    e.Cancel=true;
                    return;
                }
            }
            // The layouts of both views are saved on every close that is not cancelled.
            LayoutSerialation.SaveLayout(equipmentEditorView);
            LayoutSerialation.SaveLayout(equipmentTypesEditorView);
        }

        void OnExit(object sender, ExecutedRoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        void OnHelp(object sender, ExecutedRoutedEventArgs e)
        {
            // Depends on Html5HelpInitialize having run in the Loaded handler.
            Techdo32.Html5HelpTopicAsInt(TheEquipmentEditorHelpTopic);
        }

        void OnAbout(object sender, ExecutedRoutedEventArgs e)
        {
            ShowZallanexAboutbox(false);
        }

        void OnViewEquipment(object sender, ExecutedRoutedEventArgs e)
        {
            MainWindowTabControl.SelectedItem = equipmentTabItem;
        }

        void OnViewEquipmentTypes(object sender, ExecutedRoutedEventArgs e)
        {
            MainWindowTabControl.SelectedItem = equipmentTypesTabItem;
        }

        void OnRefresh(object sender, ExecutedRoutedEventArgs e)
        {
            // Loading is set before the background load starts. RunWorkerAsync throws if the
            // worker is still busy with an earlier load. The types editor refresh runs right after
            // the load starts, not after it finishes.
            _mainWindowVm.Loading = true;
            _mainWindowVm.LoadBackgroundWorker.RunWorkerAsync(((App)Application.Current).TorlerenIni);
            _mainWindowVm.EquipmentTypeEditorVm.Refresh();
        }

        void OnUpdateEquipment(object sender, ExecutedRoutedEventArgs e)
        {
            // With pending changes, OK saves first and then updates. Without them, OK only
            // confirms the update. Cancel does nothing in either case.
            if (EnableSave)
            {
                MessageBoxResult res = MessageBox.Show(Strings.MessageBox_UpdateEquipment_PendingChanges, Strings.MessageBox_UpdateEquipment_Title, MessageBoxButton.OKCancel);
                if (res == MessageBoxResult.OK)
                {
                    OnSave(null, null);
                    _mainWindowVm.UpdateEquipment();
                }
            }
            else
            {
                MessageBoxResult res = MessageBox.Show(Strings.MessageBox_UpdateEquipment_Confirm, Strings.MessageBox_UpdateEquipment_Title, MessageBoxButton.OKCancel);
                if (res == MessageBoxResult.OK)
                {
                    _mainWindowVm.UpdateEquipment();
                }
            }
        }
    }
}
