/*
 * Runs a side action only when two values differ, and returns whether it ran, so callers can both
 * apply a change and learn that one happened. Overloads cover Boolean, DateTime, String, Int32,
 * Int64 and Guid, and all use the same equality check.
 */
using System;

namespace Pellara.Office365.SharePoint.Util
{
    public static class CompareUtil
    {
        public static Boolean Compare(Boolean sourceValue, Boolean desValue, Action action)
        {
            if (sourceValue == desValue)
                return false;
            // The action runs before true is returned, so an exception thrown by the action
            // propagates and no result is returned.
            action();
            return true;
        }

        public static Boolean Compare(DateTime sourceValue, DateTime desValue, Action action)
        {
            // DateTime equality compares ticks only and ignores Kind, so a UTC value and a local
            // value with the same ticks count as equal.
            if (sourceValue == desValue)
                return false;
            action();
            return true;
        }

        public static Boolean Compare(String sourceValue, String desValue, Action action)
        {
            // String == compares by ordinal value: two nulls are equal, while null versus ""
            // differ and so trigger the action.
            if (sourceValue == desValue)
                return false;
            action();
            return true;
        }

        public static Boolean Compare(Int32 sourceValue, Int32 desValue, Action action)
        {
            if (sourceValue == desValue)
                return false;
            action();
            return true;
        }

        public static Boolean Compare(Int64 sourceValue, Int64 desValue, Action action)
        {
            if (sourceValue == desValue)
                return false;
            action();
            return true;
        }

        public static Boolean Compare(Guid sourceValue, Guid desValue, Action action)
        {
            if (sourceValue == desValue)
                return false;
            action();
            return true;
        }
    }
}
