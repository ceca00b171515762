using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// The model that is the DataContext for ParametersGrid.
    /// </summary>
    public class ParametersViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised when a property value changes
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private readonly bool allowShowOnlyInvalid;
        private Dictionary<string, ParameterDefinition> parameterDefinitions;
        private Dictionary<string, object> parameterValues;
        private Dictionary<ParameterDefinition, string> parameterErrors;
        private bool filterValidParameters;

        /// <summary>
        /// Initializes a new instance of the ParametersViewModel class.
        /// </summary>
        /// <param name="parameterDefinitions">The Definitions of input parameter for the Template.</param>
        public ParametersViewModel(IEnumerable<ParameterDefinition> parameterDefinitions, bool showOnlyInvalid)
            : this(parameterDefinitions, new Dictionary<string, object>(), showOnlyInvalid)
        {
        }

        /// <summary>
        /// Names seen as invalid since the last reset stay listed, so a row fixed while the filter
        /// is on stays visible and does not vanish under the cursor.
        /// </summary>
        HashSet<string> pastInvalidParameters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Initializes a new instance of the ParametersViewModel class.
        /// </summary>
        /// <param name="parameterDefinitions">The Definitions of input parameter for the Template.</param>
        /// <param name="importedParameterValues">The values of input parameter for the Template from impored template Id.</param>
        public ParametersViewModel(IEnumerable<ParameterDefinition> parameterDefinitions, IReadOnlyDictionary<string, object> importedParameterValues, bool allowShowOnlyInvalid)
        {
            // Names are matched without regard to case. A duplicate name makes ToDictionary throw.
            this.parameterDefinitions = parameterDefinitions.ToDictionary(defintion => defintion.Name, defintion => defintion, StringComparer.OrdinalIgnoreCase);
            this.allowShowOnlyInvalid = allowShowOnlyInvalid;
            // When the filter is allowed, the dialog opens showing only invalid parameters.
            this.filterValidParameters = allowShowOnlyInvalid;

            // if a new parameterDefinition introduced with it's default value else the existing parameter value
            this.parameterValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            this.parameterErrors = new Dictionary<ParameterDefinition, string>();

            foreach (ParameterDefinition pDefinition in this.parameterDefinitions.Values)
            {
                // Every definition gets its default first, so each name has a key before any value
                // is adapted.
                this.parameterValues[pDefinition.Name] = pDefinition.DefaultValue;
            }

            // Take the imported value adapted to the definition, otherwise the default value
            foreach (ParameterDefinition pDefinition in this.parameterDefinitions.Values)
            {
                object importedValue;
                if (importedParameterValues.TryGetValue(pDefinition.Name, out importedValue))
                {
                    // An imported value is converted by its own definition. Imported names that
                    // match no definition are dropped.
                    this.parameterValues[pDefinition.Name] = pDefinition.AdaptValue(importedValue);
                }
                else
                {
                    this.parameterValues[pDefinition.Name] = pDefinition.DefaultValue;
                }
            }

            // This needs the values filled in above, because it validates each current value.
            ResetPastInvalidParameters();
        }

        /// <summary>
        /// Raise PropertyChanged event
        /// </summary>
        /// <param name="propertyName">the property that has changed</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Gets or sets the Dictionary of Parameters Values to the Template.
        /// </summary>
        public Dictionary<string, object> ParameterValues
        {
            get
            {
                return this.parameterValues;
            }

            set
            {
                if (this.parameterValues == value)
                {
                    return;
                }

                this.parameterValues = value;
                this.OnPropertyChanged("ParameterValues");
            }
        }

        /// <summary>
        /// Gets or sets the List of Parameters Definitions to the Template.
        /// </summary>
        public List<ParameterDefinition> ParameterDefinitions
        {
            get
            {
                // Do not return the internal list
                return this.parameterDefinitions.Values.ToList();
            }

            set
            {
                // List.Equals compares references, and ToList always makes a new list, so this
                // check never returns early.
                if (this.parameterDefinitions.Values.ToList().Equals(value))
                {
                    return;
                }

                this.parameterDefinitions.Clear();
                foreach (ParameterDefinition p in value)
                {
                    this.parameterDefinitions[p.Name] = p;
                    if (!this.parameterValues.ContainsKey(p.Name))
                    {
                        this.parameterValues[p.Name] = p.DefaultValue;
                    }
                }

                foreach (string name in this.parameterValues.Keys.Where(n => !this.parameterDefinitions.ContainsKey(n)).ToList())
                {
                    this.parameterValues.Remove(name);
                }

                foreach (ParameterDefinition d in this.parameterErrors.Keys.Where(k => !this.parameterDefinitions.Values.Contains(k)).ToList())
                {
                    this.parameterErrors.Remove(d);
                }

                this.OnPropertyChanged("ParameterDefinitions");
            }
        }

        /// <summary>
        /// Return true if all the Parameters are valid.
        /// </summary>
        public bool IsValid
        {
            get
            {
                // Errors count only for parameters that have been validated through
                // GetErrorStatus. An error on a hidden parameter does not block OK, because
                // GetFinalParameterValues replaces that value with its default.
                return this.parameterErrors.All(d => d.Value == string.Empty || this.IsParameterFiltered(d.Key.Name));
            }
        }

        /// <summary>
        /// Return true if check box (All Valid Parameters) is checked.
        /// </summary>
        public bool FilterValidParameters
        {
            get
            {
                return this.filterValidParameters;
            }

            set
            {
                if (this.filterValidParameters != value)
                {
                    this.filterValidParameters = value;
                    if (this.filterValidParameters == true)
                    {
                        // Turning the filter on takes a fresh snapshot of invalid names. Earlier
                        // fixes drop out of the list and only rows that are invalid now stay
                        // visible.
                        this.ResetPastInvalidParameters();
                    }

                    this.OnPropertyChanged("FilterValidParameters");
                }
            }
        }

        /// <summary>
        /// Gets whether to show filter checkbox.
        /// </summary>
        public bool AllowShowOnlyInvalidParameters
        {
            get
            {
                return this.allowShowOnlyInvalid;
            }
        }

        /// <summary>
        /// Check the Parameter Values if Empty or Invalid.
        /// </summary>
        /// <param name="definition">The parameter definition to check.</param>
        /// <returns>The error message, or an empty string if the value is valid.</returns>
        public string GetErrorStatus(ParameterDefinition definition)
        {
            string error = string.Empty;

            if (!definition.ValidateValue(this.parameterValues[definition.Name], out error))
            {
                // The result is cached per definition, so IsValid reflects the last check of each
                // row rather than checking every value again.
                this.parameterErrors[definition] = error;
            }
            else
            {
                this.parameterErrors[definition] = string.Empty;
            }

            this.OnPropertyChanged("IsValid");
            return error;
        }

        /// <summary>
        /// Check if the parameter is filtered if valid.
        /// </summary>
        /// <param name="propertyName">The name of the parameter.</param>
        /// <returns>if parameter is filtered</returns>
        public bool IsParameterFiltered(string propertyName)
        {
            ParameterDefinition definition = ParameterDefinitions.FirstOrDefault(p => p.Name == propertyName);
            // The indexer throws KeyNotFoundException for a name with no value; that happens
            // before the null definition check below.
            object value = parameterValues[propertyName];

            if (definition == null)
            {
                return false;
            }

            string error;
            bool valid = definition.ValidateValue(value, out error);
            if (!valid)
            {
                // Validating here also adds to the list of past invalid names, so a row that has
                // ever been invalid stays visible until the list is reset.
                this.pastInvalidParameters.Add(propertyName);
            }

            // A row is hidden by the filter only if it is valid now and has not been invalid since
            // the last reset.
            if (this.filterValidParameters && valid && !pastInvalidParameters.Contains(propertyName))
            {
                return true;
            }

            // A row is also hidden when its Dependency returns false for the current values,
            // whether or not the filter is on.
            return !definition.Dependency(this.parameterValues);
        }

        /// <summary>
        /// Get parameter values filtered on dependency.
        /// </summary>
        /// <returns>The parameter values.</returns>
        public Dictionary<string, object> GetFinalParameterValues()
        {
            // The result is a new dictionary, so the caller cannot change the view model's state
            // through it. Example: if B depends on A and A's value makes B's Dependency return
            // false, B is returned with its default value.
            return this.ParameterValues.ToDictionary(kvp => kvp.Key, kvp =>
            {
                ParameterDefinition definition = this.parameterDefinitions[kvp.Key];
                if (!definition.Dependency(this.parameterValues))
                {
                    return definition.DefaultValue;
                }

                return kvp.Value;
            }, StringComparer.OrdinalIgnoreCase);
        }

        private void ResetPastInvalidParameters()
        {
            this.pastInvalidParameters.Clear();
            foreach (var definition in this.parameterDefinitions.Values)
            {
                string error;
                bool valid = definition.ValidateValue(this.parameterValues[definition.Name], out error);
                if (!valid)
                {
                    this.pastInvalidParameters.Add(definition.Name);
                }
            }
        }
    }
}
