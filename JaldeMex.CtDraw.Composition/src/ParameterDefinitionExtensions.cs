using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// Provides extension methods on ParameterDefinition
    /// </summary>
    internal static class ParameterDefinitionExtensions
    {
        #region Internal/Protected
        /// <summary>
        /// Determines whether the specified value validates against the parameter definition, and provides the error message if it doesn't
        /// </summary>
        /// <param name="parameterDefinition">The parameter definition that the specified value validates against</param>
        /// <param name="value">The value to validate</param>
        /// <param name="errorMessage">The error message if failing validation</param>
        /// <returns>Whether the value validates against the parameter definition</returns>
        public static bool ValidateValue(this ParameterDefinition parameterDefinition, object value, out string errorMessage)
        {
            errorMessage = string.Empty;
            // An exact type match is required, so a subclass or boxed convertible value fails. A
            // null value throws here instead of failing.
            if (value.GetType() != parameterDefinition.Type) // Invalid type validation first
            {
                errorMessage = string.Format(Resources.ErrorMessage_InvalidValueType, parameterDefinition.Type.GetDisplayName());
                return false;
            }
            // An empty StandardValues list means any value is allowed; otherwise the value must
            // equal one of the entries.
            if (parameterDefinition.StandardValues != null && parameterDefinition.StandardValues.Count > 0 && // StandardValues validation
                !parameterDefinition.StandardValues.Any(standardValue => standardValue.Equals(value)))
            {
                errorMessage = string.Format(Resources.ErrorMessage_NotFromStandardValues, value);
                return false;
            }
            if (parameterDefinition.Type == typeof(string)) // Rest of the validations related to parameter type
            {
                // MinLength and MaxLength validations for string
                if (((string)value).Length < parameterDefinition.MinLength ||
                    ((string)value).Length > parameterDefinition.MaxLength)
                {
                    errorMessage = string.Format(Resources.ParameterGrid_MinMaxLengthError_Label, parameterDefinition.MinLength, parameterDefinition.MaxLength);
                    return false;
                }
                // NamingRule validation for string
                string nameingRuleError;
                if (parameterDefinition.NamingRules != null && !parameterDefinition.NamingRules.IsMatch((string)value, out nameingRuleError))
                {
                    errorMessage = nameingRuleError;
                    return false;
                }
            }
            else if (parameterDefinition.Type == typeof(int))
            {
                // MinValue and MaxValue validations for int
                if (((int)value) < parameterDefinition.MinValue ||
                    ((int)value) > parameterDefinition.MaxValue)
                {
                    errorMessage = string.Format(Resources.ParameterGrid_MinMaxValueError_Label, parameterDefinition.MinValue, parameterDefinition.MaxValue);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Adapts the value, as a result of user input, to the type corresponding to the parameter definition
        /// </summary>
        /// <param name="parameterDefinition">The parameter definition to adapt user input value to</param>
        /// <param name="value">The user input to be adapted to the type corresponding to the parameter definition</param>
        /// <returns>The adapted value for the parameter definition</returns>
        public static object AdaptValue(this ParameterDefinition parameterDefinition, object value)
        {
            var result = parameterDefinition.DefaultValue;
            var type = value.GetType();
            // Only string, int and bool inputs are converted; anything else falls back to the
            // default. A null value throws on GetType.
            if (type != typeof(string) && type != typeof(int) && type != typeof(bool))
            {
                return result;
            }
            if (parameterDefinition.Type == typeof(string))
            {
                // Any accepted input becomes text. For example, true becomes "True" and 5 becomes
                // "5".
                return value.ToString();
            }
            if (parameterDefinition.Type == typeof(int))
            {
                if (type == typeof(string))
                {
                    int intValue;
                    if (int.TryParse((string)value, out intValue))
                    {
                        return intValue;
                    }
                    // Unparsable text falls back to DefaultValue instead of failing.
                    return result;
                }
                if (type == typeof(bool))
                {
                    // A bool maps to 1 or 0.
                    return (bool)value ? 1 : 0;
                }
                return value;
            }
            if (parameterDefinition.Type == typeof(bool))
            {
                if (type == typeof(string))
                {
                    bool boolValue;
                    if (bool.TryParse((string)value, out boolValue))
                    {
                        return boolValue;
                    }
                    return result;
                }
                if (type == typeof(int))
                {
                    // Any non-zero int counts as true.
                    return (int)value != 0;
                }
                return value;
            }
            return result;
        }

        /// <summary>
        /// Gets the complete dictionary of parameter inputs with empty ones defaulted, adapted from the specified user input
        /// </summary>
        /// <param name="parameters">The parameter definitions to adapt parameter inputs to</param>
        /// <param name="parameterValues">The user input to be adapted to the corresponding parameter definitions</param>
        /// <returns>The adapted complete dictionary of parameter inputs with empty ones defaulted</returns>
        public static IReadOnlyDictionary<string, object> AdaptParameterInputs(this IEnumerable<ParameterDefinition> parameters, IReadOnlyDictionary<string, object> parameterValues)
        {
            // Parameter lookups ignore case, so "Name" and "NAME" refer to the same entry.
            var adaptedValues = new Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var parameter in parameters)
            {
                var name = parameter.Name;
                var value = parameter.DefaultValue;
                object originalValue;
                if (parameterValues.TryGetValue(name, out originalValue))
                {
                    // Only supplied values are adapted. Missing parameters take DefaultValue as
                    // is.
                    value = parameter.AdaptValue(originalValue);
                }
                adaptedValues[name] = value;
            }

            return adaptedValues;
        }

        /// <summary>
        /// Finds all invalid parameter definitions that are related to the specified user input
        /// </summary>
        /// <param name="parameters">The parameter definitions to check against</param>
        /// <param name="parameterValues">The user input to be validated</param>
        /// <returns>The collection of invalid parameter definitions</returns>
        public static IReadOnlyCollection<ParameterDefinition> GetInvalidParameters(this IEnumerable<ParameterDefinition> parameters, IReadOnlyDictionary<string, object> parameterValues)
        {
            // The sequence is materialised once, because it is enumerated twice.
            var definitions = parameters.ToArray();
            var adaptedValues = definitions.AdaptParameterInputs(parameterValues);

            var invalidParameters = new List<ParameterDefinition>();
            foreach (var parameterDefinition in definitions)
            {
                object value;
                string errorMessage;
                if (adaptedValues.TryGetValue(parameterDefinition.Name, out value) && // The invalid one
                    parameterDefinition.Dependency(adaptedValues) && // and also active
                    !parameterDefinition.ValidateValue(value, out errorMessage))
                {
                    invalidParameters.Add(parameterDefinition);
                }
            }
            return invalidParameters;
        }
        #endregion
    }
}
