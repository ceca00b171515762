using System;
using System.Collections.Generic;
using Torleren.Platform.Logging;
using JaldeMex.Common.ThrowHelper;

namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
    /// <summary>
    /// Represent a property within a Visual Template that may have some display state values change based on particular scenarios.
    /// For example: a text displayed in a color 1 in blue, then setting B to True, will cause text to be displayed in color2 in red.
    /// in this example, there are two display states and two conditions where the display should be instantiated in a specific state.
    /// The first display state whose condition is satisfied takes precedence over the other display states.
    /// </summary>
    internal sealed class ConditionalProperty<TValue>
    {
        private readonly TValue fallbackValue;
        /// <summary>
        /// The conditions are kept in insertion order, which sets their precedence in GetValue.
        /// </summary>
        private readonly List<Tuple<Func<IReadOnlyDictionary<string, object>, bool>, TValue>> conditionalValues = new List<Tuple<Func<IReadOnlyDictionary<string, object>, bool>, TValue>>();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="fallbackValue">A fallback value that will be applied, if none of display states meets the expected conditions.</param>
        public ConditionalProperty(TValue fallbackValue)
        {
            this.fallbackValue = fallbackValue;
        }

        /// <summary>
        /// Gets the fall back value that will applied, if none of display states meets the expected conditions.
        /// </summary>
        public TValue FallbackValue
        {
            get { return this.fallbackValue; }
        }

        /// <summary>
        /// Adds a new conditional value to this property.
        /// </summary>
        /// <param name="conditionFn">A function that takes some input parameters to be evaluated for a satisfied or not condition. Input parameters can be retrieved from XML or UI.</param>
        /// <param name="value">A value to be applied, once the provided condition fn has been meet. The provided value will override any value that the property uses in its own existence at all time.</param>
        public void AddConditionalValue(Func<IReadOnlyDictionary<string, object>, bool> conditionFn, TValue value)
        {
            // A null condition is rejected here so that GetValue never has to invoke a null
            // delegate.
            ThrowHelper.ThrowIfArgumentNull(conditionFn, "conditionFn != null");

            // Duplicate conditions are allowed; only the one added first can ever win.
            this.conditionalValues.Add(Tuple.Create(conditionFn, value));
        }

        /// <summary>
        /// Gets a value of this property, based on a collection of specific context.
        /// </summary>
        /// <param name="userInput">A collection of context, that will be used in an evaluation of the conditions available. Invokes the first available conditions and returns the value associated with the condition.</param>
        /// <returns>Returns the value that associated with a conditional function.</returns>
        public TValue GetValue(IReadOnlyDictionary<string, object> userInput)
        {
            foreach (var conditionalValue in this.conditionalValues)
            {
                var condition = conditionalValue.Item1;
                // The conditions are evaluated lazily and in order, so later ones are never
                // invoked once one matches; an exception thrown by a condition propagates to the
                // caller.
                if (condition(userInput))
                {
                    return conditionalValue.Item2;
                }
            }

            // The fallback is returned when no condition matches or none were added.
            return this.fallbackValue;
        }
    }
}
