namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Interactivity;
    using ActiproSoftware.Windows.Controls.Ribbon.Controls.Primitives;
    using ActiproSoftware.Windows.Controls.Ribbon.Input;
    using JaldeMex.ValraRio.Controls.Generic;

    using JaldeMex.Common.Util;

    /// <summary>
    /// Provides a trigger behavior for the <see cref="ButtonBase"/> derived classes. Binds a <see cref="ICheckableCommand"/> to a <see cref="ButtonBase"/>.
    /// </summary>
    public class CheckableCommandAdapter : Behavior<ButtonBase>
    {
        /// <summary>
        /// The <see cref="DependencyProperty"/> that represents the <see cref="ICommand"/> to attach to a <see cref="ButtonBase"/>.
        /// </summary>
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(
            nameof(Command),
            typeof(ICommand),
            typeof(CheckableCommandAdapter),
            new FrameworkPropertyMetadata(null, OnCommandChanged));

        /// <summary>
        /// The <see cref="DependencyProperty"/> that represents the input parameter to pass to the <see cref="ICommand"/>.
        /// </summary>
        public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register(
            nameof(CommandParameter),
            typeof(object),
            typeof(CheckableCommandAdapter),
            new FrameworkPropertyMetadata(null, OnCommandChanged));

        /// <summary>
        /// Gets or sets the <see cref="ICommand"/>.
        /// </summary>
        public ICommand Command
        {
            get { return (ICommand)this.GetValue(CommandProperty); }
            set { this.SetValue(CommandProperty, value); }
        }

        /// <summary>
        /// Gets or sets the specific input or additional information the <see cref="ICommand"/> needs for command handling.
        /// </summary>
        public object CommandParameter
        {
            get { return this.GetValue(CommandParameterProperty); }
            set { this.SetValue(CommandParameterProperty, value); }
        }

        /// <summary>
        /// Callback invoked when the behavior has been atteched to a object.
        /// </summary>
        protected override void OnAttached()
        {
            base.OnAttached();

            // Update the command for the base class
            this.OnCommandChanged();
        }

        /// <summary>
        /// Both the command and its parameter use this callback, so a change to either rebuilds the
        /// binding on the button.
        /// </summary>
        private static void OnCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CheckableCommandAdapter)d).OnCommandChanged();
        }

        private void OnCommandChanged()
        {
            // Before the behavior is attached there is no button to update; OnAttached applies the
            // values later.
            if (this.AssociatedObject == null)
            {
                return;
            }

            if (this.Command == null)
            {
                // With no command the button gets a shared command that is never executable, so it
                // shows as disabled rather than running an earlier command.
                this.AssociatedObject.Command = DisabledCommand.Singleton;
                return;
            }

            if (this.Command is ICheckableCommand checkableCommand)
            {
                // Checkable commands are wrapped so WPF's CanExecute query can also carry the
                // checked state back to the button.
                this.AssociatedObject.Command = new CheckableCommandAdapter.CommandAdapter(checkableCommand);

                // Need to wrap the command parameter in another conteiner that allows us to pass back whether or not the command is checked
                this.AssociatedObject.CommandParameter = new CheckableCommandParameter { Tag = this.CommandParameter };
            }
            else
            {
                // Plain commands go to the button unchanged, with their own parameter.
                this.AssociatedObject.Command = this.Command;
                this.AssociatedObject.CommandParameter = this.CommandParameter;
            }
        }

        /// <summary>
        /// Provides a stub <see cref="ICheckableCommand"/> implementation that disables the associated button.
        /// </summary>
        private sealed class DisabledCommand : ICheckableCommand
        {
            /// <summary>
            /// Singleton (shared) instance of a <see cref="DisabledCommand"/>
            /// </summary>
            public static readonly CommandAdapter Singleton = new CommandAdapter(new DisabledCommand());

            /// <summary>
            /// Occurs when changes occur that affect whether the command should execute.
            /// </summary>
            public event EventHandler CanExecuteChanged { add { } remove { } }

            /// <summary>
            /// Defines the method that determines whether the command can execute in its current state.
            /// </summary>
            /// <param name="parameter">An object used to configure command state.</param>
            /// <returns>Always false.</returns>
            public bool CanExecute(object parameter)
            {
                // Always false keeps the bound button disabled.
                return false;
            }

            /// <summary>
            /// Indicates if the current command is checked.
            /// </summary>
            /// <param name="parameter">The parameter</param>
            /// <returns>Always false.</returns>
            public bool IsChecked(object parameter)
            {
                return false;
            }

            /// <summary>
            /// Defines the method to be called when the command is invoked.
            /// </summary>
            /// <param name="parameter">An object used to configure command state.</param>
            public void Execute(object parameter)
            {
                // Execute cannot be reached through the button because CanExecute is always false.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Adapts a <see cref="ICheckableCommand"/> to an <see cref="ICommand"/>.
        /// </summary>
        private sealed class CommandAdapter : ICommand
        {
            private readonly ICheckableCommand command;

            /// <summary>
            /// Creates a new <see cref="CommandAdapter"/> instance.
            /// </summary>
            /// <param name="command">The <see cref="ICheckableCommand"/> to adapt.</param>
            public CommandAdapter(ICheckableCommand command)
            {
                this.command = command;
            }

            /// <summary>
            /// Occurs when changes occur that affect whether or not the command should execute
            /// </summary>
            public event EventHandler CanExecuteChanged
            {
                // Subscriptions pass straight to the wrapped command, so its requery events reach
                // the button directly.
                add => this.command.CanExecuteChanged += value;
                remove => this.command.CanExecuteChanged -= value;
            }

            /// <summary>
            /// Executes the command with the passed in parameter.
            /// </summary>
            /// <param name="parameter">The parameter to pass to the command. This is expected to be a <see cref="CheckableCommandParameter"/></param>
            public void Execute(object parameter)
            {
                if (parameter is ICheckableCommandParameter checkableParameter)
                {
                    // The wrapper is removed so the wrapped command only ever sees the caller's
                    // parameter.
                    parameter = checkableParameter.Tag;
                }

                this.command.Execute(parameter);
            }

            /// <summary>
            /// Determines if the command can execute with the given parameter.
            /// </summary>
            /// <param name="parameter">The parameter to determine execution capability against.</param>
            /// <returns>True if the command can execute with the passed in parameter.</returns>
            public bool CanExecute(object parameter)
            {
                // The checked state is written during CanExecute because WPF queries that whenever
                // command state is reevaluated.
                if (parameter is ICheckableCommandParameter checkableParameter)
                {
                    parameter = checkableParameter.Tag;

                    // Write back the checked state
                    checkableParameter.IsChecked = this.command.IsChecked(parameter);

                    // Let the command know we updated the checked state
                    checkableParameter.Handled = true;
                }

                return this.command.CanExecute(parameter);
            }
        }
    }
}
