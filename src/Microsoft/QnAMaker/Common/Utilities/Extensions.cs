/*
 * Small helpers shared by the runtime: argument guards that throw with the parameter's name,
 * DropContext wrappers that apply ConfigureAwait(false) so an await resumes without the captured
 * context, a reflection dump of public properties into strings, and an emptiness test for any
 * non-generic sequence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Microsoft.QnAMaker.Common.Utilities
{
    /// <summary>
    /// Argument checks, task and collection helpers.
    /// </summary>
    public static class Extensions
    {
        public static void ThrowIfNull(this object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        /// <summary>
        /// Null throws ArgumentNullException before the length is read; only length zero throws
        /// ArgumentException, so a string of spaces passes.
        /// </summary>
        public static void ThrowIfNullOrEmpty(this string value, string name)
        {
            value.ThrowIfNull(name);
            if (value.Length == 0)
            {
                throw new ArgumentException("Value cannot be empty.", name);
            }
        }

        public static ConfiguredTaskAwaitable<T> DropContext<T>(this Task<T> task)
        {
            return task.ConfigureAwait(false);
        }

        public static ConfiguredTaskAwaitable DropContext(this Task task)
        {
            return task.ConfigureAwait(false);
        }

        /// <summary>
        /// The public properties of the object by name, each value as its string (null stays null).
        /// </summary>
        public static Dictionary<string, string> GetPropertiesDictionary(this object value)
        {
            return value.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(value)?.ToString());
        }

        public static bool IsNullOrEmpty(this IEnumerable collection)
        {
            // Only the first element is asked for, so a lazy sequence is started but not walked
            // through.
            return collection == null || !collection.GetEnumerator().MoveNext();
        }
    }
}
