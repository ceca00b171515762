/*
 * A value for a Parameter. A null backing field means the parameter's default applies.
 */
namespace JaldeMex.Scada.EquipmentEditor.Model
{
    public class ParameterValue
    {
        private string _value;

        public Parameter Parameter { get; set; }
        
        public string Value
        {
            get
            {
                // With no value set, a blank or missing default reads as the empty string.
                return _value ?? (string.IsNullOrWhiteSpace(Parameter.Default) ? string.Empty : Parameter.Default);
            }
            set
            {
                // Whitespace-only input is stored as "", which counts as set, so IsDefault becomes
                // false. Only null returns to the default.
                if (value != null && string.IsNullOrWhiteSpace(value))
                    _value = string.Empty;
                else
                    _value = value;
            }
        }

        public bool IsDefault
        {
            get { return _value == null; }
        }

        public string Flatten()
        {
            // With separator '=', name "speed" and value "10" give "speed=10". Parameter, its
            // Group and its SourceExpression must be set.
            return Parameter.Name + Parameter.Group.SourceExpression.ValueSeparator + Value;
        }

        public void ResetToDefault()
        {
            Value = null;
        }

        /// <summary>
        /// A value still on its default stays on the default in the clone.
        /// </summary>
        public ParameterValue Clone()
        {
            return new ParameterValue
            {
                Parameter = Parameter,
                // ReSharper disable once ConditionIsAlwaysTrueOrFalse
                Value = IsDefault ? null : Value
            };
        }
    }
}
