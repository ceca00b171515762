namespace JaldeMex.ValraRio.Controls.Generic
{
    using System.Windows;
    using System.Windows.Markup;

    /// <summary>
    /// Represents an argument passed to a method call.
    /// </summary>
    [ContentProperty("Value")]
    public class MethodArgument : Freezable
    {
        /// <summary>
        /// Defines the <see cref="ValueProperty" /> property
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(
                "Value",
                typeof(object),
                typeof(MethodArgument),
                new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the <see cref="Value"/> property. 
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public object Value
        {
            // Value is a dependency property so it can be bound in markup. ContentProperty lets it
            // be written as element content.
            get => this.GetValue(ValueProperty);
            set => this.SetValue(ValueProperty, value);
        }

        /// <summary>
        /// Creates a new instance of the MethodArgument class.
        /// </summary>
        /// <returns>
        /// The new instance.
        /// </returns>
        protected override Freezable CreateInstanceCore()
        {
            // Freezable cloning builds the copy here, so a cloned argument is a MethodArgument.
            // The Freezable clone then copies Value onto it.
            return new MethodArgument();
        }
    }
}
