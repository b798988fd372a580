/*
 * String, JSON and enumeration helpers: a case-insensitive substring test, a null-or-empty
 * shortcut, JSON serialization that yields an empty string instead of throwing, and ForEach loops
 * over sequences.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace PolicyData
{
    public static class Extensions
    {
        /// <summary>
        /// An empty searchText makes IndexOf return 0, so it counts as found.
        /// </summary>
        public static bool ContainsIgnoreCase(this string s, string searchText) => s.IndexOf(searchText, StringComparison.InvariantCultureIgnoreCase) >= 0;

        public static bool IsNullOrEmpty(this string s) => string.IsNullOrEmpty(s);

        public static string ToJSON<T>(this T obj)
        {
            // Value-type defaults also match here, so 0.ToJSON() and false.ToJSON() return an
            // empty string rather than "0" or "false".
            if (EqualityComparer<T>.Default.Equals(default(T), obj)) { return string.Empty; }

            try
            {
                return new JavaScriptSerializer().Serialize(obj);
            }
            catch (Exception e)
            {
                new RollingLog().Log("ToJSON: serialization failed, exception was: [{0}]", e.Message);
                // Callers get the same empty string for a failed serialization as for a default
                // input.
                return string.Empty;
            }
        }

        public static void ForEach<T>(this IEnumerable<T> enumeration, Action<T> action)
        {
            foreach (T item in enumeration)
            {
                action(item);
            }
        }

        /// <summary>
        /// Like ForEach, but stops at the first item for which the action returns false.
        /// </summary>
        public static void ForEachStoppable<T>(this IEnumerable<T> enumeration, Func<T, bool> action)
        {
            foreach (T item in enumeration)
            {
                // The item that returned false is the last one visited, and no later item is
                // enumerated.
                if (!action(item))
                {
                    break;
                }
            }
        }
    }
}
