/*
 * Each CompareAndSet overload copies des into source only when the two differ and reports whether
 * it made that copy, so a caller can update a field and learn in one call whether it changed.
 */
using System;

namespace Pellara.Office365.SharePoint.Ex
{
    public static class ValueTypeExtension
    {
        /// <summary>
        /// 提供value类型的字段，设置
        /// </summary>
        /// <param name="source"></param>
        /// <param name="des"></param>
        /// <returns>如果数据发生变换返回true</returns>
        public static bool CompareAndSet(ref bool source, ref bool des)
        {
            if (source == des)
            {
                return false;
            }
            source = des;
            return true;
        }
        /// <summary>
        /// With source 3 and des 5, source becomes 5 and true is returned; with both 5, nothing is
        /// written and false is returned. des is taken by ref but is never written.
        /// </summary>
        public static bool CompareAndSet(ref int source, ref int des)
        {
            if (source == des)
            {
                return false;
            }
            source = des;
            return true;
        }
        public static bool CompareAndSet(ref long source, ref long des)
        {
            if (source == des)
            {
                return false;
            }
            source = des;
            return true;
        }
        /// <summary>
        /// String == compares contents, not references, so two distinct strings with the same text
        /// count as unchanged; two nulls are equal, while null against any string counts as a
        /// change.
        /// </summary>
        public static bool CompareAndSet(ref String source, ref String des)
        {
            if (source == des)
            {
                return false;
            }
            source = des;
            return true;
        }
        public static bool CompareAndSet(ref DateTime source, ref DateTime des)
        {
            if (source == des)
            {
                return false;
            }
            source = des;
            return true;
        }

        public static bool CompareAndSet(ref Guid source, ref Guid des)
        {
            if (source == des)
            {
                return false;
            }
            source = des;
            return true;
        }
    }
}
