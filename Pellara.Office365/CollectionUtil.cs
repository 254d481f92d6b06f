using System;
using System.Collections.Generic;
using System.Linq;

namespace Pellara.Office365
{
    /// <summary>
    /// Helpers that turn collections into dictionaries and hash sets and walk them.
    /// A key met twice keeps its first value. A null source gives an empty result.
    /// Where a lock object is given, the work is done while holding it.
    /// </summary>
    public static class CollectionUtil
    {
        public static Dictionary<TKey, TValue> Dic_ConvertToDictionary<TKey, TValue>(this IEnumerable<TValue> source, Func<TValue, TKey> funcGetKey,
            IEqualityComparer<TKey> comparer = null, object lockObj = null)
        {
            return DoLocked(lockObj, () =>
            {
                var result = new Dictionary<TKey, TValue>(comparer ?? EqualityComparer<TKey>.Default);
                if (source != null)
                {
                    foreach (TValue item in source)
                    {
                        TKey key = funcGetKey(item);
                        if (!result.ContainsKey(key))
                        {
                            result.Add(key, item);
                        }
                    }
                }
                return result;
            });
        }

        /// <summary>
        /// Groups the values by the first key, and inside each group by the second key.
        /// </summary>
        public static Dictionary<TKey1, Dictionary<TKey2, TValue>> Dic_ConvertToDictionaryDic<TKey1, TKey2, TValue>(this IEnumerable<TValue> source,
            Func<TValue, TKey1> funcGetKey1, Func<TValue, TKey2> funcGetKey2, object lockObj = null)
        {
            return DoLocked(lockObj, () =>
            {
                var result = new Dictionary<TKey1, Dictionary<TKey2, TValue>>();
                if (source != null)
                {
                    foreach (TValue item in source)
                    {
                        TKey1 key1 = funcGetKey1(item);
                        Dictionary<TKey2, TValue> inner;
                        if (!result.TryGetValue(key1, out inner))
                        {
                            inner = new Dictionary<TKey2, TValue>();
                            result.Add(key1, inner);
                        }
                        TKey2 key2 = funcGetKey2(item);
                        if (!inner.ContainsKey(key2))
                        {
                            inner.Add(key2, item);
                        }
                    }
                }
                return result;
            });
        }

        /// <summary>
        /// Groups the values by key, keeping their order.
        /// </summary>
        public static Dictionary<TKey, List<TValue>> Dic_ConvertToDictionaryList<TKey, TValue>(this IEnumerable<TValue> source, Func<TValue, TKey> funcGetKey,
            object lockObj = null)
        {
            return DoLocked(lockObj, () =>
            {
                var result = new Dictionary<TKey, List<TValue>>();
                if (source != null)
                {
                    foreach (TValue item in source)
                    {
                        TKey key = funcGetKey(item);
                        List<TValue> list;
                        if (!result.TryGetValue(key, out list))
                        {
                            list = new List<TValue>();
                            result.Add(key, list);
                        }
                        list.Add(item);
                    }
                }
                return result;
            });
        }

        /// <summary>
        /// Adds the values whose key is not in the dictionary yet.
        /// </summary>
        public static void Dic_AddCollectionToDictionary<TKey, TValue>(this IEnumerable<TValue> source, IDictionary<TKey, TValue> dictionary,
            Func<TValue, TKey> funcGetKey)
        {
            if (source == null)
            {
                return;
            }
            foreach (TValue item in source)
            {
                TKey key = funcGetKey(item);
                if (!dictionary.ContainsKey(key))
                {
                    dictionary.Add(key, item);
                }
            }
        }

