/*
 * Guard methods that throw a chosen exception type when a check fails. The bool overloads take the
 * failure condition, so true throws. The null and empty checks run the null check first, so a null
 * argument always gives ArgumentNullException rather than ArgumentException.
 */
using System;
using System.Collections;

namespace JaldeMex.Common.ThrowHelper
{
    /// <summary>
    /// Argument and state checks shared by the product's libraries: each method throws when its condition holds.
    /// </summary>
    public static class ThrowHelper
    {
        /// <summary>
        /// An extension on object, so it can be written as
        /// value.ThrowIfArgumentNull(nameof(value)); boxed value types are never null.
        /// </summary>
        public static void ThrowIfArgumentNull(this object argument, string name)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        /// <summary>
        /// Same check, for call sites that do not use extension syntax.
        /// </summary>
        public static void VerifyArgumentNotNull(object argument, string name)
        {
            ThrowIfArgumentNull(argument, name);
        }

        public static void ThrowIfArgumentNullOrEmpty(string argument, string name)
        {
            ThrowIfArgumentNull(argument, name);
            if (argument.Length == 0)
            {
                throw new ArgumentException("Value cannot be empty.", name);
            }
        }

        public static void ThrowIfArgumentNullOrEmpty(IEnumerable argument, string name)
        {
            ThrowIfArgumentNull(argument, name);
            // Asks only for the first element, so an endless sequence still returns.
            if (!argument.GetEnumerator().MoveNext())
            {
                throw new ArgumentException("Value cannot be empty.", name);
            }
        }

        public static void ThrowIfArgumentNullOrWhiteSpace(string argument, string name)
        {
            ThrowIfArgumentNull(argument, name);
            // A value of only spaces, such as "   ", throws here.
            if (argument.Trim().Length == 0)
            {
                throw new ArgumentException("Value cannot be empty or white space.", name);
            }
        }

        /// <summary>
        /// The condition describes the failure: ThrowIfArgumentOutOfRange(index &lt; 0,
        /// nameof(index)) throws for -1.
        /// </summary>
        public static void ThrowIfArgumentOutOfRange(bool condition, string name)
        {
            if (condition)
            {
                throw new ArgumentOutOfRangeException(name);
            }
        }

        public static void ThrowArgumentException(bool condition, string name, string message)
        {
            if (condition)
            {
                throw new ArgumentException(message, name);
            }
        }

        public static void ThrowInvalidOperation(bool condition, string message)
        {
            if (condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// Throws every time; callers use it where the check has already been made.
        /// </summary>
        public static void ThrowInvalidOperation(string message)
        {
            throw new InvalidOperationException(message);
        }
    }
}
