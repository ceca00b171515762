/*
 * Fluent builder for the command bar's content: callers begin a command group and then add
 * commands, each of which goes into the most recently begun group. Every command is wrapped in a
 * relay that calls the original's Execute and CanExecute with a null parameter; checkable commands
 * become toggle-button view models. Simple commands whose UI shortcut string converts to a
 * KeyGesture are also listed in CommandsWithShortcuts. ClearCommands empties both collections, and
 * each builder method returns this so calls can be chained.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using ArchestrA.Visualization.Client.Application;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.Common.Util;

namespace JaldeMex.ValraRio.Controls
{
    internal class CommandManagerService : IInternalCommandManager, IExtension
    {
        /// <summary>
        /// ObservableCollection raises change notifications on Add and Clear; the collections are
        /// exposed only as IEnumerable, so outside code cannot modify them.
        /// </summary>
        readonly ObservableCollection<CommandGroupViewModel> commandGroups;
        readonly ObservableCollection<CommandUIViewModel> commandsWithShortcuts;

        internal CommandManagerService()
        {
            commandGroups = new ObservableCollection<CommandGroupViewModel>();
            commandsWithShortcuts = new ObservableCollection<CommandUIViewModel>();
        }

        public IEnumerable<CommandGroupViewModel> CommandGroups { get { return commandGroups; } }

        public IEnumerable<CommandUIViewModel> CommandsWithShortcuts { get { return commandsWithShortcuts; } }

        public string ExtensionTypeName
        {
            get { return "CommandManagerService"; }
        }

        public ICommandManager ClearCommands()
        {
            commandGroups.Clear();
            commandsWithShortcuts.Clear();
            return this;
        }

        public ICommandManager BeginCommandGroup()
        {
            // Begins a group with a null command UI.
            return BeginCommandGroup(null);
        }

        public ICommandManager BeginCommandGroup(ICommandUI commandUI)
        {
            commandGroups.Add(new CommandGroupViewModel(commandUI));
            return this;
        }

        public ICommandManager AddSimpleCommand(System.Windows.Input.ICommand command, ICommandUI commandUI)
        {
            // Guards the Last() call below: adding a command before any group is begun fails here
            // instead.
            ThrowHelper.ThrowInvalidOperation(!CommandGroups.Any(), "Must have created at least one command group");
            // Checked first because the static type of checkableCommand selects the
            // ICheckableCommand overload of WrapCommand, which keeps IsChecked.
            var checkableCommand = command as ICheckableCommand;
            CommandUIViewModel commandViewModel = null;
            if (checkableCommand != null)
            {
                commandViewModel = new ToggleButtonViewModel(WrapCommand(checkableCommand), commandUI);
            }
            else
            {
                commandViewModel = new ButtonViewModel(WrapCommand(command), commandUI);
            }

            CommandGroups.Last().AddCommand(commandViewModel);
            // Popup and split commands never pass through this, so only simple commands can appear
            // in CommandsWithShortcuts.
            TryAddCommandWithShortcut(commandViewModel);
            return this;
        }

        public ICommandManager AddPopupCommand(ICommandUI commandUI, IEnumerable<Tuple<System.Windows.Input.ICommand, ICommandUI>> commands)
        {
            ThrowHelper.ThrowInvalidOperation(!CommandGroups.Any(), "Must have created at least one command group");
            CommandGroups.Last().AddCommand(new PopupButtonViewModel(commandUI, WrapCommands(commands)));
            return this;
        }

        /// <summary>
        /// Content-based popups are not supported; this overload always throws
        /// NotSupportedException.
        /// </summary>
        public ICommandManager AddPopupCommand(ICommandUI commandUI, object content)
        {
            throw new System.NotSupportedException();
        }

        public ICommandManager AddSplitCommand(System.Windows.Input.ICommand command, ICommandUI commandUI, IEnumerable<Tuple<System.Windows.Input.ICommand, ICommandUI>> commands)
        {
            ThrowHelper.ThrowInvalidOperation(!CommandGroups.Any(), "Must have created at least one command group");
            CommandGroups.Last().AddCommand(new SplitButtonViewModel(WrapCommand(command), commandUI, WrapCommands(commands)));
            return this;
        }

        public ICommandManager AddSplitCommand(ICommand command, ICommandUI commandUI, object content)
        {
            throw new System.NotSupportedException();
        }

        static IEnumerable<Tuple<System.Windows.Input.ICommand, ICommandUI>> WrapCommands(IEnumerable<Tuple<System.Windows.Input.ICommand, ICommandUI>> commands)
        {
            // Select is deferred, so the wrapping happens when the sequence is enumerated, and
            // every enumeration creates new RelayCommand instances.
            return commands.Select(t => new Tuple<ICommand, ICommandUI>(WrapCommand(t.Item1), t.Item2));
        }

        static ICommand WrapCommand(ICommand command)
        {
            // Any parameter a binding passes to the wrapper is dropped; the wrapped command always
            // receives null for both Execute and CanExecute.
            return new RelayCommand(() => command.Execute(null), () => command.CanExecute(null));
        }

        static ICheckableCommand WrapCommand(ICheckableCommand command)
        {
            return new CheckableRelayCommand(() => command.Execute(null), () => command.CanExecute(null), () => command.IsChecked(null));
        }

        bool TryAddCommandWithShortcut(CommandUIViewModel commandUIViewModel)
        {
            // A command with no shortcut text, null or empty, is not added and false is returned.
            var shortcutKey = commandUIViewModel.CommandUI.ShortcutKey;
            if (string.IsNullOrEmpty(shortcutKey))
            {
                return false;
            }

            var keyGesture = (KeyGesture)keyGestureConverter.ConvertFromInvariantString(shortcutKey);
            if (keyGesture == null)
            {
                return false;
            }

            commandsWithShortcuts.Add(commandUIViewModel);
            return true;
        }

        /// <summary>
        /// One converter instance is shared by all instances of the service.
        /// </summary>
        static readonly KeyGestureConverter keyGestureConverter = new KeyGestureConverter();
    }
}
