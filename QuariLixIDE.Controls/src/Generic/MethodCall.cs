namespace JaldeMex.ValraRio.Controls.Generic
{
    using System.Windows;

    /// <summary>
    /// Describes a method to call on a target with a set of arguments.
    /// </summary>
    public class MethodCall : Freezable
    {
        /// <summary>
        /// Defines the <see cref="ArgumentsProperty" /> property
        /// </summary>
        public static readonly DependencyProperty ArgumentsProperty =
            DependencyProperty.Register(
                "Arguments",
                typeof(FreezableCollection<MethodArgument>),
                typeof(MethodCall),
                new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Defines the <see cref="TargetProperty" /> property
        /// </summary>
        public static readonly DependencyProperty TargetProperty =
            DependencyProperty.Register(
                "Target",
                typeof(object),
                typeof(MethodCall),
                new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Initializes a new instance of the <see cref="MethodCall"/> class.
        /// </summary>
        public MethodCall()
        {
            // Each instance gets its own collection. A collection given as the metadata default
            // would be shared by every MethodCall.
            this.SetValue(ArgumentsProperty, new FreezableCollection<MethodArgument>());
        }

        /// <summary>
        /// Gets or sets the method name.
        /// </summary>
        public string MethodName { get; set; }

        /// <summary>
        /// Gets or sets the arguments.
        /// </summary>
        public FreezableCollection<MethodArgument> Arguments
        {
            get => this.GetValue(ArgumentsProperty) as FreezableCollection<MethodArgument>;
            set => this.SetValue(ArgumentsProperty, value);
        }

        /// <summary>
        /// Gets or sets the target.
        /// </summary>
        public object Target
        {
            // With no Target bound, this returns Owner, which MethodCaller sets to the element the
            // call is attached to.
            get => this.GetValue(TargetProperty) ?? this.Owner;
            set => this.SetValue(TargetProperty, value);
        }

        /// <summary>
        /// Gets or sets the owner.
        /// </summary>
        public DependencyObject Owner { get; set; }

        /// <summary>
        /// Creates the instance core.
        /// </summary>
        /// <returns>The new instance.</returns>
        protected override Freezable CreateInstanceCore()
        {
            // MethodName and Owner are plain properties that Freezable cloning does not copy.
            // MethodName is carried over here, but Owner is not.
            return new MethodCall
            {
                MethodName = this.MethodName,
                Target = this.GetValue(TargetProperty)
            };
        }
    }
}
