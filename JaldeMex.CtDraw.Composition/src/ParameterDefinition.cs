using System;
using System.Collections.Generic;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// Definition of the parameter supported by a template.
    /// </summary>
    public class ParameterDefinition
    {
        /// <summary>
        /// The name of the parameter.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The label of the parameter.
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// The data type of the parameter.
        /// </summary>
        public Type Type { get; set; }

        /// <summary>
        /// Gets or sets the minimum length of the string.
        /// </summary>
        public int MinLength { get; set; }

        /// <summary>
        /// Gets or sets the maximum length of the string.
        /// </summary>
        public int MaxLength { get; set; }

        /// <summary>
        /// Gets or sets the minimum value of the integer.
        /// </summary>
        public int MinValue { get; set; }

        /// <summary>
        /// Gets or sets the maximum value of the integer.
        /// </summary>
        public int MaxValue { get; set; }

        /// <summary>
        /// The default value of the parameter.
        /// </summary>
        public object DefaultValue { get; set; }

        /// <summary>
        /// Gets or sets the list of standard values of the parameter.
        /// </summary>
        public List<object> StandardValues { get; set; }

        /// <summary>
        /// Gets or sets the naming rules of the string.
        /// </summary>
        public NamingRule NamingRules { get; set; }

        /// <summary>
        /// Gets or set the description to be displayed on the create instance dialog box for the parameter.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Dependency defines a condition where this parameter should be displayed on the create instance dialog box.
        /// The parameter should only be displayed if the condition is met.
        /// This property is dynamic, because it needs to be evaluated with user input of the create instance dialog box.
        /// The delegate will be invoked every time the user changes the value of another parameters on the create instance dialog box.
        /// </summary>
        public Func<IReadOnlyDictionary<string, object>, bool> Dependency { get; set; }
    }
}
