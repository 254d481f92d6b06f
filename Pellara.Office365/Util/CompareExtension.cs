using System;

namespace Pellara.Office365.Util
{
    /// <summary>
    /// The form value.Compare(otherValue, action) of CompareUtil.Compare: runs action and returns true when the two values differ.
    /// The restore uses it to set a property of a server object to the value in the catalog only when they differ.
    /// </summary>
    public static class CompareExtension
    {
        /// <summary>
        /// Each overload only forwards, keeping the argument order. The equality rules are those of
        /// the matching CompareUtil.Compare overload.
        /// </summary>
        public static bool Compare(this bool sourceValue, bool desValue, Action action)
        {
            return CompareUtil.Compare(sourceValue, desValue, action);
        }

        public static bool Compare(this DateTime sourceValue, DateTime desValue, Action action)
        {
            return CompareUtil.Compare(sourceValue, desValue, action);
        }

        /// <summary>
        /// Null and case handling for strings are whatever CompareUtil.Compare applies.
        /// </summary>
        public static bool Compare(this string sourceValue, string desValue, Action action)
        {
            return CompareUtil.Compare(sourceValue, desValue, action);
        }

        public static bool Compare(this int sourceValue, int desValue, Action action)
        {
            return CompareUtil.Compare(sourceValue, desValue, action);
        }

        public static bool Compare(this long sourceValue, long desValue, Action action)
        {
            return CompareUtil.Compare(sourceValue, desValue, action);
        }

        public static bool Compare(this Guid sourceValue, Guid desValue, Action action)
        {
            return CompareUtil.Compare(sourceValue, desValue, action);
        }
    }
}
