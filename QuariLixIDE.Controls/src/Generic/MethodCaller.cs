namespace JaldeMex.ValraRio.Controls.Generic
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;

    /// <summary>
    /// Provides attached properties that invoke methods on elements by name.
    /// </summary>
    public class MethodCaller
    {
        /// <summary>
        /// Defines the <see cref="MethodNameProperty" /> property
        /// </summary>
        public static readonly DependencyProperty MethodNameProperty =
            DependencyProperty.RegisterAttached(
                "MethodName",
                typeof(string),
                typeof(MethodCaller),
                new FrameworkPropertyMetadata(MethodNameChanged));

        /// <summary>
        /// Defines the <see cref="MethodCallProperty" /> property
        /// </summary>
        public static readonly DependencyProperty MethodCallProperty =
            DependencyProperty.RegisterAttached(
                "MethodCall",
                typeof(MethodCall),
                typeof(MethodCaller),
                new FrameworkPropertyMetadata(MethodCallChanged));

        /// <summary>
        /// Defines the <see cref="OnEventMethodCallProperty" /> property
        /// </summary>
        public static readonly DependencyProperty OnEventMethodCallProperty =
            DependencyProperty.RegisterAttached(
                "OnEventMethodCall",
                typeof(OnEventMethodCall),
                typeof(MethodCaller),
                new FrameworkPropertyMetadata(OnEventMethodCallChanged));

        /// <summary>
        /// Gets or sets method name.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <returns>the getter method</returns>
        /// <exception cref="System.ArgumentNullException">element.</exception>
        public static string GetMethodName(DependencyObject element)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }

            return element.GetValue(MethodNameProperty) as string;
        }

        /// <summary>
        /// Sets the method name.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="value">The value.</param>
        /// <exception cref="System.ArgumentNullException">element.</exception>
        public static void SetMethodName(DependencyObject element, string value)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }

            element.SetValue(MethodNameProperty, value);
        }

        /// <summary>
        /// Methods the name changed.
        /// </summary>
        /// <param name="d">The d.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs" /> instance containing the event data.</param>
        public static void MethodNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The method is invoked on the element itself, without arguments, each time the name
            // changes to a non-empty value. Setting the same name again raises no change, so it
            // makes no call.
            if (e.NewValue != null && !string.IsNullOrEmpty(e.NewValue.ToString()))
            {
                InvokeMethod(d, e.NewValue.ToString());
            }
        }

        /// <summary>
        /// Gets or sets method call.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <returns>the getter method</returns>
        /// <exception cref="System.ArgumentNullException">element.</exception>
        public static MethodCall GetMethodCall(DependencyObject element)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }

            return element.GetValue(MethodCallProperty) as MethodCall;
        }

        /// <summary>
        /// Sets the method call.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="value">The value.</param>
        /// <exception cref="System.ArgumentNullException">element.</exception>
        public static void SetMethodCall(DependencyObject element, MethodCall value)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }

            element.SetValue(MethodCallProperty, value);
        }

        /// <summary>
        /// Methods the call changed.
        /// </summary>
        /// <param name="d">The d.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs" /> instance containing the event data.</param>
        public static void MethodCallChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is MethodCall methodCall)
            {
                // Owner must be set before Target is read, because Target falls back to Owner when
                // none is bound.
                methodCall.Owner = d;

                // The call happens once, when the MethodCall is assigned. No callback here reacts
                // to later changes of its name, target or arguments.
                if (!string.IsNullOrEmpty(methodCall.MethodName) && methodCall.Target != null)
                {
                    InvokeMethod(methodCall.Target, methodCall.MethodName, methodCall.Arguments);
                }
            }
        }

        /// <summary>
        /// Gets or sets on event method call.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <returns>the getter method</returns>
        /// <exception cref="System.ArgumentNullException">element.</exception>
        public static OnEventMethodCall GetOnEventMethodCall(DependencyObject element)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }

            return element.GetValue(OnEventMethodCallProperty) as OnEventMethodCall;
        }

        /// <summary>
        /// Sets the on event method call.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="value">The value.</param>
        /// <exception cref="System.ArgumentNullException">element.</exception>
        public static void SetOnEventMethodCall(DependencyObject element, OnEventMethodCall value)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }

            element.SetValue(OnEventMethodCallProperty, value);
        }

        /// <summary>
        /// Methods the call changed.
        /// </summary>
        /// <param name="d">The d.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs" /> instance containing the event data.</param>
        public static void OnEventMethodCallChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is OnEventMethodCall onEventMethodCall)
            {
                // Owner is set first so that EventSource and Target can fall back to the element.
                // Initialize then subscribes to the event.
                onEventMethodCall.Owner = d;
                onEventMethodCall.Initialize();
            }
        }

        /// <summary>
        /// Invokes the method.
        /// </summary>
        /// <param name="target">The target.</param>
        /// <param name="methodName">The method name.</param>
        /// <param name="methodArguments">The method arguments.</param>
        internal static void InvokeMethod(object target, string methodName, IEnumerable<MethodArgument> methodArguments = null)
        {
            // Both arrays stay null unless at least one argument is given.
            Type[] argumentTypes = null;
            object[] arguments = null;

            // if the method has arguments, build a list of types and arguments to use for method lookup and invocation.
            if (methodArguments != null)
            {
                // An argument array is reused as it is rather than enumerated a second time.
                var argumentValues = methodArguments as MethodArgument[] ?? methodArguments.ToArray();
                if (argumentValues.Any())
                {
                    for (var i = 0; i <= argumentValues.Length - 1; i++)
                    {
                        // A null value carries no type of its own, so object stands in for it.
                        Array.Resize(ref argumentTypes, i + 1);
                        Array.Resize(ref arguments, i + 1);
                        argumentTypes[i] = argumentValues[i].Value?.GetType() ?? typeof(object);
                        arguments[i] = argumentValues[i].Value;
                    }
                }
            }

            // if not arguments are found use the Type[] empty array.
            if (argumentTypes == null)
            {
                // With no arguments, only a parameterless overload can match. The arguments array
                // stays null, which Invoke accepts for such a method.
                argumentTypes = Type.EmptyTypes;
            }

            // find the method using the name and argument types.
            var type = target.GetType();
            // This lookup finds only public methods, either instance or static.
            var targetMethod = type.GetMethod(methodName, argumentTypes);

            // if the method is found, invoke it with the provided arguments.
            if (targetMethod != null)
            {
                // A missing method is ignored without error. Exceptions thrown by the invoked
                // method arrive wrapped in TargetInvocationException.
                targetMethod.Invoke(target, arguments);
            }
        }
    }
}
