using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using ActiproSoftware.Windows.Controls.PropertyGrid.Primitives;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// Implements IPropertyDataAccessor to support data access operations against parameters display in a PropertyGrid control.
    /// </summary>
    public sealed class ParameterDataAccess : CachedPropertyDataAccessorBase, IDataErrorInfo
    {
        private readonly ParameterDefinition parameterDefinition;
        private readonly ParametersViewModel parametersViewModel;
        private Visibility visibility;

        /// <summary>
        /// Initializes a new instance of the <see cref="ParameterDataAccess"/> class.
        /// </summary>
        /// <param name="parameterDefinition">The parameter definition.</param>
        /// <param name="parametersViewModel">The parameters view model.</param>
        public ParameterDataAccess(ParameterDefinition parameterDefinition, ParametersViewModel parametersViewModel)
            : base()
        {
            this.parameterDefinition = parameterDefinition;
            this.parametersViewModel = parametersViewModel;
            // Rows start visible; ParameterFilterGroup collapses them later.
            this.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Gets the Parameter description value.
        /// </summary>
        public override string Description
        {
            get
            {
                return this.parameterDefinition.Description;
            }
        }

        /// <summary>
        /// Gets whether the value can be reset.
        /// </summary>
        public override bool CanReset
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets the parameters view model.
        /// </summary>
        public ParametersViewModel ParametersViewModel
        {
            get
            {
                return this.parametersViewModel;
            }
        }

        /// <summary>
        ///  Gets the this parameter
        /// </summary>
        public override object Target
        {
            get
            {
                return this;
            }
        }

        /// <summary>
        /// Gets whether elements may be added to the collection.
        /// </summary>
        public override bool CanAddChild
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the maximum character length.
        /// </summary>
        public int MaxLength
        {
            get
            {
                // Fixed upper bound on the length of a text entry, the same for every parameter.
                return 253;
            }
        }

        /// <summary>
        /// Gets or sets whether the data property visible or not
        /// </summary>
        public Visibility Visibility
        {
            get
            {
                return this.visibility;
            }

            set
            {
                if (this.visibility != value)
                {
                    this.visibility = value;
                    this.OnPropertyChanged("Visibility");
                }
            }
        }

        /// <summary>
        /// Gets the Parameter definition read from XML file.
        /// </summary>
        public ParameterDefinition ParameterDefinition { get => parameterDefinition; }

        /// <summary>
        /// Gets whether there is an error in the IDataErrorInfo implementation.
        /// </summary>
        public string Error { get; private set; }

        /// <summary>
        /// Gets whether the value is limited to items in the StandardValues collection.
        /// </summary>
        protected override bool IsLimitedToStandardValuesInternal
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets whether the data accessor's value can be merged with other data accessor values.
        /// </summary>
        protected override bool IsMergableInternal
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Gets whether the data accessor's value is equivalent to its default value.
        /// </summary>
        protected override bool IsModifiedInternal
        {
            get
            {
                // Always false, so no row is ever shown as modified from its default.
                return false;
            }
        }

        /// <summary>
        /// Gets whether the data accessor's value can be modified.
        /// </summary>
        protected override bool IsReadOnlyInternal
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets or sets the data accessor's current value.
        /// </summary>
        protected override object ValueInternal
        {
            // The value lives in the view model's dictionary, keyed by the definition name without
            // regard to case, so this row and GetFinalParameterValues see the same data.
            get { return this.parametersViewModel.ParameterValues[this.ParameterDefinition.Name]; }
            set
            {
                // The text editor hands int parameters in as strings. int.Parse uses the current
                // culture and throws on text that is not a number or does not fit in an int.
                if (this.ValueType == typeof(int) && value is string)
                {
                    this.parametersViewModel.ParameterValues[this.ParameterDefinition.Name] = int.Parse((string)value, CultureInfo.CurrentCulture);
                }
                else
                {
                    this.parametersViewModel.ParameterValues[this.ParameterDefinition.Name] = value;
                }
            }
        }

        /// <summary>
        /// Gets an enumerable collection of standard values.
        /// </summary>
        protected override IEnumerable StandardValuesInternal
        {
            get
            {
                if (this.parameterDefinition.StandardValues == null)
                {
                    return base.StandardValuesInternal;
                }

                // Choices are offered as their ToString text. IsLimitedToStandardValuesInternal is
                // false, so free text is still accepted.
                return this.parameterDefinition.StandardValues.Select(value => value.ToString());
            }
        }
        /// <summary>
        /// Gets the value label.
        /// </summary>
        protected override string ValueNameInternal
        {
            get
            {
                return this.parameterDefinition.Label;
            }
        }

        /// <summary>
        /// Gets the value type.
        /// </summary>
        protected override Type ValueTypeInternal
        {
            get { return this.parameterDefinition.Type; }
        }

        /// <summary>
        /// Gets the error message for the property with the given name.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                // columnName is ignored because each accessor wraps a single parameter. The call
                // also records the error and raises IsValid on the view model.
                return this.parametersViewModel.GetErrorStatus(this.parameterDefinition);
            }
        }

        /// <summary>
        /// Resets the value represented by this property accessor
        /// </summary>
        public override void Reset()
        {
            // Assigning through ValueInternal is direct, so an int default is stored as it is
            // rather than parsed from text.
            this.ValueInternal = this.parameterDefinition.DefaultValue;
            this.Refresh();
            // Refresh alone is not enough; the "Value" notification also makes bindings and
            // validation read the reset value again.
            this.OnPropertyChanged("Value");
        }
    }
}
