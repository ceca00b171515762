/*
 * Provides a graphics-library browser: the view builds its view model from the app's service
 * provider, and the view model sets which item types, modes, filters and detail columns the
 * browser offers. The view model also registers a command bar with a New popup of four creation
 * commands, Open, Delete, a group break, Update, and a Pack popup of two commands. Each creation
 * and pack command passes a fixed command name to ExecuteGraphicsBuilderCommand. Each of them can
 * run only while IsUpdating is false. ShowUsageDetails is switched on for this browser.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using JaldeMex.ValraRio.Asb;
using JaldeMex.Common.Util;
using JaldeMex.Graphics.Analyzer;
using JaldeMex.Graphics.Browser;
using JaldeMex.Graphics.Common;
using JaldeMex.Graphics.Model;

namespace JaldeMex.ValraRio.Controls
{
    public sealed class BrowquariLixLibrariesView : BrowseGraphicsView
    {
        /// <summary>
        /// The ServiceProvider used here comes from the base constructor, which runs before this
        /// body; it is null when no app exists.
        /// </summary>
        public BrowquariLixLibrariesView()
        {
            // Initialize takes a BrowseGraphicsViewModel, makes it the DataContext and then loads
            // the XAML, so the view model must be created before that call.
            Initialize(new BrowquariLixLibrariesViewModel(ServiceProvider));
        }
    }

    internal sealed class BrowquariLixLibrariesViewModel : BrowquariLixGraphicsViewModel
    {
        public BrowquariLixLibrariesViewModel(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
        }

        /// <summary>
        /// Overrides the base default of false, so this browser shows usage details.
        /// </summary>
        public override bool ShowUsageDetails => true;

        public ICommand NewGenieCommand
        {
            get
            {
                // Each read of this property builds a new RelayCommand, so the bar registered in
                // OnRegisterCommands and any binding hold separate instances. The can-execute
                // lambda reads IsUpdating each time it is queried, so the command turns on and off
                // as that value changes.
                return new RelayCommand(
                    async () =>
                    {
                        // The name passed here is the same key used to look up this command's UI
                        // in OnRegisterCommands.
                        await ExecuteGraphicsBuilderCommand("NewGenie");
                    },
                    () => !IsUpdating);
            }
        }

        public ICommand NewSymbolCommand
        {
            get
            {
                return new RelayCommand(
                    async () =>
                    {
                        // Same pattern as NewGenieCommand, with NewSymbol as both the command name
                        // and the UI key.
                        await ExecuteGraphicsBuilderCommand("NewSymbol");
                    },
                    () => !IsUpdating);
            }
        }

        public ICommand NewSuperGenieCommand
        {
            get
            {
                return new RelayCommand(
                    async () =>
                    {
                        await ExecuteGraphicsBuilderCommand("NewSuperGenie");
                    },
                    () => !IsUpdating);
            }
        }

        public ICommand NewTemplateCommand
        {
            get
            {
                return new RelayCommand(
                    async () =>
                    {
                        await ExecuteGraphicsBuilderCommand("NewTemplate");
                    },
                    () => !IsUpdating);
            }
        }

        public ICommand PackActiveOnlyCommand
        {
            get
            {
                // The two pack commands follow the same pattern; their names are also the UI keys
                // under the Pack popup.
                return new RelayCommand(
                    async () =>
                    {
                        await ExecuteGraphicsBuilderCommand("PackActiveOnly");
                    },
                    () => !IsUpdating);
            }
        }

        public ICommand PackWithIncludesCommand
        {
            get
            {
                return new RelayCommand(
                    async () =>
                    {
                        await ExecuteGraphicsBuilderCommand("PackWithIncludes");
                    },
                    () => !IsUpdating);
            }
        }

        protected override BrowserOptions CreateBrowserOptions()
        {
            // The lists below use collection-initializer syntax without new, so each entry is
            // added to a collection that BrowserOptions must already hold; a null collection there
            // would throw. InitialMode is ProjectAndDevice, which is also listed first in
            // AllowedModes, and system projects start out excluded.
            return new BrowserOptions
            {
                ItemTypes =
                                           {
                                               GraphicType.Panel,
                                               GraphicType.Genie,
                                               GraphicType.Symbol,
                                               GraphicType.Template
                                           },
                InitialMode = ProjectAndLibraryMode.ProjectAndDevice,
                AllowedModes =
                                           {
                                               ProjectAndLibraryMode.ProjectAndDevice,
                                               ProjectAndLibraryMode.ProjectOnly,
                                               ProjectAndLibraryMode.LibraryOnly,
                                               ProjectAndLibraryMode.DeviceOnly,
                                               ProjectAndLibraryMode.System
                                           },
                ExcludeSystemProjectsByDefault = true,
                FilterTypes =
                                           {
                                               FilterType.CompareToMajorVersion,
                                               FilterType.GenieLibraryType,
                                               FilterType.GenieReferencedy,
                                               FilterType.SymbolReferencedy,
                                               FilterType.TemplateType,
                                               FilterType.PanelType,
                                               FilterType.Device
                                           },
                DetailsModeColumns =
                                           {
                                               DetailsModeColumn.GraphicType,
                                               DetailsModeColumn.CreationTime,
                                               DetailsModeColumn.CreationTimeAgo,
                                               DetailsModeColumn.ModificationTime,
                                               DetailsModeColumn.ModificationTimeAgo,
                                               DetailsModeColumn.Project,
                                               DetailsModeColumn.Device,
                                               DetailsModeColumn.Device3rdParty,
                                               DetailsModeColumn.ItemState,
                                               DetailsModeColumn.FileName
                                           }
            };
        }

        protected override void OnRegisterCommands()
        {
            // Each tuple pairs a command with the UI looked up under the matching key; these four
            // make up the NewItem popup.
            var commands = new List<System.Tuple<System.Windows.Input.ICommand, ICommandUI>>
            {
                System.Tuple.Create<System.Windows.Input.ICommand, ICommandUI>(NewGenieCommand, ControlsModule.UIProvider.GetUI("NewGenie")),
                System.Tuple.Create<System.Windows.Input.ICommand, ICommandUI>(NewSymbolCommand, ControlsModule.UIProvider.GetUI("NewSymbol")),
                System.Tuple.Create<System.Windows.Input.ICommand, ICommandUI>(NewSuperGenieCommand, ControlsModule.UIProvider.GetUI("NewSuperGenie")),
                System.Tuple.Create<System.Windows.Input.ICommand, ICommandUI>(NewTemplateCommand, ControlsModule.UIProvider.GetUI("NewTemplate"))
            };

            // These two commands make up the Pack popup added at the end of the chain below.
            var packCommands = new List<System.Tuple<System.Windows.Input.ICommand, ICommandUI>>
            {
                System.Tuple.Create<System.Windows.Input.ICommand, ICommandUI>(PackActiveOnlyCommand, ControlsModule.UIProvider.GetUI("PackActiveOnly")),
                System.Tuple.Create<System.Windows.Input.ICommand, ICommandUI>(PackWithIncludesCommand, ControlsModule.UIProvider.GetUI("PackWithIncludes"))
            };
            // The fluent chain registers the commands in this order: the NewItem popup, Open,
            // Delete, a new group, Update, and the Pack popup. Each read of OpenCommand and
            // DeleteCommand also yields a fresh RelayCommand.
            CommandManager
                .AddPopupCommand(ControlsModule.UIProvider.GetUI("NewItem"), commands)
                .AddSimpleCommand(OpenCommand, ControlsModule.UIProvider.GetUI("OpenItem"))
                .AddSimpleCommand(DeleteCommand, ControlsModule.UIProvider.GetUI("DeleteItem"))
                .BeginCommandGroup()
                .AddSimpleCommand(UpdateCommand, ControlsModule.UIProvider.GetUI("Update"))
                .AddPopupCommand(ControlsModule.UIProvider.GetUI("Pack"), packCommands);
        }
    }
}