        /// <summary>
        /// Adds the value under its key; when the key is there already, the dictionary is left as it is
        /// and actionIfExist (if any) is called with the value already stored.
        /// </summary>
        public static void Dic_AddToDictionary<TKey, TValue>(TValue value, IDictionary<TKey, TValue> dictionary, Func<TValue, TKey> funcGetKey,
            Action<TValue> actionIfExist = null, object lockObj = null)
        {
            DoLocked(lockObj, () =>
            {
                TKey key = funcGetKey(value);
                TValue exist;
                if (dictionary.TryGetValue(key, out exist))
                {
                    if (actionIfExist != null)
                    {
                        actionIfExist(exist);
                    }
                }
                else
                {
                    dictionary.Add(key, value);
                }
                return true;
            });
        }

        /// <summary>
        /// Compares the keys of a dictionary (e.g. what the server holds) with other keys (e.g. what the catalog holds).
        /// </summary>
        /// <param name="keysInBoth">keys in the dictionary and in the other keys</param>
        /// <param name="keysOnlyInOther">other keys that the dictionary lacks</param>
        /// <param name="keysOnlyInDictionary">dictionary keys that the other keys lack</param>
        public static void Dic_CompareTwoDictionary<TKey, TValue>(IDictionary<TKey, TValue> dictionary, IEnumerable<TKey> otherKeys,
            out List<TKey> keysInBoth, out List<TKey> keysOnlyInOther, out List<TKey> keysOnlyInDictionary)
        {
            keysInBoth = new List<TKey>();
            keysOnlyInOther = new List<TKey>();
            var seen = new HashSet<TKey>();
            if (otherKeys != null)
            {
                foreach (TKey key in otherKeys)
                {
                    if (!seen.Add(key))
                    {
                        continue;
                    }
                    if (dictionary.ContainsKey(key))
                    {
                        keysInBoth.Add(key);
                    }
                    else
                    {
                        keysOnlyInOther.Add(key);
                    }
                }
            }
            keysOnlyInDictionary = dictionary.Keys.Where(m => !seen.Contains(m)).ToList();
        }

        /// <summary>
        /// Calls actionIfFound with the value of the key, or actionIfNotFound with the key.
        /// </summary>
        public static void Dic_DoThings<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Action<TValue> actionIfFound,
            Action<TKey> actionIfNotFound)
        {
            TValue value;
            if (dictionary.TryGetValue(key, out value))
            {
                if (actionIfFound != null)
                {
                    actionIfFound(value);
                }
            }
            else if (actionIfNotFound != null)
            {
                actionIfNotFound(key);
            }
        }

        public static void Enum_ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            if (source == null)
            {
                return;
            }
            foreach (T item in source)
            {
                action(item);
            }
        }

        /// <summary>
        /// Walks the items until func returns true.
        /// </summary>
        public static void Enum_ForEachWithBreak<T>(IEnumerable<T> source, Func<T, bool> func)
        {
            if (source == null)
            {
                return;
            }
            foreach (T item in source)
            {
                if (func(item))
                {
                    break;
                }
            }
        }

        public static string Enum_ToStr<T>(IEnumerable<T> source, string separator)
        {
            if (source == null)
            {
                return string.Empty;
            }
            return string.Join(separator, source);
        }

        public static HashSet<T> Hash_ConvertToHash<T>(IEnumerable<T> source, IEqualityComparer<T> comparer = null, object lockObj = null)
        {
            return DoLocked(lockObj, () =>
            {
                var result = new HashSet<T>(comparer ?? EqualityComparer<T>.Default);
                if (source != null)
                {
                    result.UnionWith(source);
                }
                return result;
            });
        }

        public static HashSet<TKey> Hash_ConvertToHash<TValue, TKey>(IEnumerable<TValue> source, Func<TValue, TKey> funcGetKey, object lockObj = null)
        {
            return DoLocked(lockObj, () =>
            {
                var result = new HashSet<TKey>();
                if (source != null)
                {
                    foreach (TValue item in source)
                    {
                        result.Add(funcGetKey(item));
                    }
                }
                return result;
            });
        }

        private static TResult DoLocked<TResult>(object lockObj, Func<TResult> func)
        {
            if (lockObj == null)
            {
                return func();
            }
            lock (lockObj)
            {
                return func();
            }
        }
    }
}
