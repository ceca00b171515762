/*
 * Turns condition elements of a visual template into delegates that take a dictionary of parameter
 * values and return true or false. ParseCondition picks one of three builders by the element's
 * local name, and the composite builder calls back into ParseCondition for each child, so
 * conditions nest to any depth. Parameter references, value types and comparison kinds are checked
 * while parsing, throwing VisualTemplateException with the offending element, so the returned
 * delegates only look up and compare values. Global conditions must already be built and passed in
 * by Id, and references to them reuse those delegates.
 */
using System.Collections.Generic;
using System.Xml.Linq;

using ParameterCondition = System.Func<System.Collections.Generic.IReadOnlyDictionary<string, object>, bool>;

namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
    /// <summary>
    /// Parses in parameter condition elements defined in visual cicuits.
    /// </summary>
    static class ConditionElementParser
    {
        /// <summary>
        /// Only the local name is compared, so the element's namespace does not affect the choice;
        /// any other element name throws InvalidOperationException, which carries no line
        /// information, instead of VisualTemplateException.
        /// </summary>
        public static ParameterCondition ParseCondition(XElement conditionElement,
            IReadOnlyDictionary<string, ParameterCondition> globalConditions, IReadOnlyDictionary<string, ParameterDefinition> parameters)
        {
            switch (conditionElement.Name.LocalName)
            {
                case "ParameterCondition":
                    return ParseParameterCondition(conditionElement, parameters);
                case "GlobalConditionRef":
                    return ParseGlobalConditionRef(conditionElement, globalConditions);
                case "CompositeCondition":
                    return ParseCompositeCondition(conditionElement, globalConditions, parameters);
                default:
                    throw new System.InvalidOperationException("Illegal case - unexpected condition element");
            }
        }

        private static ParameterCondition ParseParameterCondition(XElement conditionElement, IReadOnlyDictionary<string, ParameterDefinition> parameters)
        {
            // Name and Value are read without null checks, so both attributes are required; the
            // name must be a key of the declared parameters.
            string parameterName = conditionElement.Attribute("Name").Value;
            if (!parameters.ContainsKey(parameterName))
            {
                throw new VisualTemplateException(string.Format(Resources.ErrorMessage_InvalidParameterReference, parameterName), conditionElement);
            }
            ParameterDefinition paramDefn = parameters[parameterName];
            string parameterValueString = conditionElement.Attribute("Value").Value;
            object parameterValue;
            // The literal is converted once, here, using the parameter's declared type, so each
            // evaluation compares against an already typed value.
            if (!TypedValueHandler.TryParseValue(paramDefn.Type, parameterValueString, out parameterValue))
            {
                throw new VisualTemplateException(string.Format(Resources.ErrorMessage_InvalidValueType, TypedValueHandler.GetDisplayName(paramDefn.Type)), conditionElement);
            }
            // Without a Comparison attribute the test is equality; a present attribute must match
            // a ComparisonOperator member name exactly, since Enum.Parse is case-sensitive here
            // and throws on unknown names.
            ComparisonOperator comparison = ComparisonOperator.IsEqualTo;
            var comparisonAttr = conditionElement.Attribute("Comparison");
            if (comparisonAttr != null)
            {
                comparison = (ComparisonOperator)System.Enum.Parse(typeof(ComparisonOperator), comparisonAttr.Value);
            }
            // Ordering comparisons are allowed only on int parameters and text comparisons only on
            // string parameters, which keeps the casts inside the delegates below consistent with
            // the parsed value.
            if (comparison == ComparisonOperator.IsGreaterThan ||
                comparison == ComparisonOperator.IsGreaterThanOrEqualTo ||
                comparison == ComparisonOperator.IsLessThan ||
                comparison == ComparisonOperator.IsLessThanOrEqualTo)
            {
                if (paramDefn.Type != typeof(int))
                {
                    throw new VisualTemplateException(string.Format(Resources.ErrorMessage_InvalidComparison, paramDefn.Name, comparison), conditionElement);
                }
            }
            else if (comparison == ComparisonOperator.StartsWith ||
                     comparison == ComparisonOperator.EndsWith ||
                     comparison == ComparisonOperator.Contains)
            {
                if (paramDefn.Type != typeof(string))
                {
                    throw new VisualTemplateException(string.Format(Resources.ErrorMessage_InvalidComparison, paramDefn.Name, comparison), conditionElement);
                }
            }

            switch (comparison)
            {
                case ComparisonOperator.IsEqualTo:
                    // Equality uses object.Equals on boxed values, so an int parameter with Value
                    // 3 matches an input of 3 but not the string "3". The input dictionary must
                    // contain the parameter name, or the lookup throws when the delegate runs.
                    return (parameterInputs) => parameterInputs[parameterName].Equals(parameterValue);
                case ComparisonOperator.IsNotEqualTo:
                    return (parameterInputs) => !parameterInputs[parameterName].Equals(parameterValue);
                case ComparisonOperator.IsGreaterThan:
                    // Example: Value "10" with IsGreaterThan gives a delegate that is true for an
                    // input of 12 and false for 10.
                    return (parameterInputs) => (int)parameterInputs[parameterName] > (int)parameterValue;
                case ComparisonOperator.IsGreaterThanOrEqualTo:
                    return (parameterInputs) => (int)parameterInputs[parameterName] >= (int)parameterValue;
                case ComparisonOperator.IsLessThan:
                    return (parameterInputs) => (int)parameterInputs[parameterName] < (int)parameterValue;
                case ComparisonOperator.IsLessThanOrEqualTo:
                    return (parameterInputs) => (int)parameterInputs[parameterName] <= (int)parameterValue;
                case ComparisonOperator.StartsWith:
                    // The input value is cast to string, so it must hold a string for this
                    // parameter when the delegate runs.
                    return (parameterInputs) => ((string)parameterInputs[parameterName]).StartsWith((string)parameterValue);
                case ComparisonOperator.EndsWith:
                    return (parameterInputs) => ((string)parameterInputs[parameterName]).EndsWith((string)parameterValue);
                case ComparisonOperator.Contains:
                    return (parameterInputs) => ((string)parameterInputs[parameterName]).Contains((string)parameterValue);
                default:
                    throw new System.InvalidOperationException("Illegal case - unexpected comparison operator");
            }
        }

        private static ParameterCondition ParseGlobalConditionRef(XElement conditionElement, IReadOnlyDictionary<string, ParameterCondition> globalConditions)
        {
            // An Id attribute is required and must name an already parsed global condition.
            string globalConditionId = conditionElement.Attribute("Id").Value;
            if (!globalConditions.ContainsKey(globalConditionId))
            {
                throw new VisualTemplateException(string.Format(Resources.ErrorMessage_InvalidGlobalConditionReference, globalConditionId), conditionElement);
            }

            bool negation = false;
            var negationAttr = conditionElement.Attribute("Negation");
            if (negationAttr != null)
            {
                // bool.Parse accepts True or False in any letter case and throws FormatException
                // on other text.
                negation = bool.Parse(negationAttr.Value);
            }

            var globalConditionFn = globalConditions[globalConditionId];
            if (negation)
            {
                return (input) => !globalConditionFn(input);
            }
            else
            {
                // Without negation the shared global delegate is returned as is, so several
                // references call the same function.
                return globalConditionFn;
            }
        }

        private static ParameterCondition ParseCompositeCondition(XElement conditionElement,
            IReadOnlyDictionary<string, ParameterCondition> globalConditions, IReadOnlyDictionary<string, ParameterDefinition> parameters)
        {
            // One Operator applies to all children; to mix And and Or, nest CompositeCondition
            // elements.
            var op = (LogicalOperator)System.Enum.Parse(typeof(LogicalOperator), conditionElement.Attribute("Operator").Value);
            ParameterCondition compositeConditionFn = null;
            // Children are folded left to right: for children A, B and C with And the result
            // evaluates (A && B) && C, stopping at the first false.
            foreach (XElement element in conditionElement.Elements())
            {
                var childConditionFn = ParseCondition(element, globalConditions, parameters);
                if (compositeConditionFn == null)
                {
                    compositeConditionFn = childConditionFn;
                }
                else
                {
                    // The current chain is copied to a local before reassignment; a lambda
                    // capturing compositeConditionFn itself would see the new value and call
                    // itself endlessly.
                    var originalConditionFn = compositeConditionFn;
                    switch (op)
                    {
                        case LogicalOperator.And:
                            compositeConditionFn = (parameterInputs) => (originalConditionFn(parameterInputs) && childConditionFn(parameterInputs));
                            break;
                        case LogicalOperator.Or:
                            compositeConditionFn = (parameterInputs) => (originalConditionFn(parameterInputs) || childConditionFn(parameterInputs));
                            break;
                        default:
                            throw new System.InvalidOperationException("Illegal case - unexpected logic operator");
                    }
                }
            }

            // Negation is applied once to the combined result, not to each child, so Or with
            // Negation true means none of the children hold.
            bool negation = false;
            var negationAttr = conditionElement.Attribute("Negation");
            if (negationAttr != null)
            {
                negation = bool.Parse(negationAttr.Value);
            }

            if (negation)
            {
                return (input) => !compositeConditionFn(input);
            }
            else
            {
                return compositeConditionFn;
            }
        }
    }
}
