using System;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// Metadata to attach to a property to metadata such as category and order.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PropertyMetadataAttribute : Attribute
    {
        /// <summary>
        /// Category of the property (e.g. Configuration Category, Alarming Category).
        /// </summary>
        private readonly string category;

        /// <summary>
        /// Order of the property.
        /// </summary>
        private readonly int order;

        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyMetadataAttribute"/> class.
        /// </summary>
        /// <param name="category">The category.</param>
        /// <param name="order">The order.</param>
        public PropertyMetadataAttribute(string category, int order)
            : this(category, order, Int32.MaxValue)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyMetadataAttribute"/> class.
        /// </summary>
        /// <param name="category">The category.</param>
        /// <param name="order">The order.</param>
        /// <param name="maxLength">The maxLength.</param>
        public PropertyMetadataAttribute(string category, int order, int maxLength)
        {
            // A null category is stored as given; no check is made.
            this.category = category;
            this.order = order;
            // MaxLength is set only through the constructor. Int32.MaxValue from the shorter
            // constructor means no length limit.
            MaxLength = maxLength;
        }

        /// <summary>
        /// Category of the property (e.g. Configuration Category, Alarming Category).
        /// </summary>
        public string Category
        {
            get { return category; }
        }

        /// <summary>
        /// Order of the property.
        /// </summary>
        public int Order
        {
            get { return order; }
        }

        /// <summary>
        /// The min value of the property in case the property is of type numeric or datetime. This property is not set by defaut. It the
        /// property is null then the property has no minimum value.
        /// </summary>
        public object Minimum { get; set; }

        /// <summary>
        /// The max value of the property in case the property is of type numeric or datetime. This property is not set by defaut. It the
        /// property is null then the property has no maximum value.
        /// </summary>
        public object Maximum { get; set; }

        /// <summary>
        /// The display/input format of the property in case the property is of type numeric or datetime. This property is not set by defaut. It the
        /// property is null then default display/input format will be used.
        /// </summary>
        public string Format { get; set; }

        /// <summary>
        /// The maximum length of the property if it is a string type.
        /// </summary>
        public int MaxLength { get; private set; }

        /// <summary>
        /// The key to point to a linked set of properties if there are constraints placed on setting one property
        /// and the bounds of another are required.
        /// </summary>
        public string LinkedProperty { get; set; }

        /// <summary>
        /// In cases where the user can only select from a set of standard values, this property will be set to true.
        /// This does not preclude the user from entering arbitrary values though if the editor used permits this. As such
        /// values entered by the user should be validated against the supplied standard values.
        /// </summary>
        public bool IsLimitedToStandardValues { get; set; }

        /// <summary>
        /// In cases where the default ConfigProvider Property Editor control is not sufficient for the property
        /// being edited the UsePropertySpecificEditor property can be set for the property.
        ///
        /// When this property is set to true, the PropertyRow does not respond to changes to the control's content (via KeyDown PreviewLostKeyboardFocus etc. methods).
        ///
        /// In addition for this property set to true the following properties should also be set and their commands
        /// should also be author to achieve the desired behaviour that the author wishes:
        ///
        ///     BeingEditedViewCommand (of type RelayCommand)
        ///     CreateCellEditorContent (of type RelayCommand)
        ///     PropertyClearCommand (of type RelayCommand)
        ///     ButtonCommand (of type RelayCommand)
        ///     PreviewLostKeyboardFocus (of type RelayCommand)
        ///     KeyDown (of type KeyEventRelayCommand)
        /// </summary>
        public bool UsePropertySpecificEditor { get; set; }

        /// <summary>
        /// In cases where the PropertyEditor allows for additional UI such as a button (e.g. the Script cell editor that has a button,
        /// this property should be configured the text of the button). As with 'PropertySpecificEditor', the PropertyRow does not
        /// respond to changes to the control's content (via KeyDown PreviewLostKeyboardFocus etc. methods) as the :PropertyEditor
        /// is responsible for implementing it's own logic in response to changes in the control's content.
        ///
        /// </summary>
        public string ButtonText { get; set; }

        /// <summary>
        /// In cases where ButtonText is set, this command should also be set otherwise when a user clicks the button in the PropertyEditor
        /// the user will receive an exception (Command evaluates to null).  This command (of type RelayCommand) is invoked when the user
        /// INITIALLY clicks the ButtonText button.
        /// </summary>
        public string ButtonCommand { get; set; }
    }
}
