using System;
using System.Collections.Generic;

namespace Pellara.Office365.SharePoint.Protect.Backup
{
    /// <summary>
    /// The short extension forms of <see cref="CollectionUtil"/> that the catalog writers use
    /// (a key met twice keeps its first value).
    /// </summary>
    internal static class CollectionConvertExtension
    {
        /// <summary>
        /// Each form only forwards to CollectionUtil, so null and duplicate handling are whatever
        /// CollectionUtil does.
        /// </summary>
        public static Dictionary<TKey, TValue> ConvertToDictionary<TKey, TValue>(this IEnumerable<TValue> source, Func<TValue, TKey> funcGetKey)
        {
            return CollectionUtil.Dic_ConvertToDictionary(source, funcGetKey);
        }

        /// <summary>
        /// The outer dictionary is keyed by funcGetKey1, and each inner one by funcGetKey2.
        /// </summary>
        public static Dictionary<TKey1, Dictionary<TKey2, TValue>> ConvertToDictionaryDic<TKey1, TKey2, TValue>(this IEnumerable<TValue> source, Func<TValue, TKey1> funcGetKey1, Func<TValue, TKey2> funcGetKey2)
        {
            return CollectionUtil.Dic_ConvertToDictionaryDic(source, funcGetKey1, funcGetKey2);
        }

        public static HashSet<T> ConvertToHash<T>(this IEnumerable<T> source)
        {
            return CollectionUtil.Hash_ConvertToHash(source);
        }
    }
}
