/*
 * Helpers that run an action only when two values differ and return whether it ran. There is one
 * overload for each of bool, DateTime, string, int, long and Guid.
 */
using System;
using System.ComponentModel.Design;

namespace Pellara.Office365.Util
{
    public static class CompareUtil
    {
        /// <summary>
        /// Returns false and skips the action when the values match. If the action throws, the
        /// exception propagates and nothing is returned.
        /// </summary>
        public static bool Compare(bool sourceValue, bool desValue, System.Action action)
        {
            if (sourceValue == desValue)
            {
                return false;
            }
            action();
            return true;
        }

        /// <summary>
        /// DateTime equality compares ticks only, so the same ticks with Utc and Local kinds count
        /// as equal and the action is skipped.
        /// </summary>
        public static bool Compare(DateTime sourceValue, DateTime desValue, System.Action action)
        {
            if (sourceValue == desValue)
            {
                return false;
            }
            action();
            return true;
        }

        /// <summary>
        /// String == is ordinal and case-sensitive: "A" and "a" differ, two nulls match, and null
        /// versus "" differ, so the action runs.
        /// </summary>
        public static bool Compare(string sourceValue, string desValue, System.Action action)
        {
            if (sourceValue == desValue)
            {
                return false;
            }
            action();
            return true;
        }

        public static bool Compare(int sourceValue, int desValue, System.Action action)
        {
            if (sourceValue == desValue)
            {
                return false;
            }
            action();
            return true;
        }

        public static bool Compare(long sourceValue, long desValue, System.Action action)
        {
            if (sourceValue == desValue)
            {
                return false;
            }
            action();
            return true;
        }

        public static bool Compare(Guid sourceValue, Guid desValue, Action action)
        {
            if (sourceValue == desValue)
            {
                return false;
            }
            action();
            return true;
        }
    }
}
