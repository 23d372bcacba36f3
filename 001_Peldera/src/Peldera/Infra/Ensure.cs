/*
 * Guard methods for the top of a method that throw before any work is done. The argument name
 * comes first and is passed to the exception, so both its message and its ParamName identify the
 * failing argument.
 */
using System;
using System.Collections;

namespace Peldera.Infra
{
    /// <summary>
    /// Argument guards; each throws an ArgumentException naming the checked argument.
    /// </summary>
    public static class Ensure
    {
        /// <summary>
        /// Throws ArgumentNullException. The other guards throw a plain ArgumentException even when
        /// the value is null.
        /// </summary>
        public static void NotNull(string name, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        /// <summary>
        /// Only null and "" fail here. A whitespace-only string such as " " passes, unlike in
        /// NotNullOrWhitespace.
        /// </summary>
        public static void NotNullOrEmpty(string name, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException($"{name} must not be null or empty", name);
            }
        }

        /// <summary>
        /// Takes the non-generic ICollection, so arrays and List&lt;T&gt; fit. A lazy IEnumerable
        /// that is not a collection does not fit.
        /// </summary>
        public static void NotNullOrEmpty(string name, ICollection value)
        {
            if (value == null || value.Count == 0)
            {
                throw new ArgumentException($"{name} must not be null or empty", name);
            }
        }

        public static void NotNullOrWhitespace(string name, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException($"{name} must not be null or whitespace", name);
            }
        }
    }
}
