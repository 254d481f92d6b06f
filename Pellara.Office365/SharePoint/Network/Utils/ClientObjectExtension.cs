/*
 * Extension helpers for SharePoint client code. They check whether a CSOM client object points at
 * a missing server object, and convert string dictionaries and field-name lists to and from JSON
 * text. They also look up ViewType enum values by name, ignoring case. The dictionary conversions
 * are inverses of each other through the MyDict Key/Value shape, and the view-type lookup uses a
 * static table built once on first use.
 */
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Util;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pellara.Office365.SharePoint.Network.Utils
{
    public static class ClientObjectExtension
    {
        /// <summary>
        /// Returns false only when ServerObjectIsNull has been loaded and is true; an unloaded
        /// (null) flag counts as valid.
        /// </summary>
        public static bool IsClientObjectValid(this ClientObject obj)
        {
            if (!obj.ServerObjectIsNull.HasValue)
                return true;
            else if (obj.ServerObjectIsNull.HasValue && obj.ServerObjectIsNull.Value == true)
                return false;
            else
                return true;
        }

        public static bool EnableAttachment(this List list)
        {
            return list.EnableAttachments;
        }

        public static bool IsDocument(this IArcList list)
        {
            return list.BaseTemplate.IsDocument();
        }

        public static string ConvertDataSourceToStr(this IDictionary<string, string> dataSourceProperties)
        {
            // Stored as a JSON array of Key/Value objects, the shape ConvertStrToDataSource reads
            // back, e.g. {"a":"1"} becomes [{"Key":"a","Value":"1"}].
            var keyValues = new List<MyDict>(dataSourceProperties.Count);
            foreach (var item in dataSourceProperties)
            {
                keyValues.Add(new MyDict() { Key = item.Key, Value = item.Value });
            }

            return JsonConvert.SerializeObject(keyValues);
        }

        public static Dictionary<string, string> ConvertStrToDataSource(this string dataSourceValues)
        {
            // A null or empty string yields an empty dictionary instead of reaching the JSON
            // parser.
            if (string.IsNullOrEmpty(dataSourceValues))
                return new Dictionary<string, string>(0);

            var keyValues = JsonConvert.DeserializeObject<List<MyDict>>(dataSourceValues);
            var dataSource = new Dictionary<string, string>(keyValues.Count);
            foreach (var item in keyValues)
            {
                // Add throws if the JSON holds the same key twice.
                dataSource.Add(item.Key, item.Value);
            }
            return dataSource;
        }


        /// <summary>
        /// Maps lower-cased ViewType member names to their values; stays null until InitViewType
        /// first runs.
        /// </summary>
        static Dictionary<string, ViewType> _strToViewType = null;
        static LockObject _lockViewType = new LockObject();
        private static void InitViewType()
        {
            // Double-checked locking: the inner check stops a second thread from rebuilding the
            // table, and the table is published by a single assignment only after it is filled.
            if (_strToViewType == null)
                lock (_lockViewType)
                    if (_strToViewType == null)
                    {
                        var dict = new Dictionary<string, ViewType>(8);
                        var viewType = typeof(ViewType);
                        var array = Enum.GetValues(viewType);
                        foreach (var t in array)
                        {
                            dict.Add(Enum.GetName(viewType, t).ToLower(),(ViewType)t);
                        }
                        _strToViewType = dict;
                    }
        }

        public static bool TryGetViewType(this string viewTypeStr,out ViewType result)
        {
            InitViewType();
            // Lower-casing the input makes the lookup case-insensitive; a null string throws here.
            return _strToViewType.TryGetValue(viewTypeStr.ToLower(), out result);
        }

        public static IEnumerable<string> GetViewFields(this string viewFields)
        {
            return JsonConvert.DeserializeObject<List<string>>(viewFields);
        }

        public static string GetViewFieldsStr(this IEnumerable<string> viewFields)
        {
            // Copying into a List lets any sequence serialize as a plain JSON array, the form
            // GetViewFields parses.
            var fieldList = new List<string>(viewFields);
            return JsonConvert.SerializeObject(fieldList);
        }

    }


    public class MyDict
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
