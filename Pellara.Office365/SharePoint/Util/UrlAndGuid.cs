/*
 * Two JSON-serialisable records describe SharePoint items stored as strings: UrlAndGuid pairs an
 * item type and Guid with a root URL and a current URL, and TypeAndPID pairs an item type and list
 * id with a numeric Pid. Both round-trip through Json.NET, TypeAndPID either singly or as a list.
 * TypeAndPID also has helpers that take an item's chain of parent records and pick out the record
 * of its enclosing web or list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Pellara.Office365.SharePoint.Model;

namespace Pellara.Office365.SharePoint.Util
{
    public class UrlAndGuid
    {
        public SPItemType Type { get; set; }
        public String RootUrl { get; set; }
        public Guid Guid { get; set; }
        public string CurrentUrl { get; set; }

        /// <summary>
        /// Json.NET creates the object through this parameterless constructor and then fills the
        /// public setters.
        /// </summary>
        public UrlAndGuid()
        { 
            
        }

        public UrlAndGuid(SPItemType type, String rootUrl, Guid guid, String currentUrl)
        {
            this.RootUrl = rootUrl;
            this.Guid = guid;
            this.CurrentUrl = currentUrl;
            this.Type = type;
        }

        public String Serialize()
        {

            return JsonConvert.SerializeObject(this);
        }

        public static UrlAndGuid Deserialize(String serializeStr)
        {
            return JsonConvert.DeserializeObject<UrlAndGuid>(serializeStr);
        }
    }
    public class TypeAndPID
    {
        public SPItemType Type { get; set; }
        public long Pid { get; set; }
        public String RootUrl { get; set; }
        public Guid ListId { get; set; }
        public Guid RootSiteId { get; set; }//保留字段

        public TypeAndPID()
        {

        }

        public TypeAndPID(SPItemType type, Guid listId, long pid, Guid rootSiteId, String rootUrl="")
        {
            this.Type = type;
            this.Pid = pid;
            this.RootUrl = rootUrl;
            this.ListId = listId;
            this.RootSiteId = rootSiteId;
        }

        public static String Serialize(List<TypeAndPID> datas)
        {

            return JsonConvert.SerializeObject(datas);
        }

        public static List<TypeAndPID> Deserialize(String serializeStr)
        {
            return JsonConvert.DeserializeObject<List<TypeAndPID>>(serializeStr);
        }

        public static String Serialize_One(TypeAndPID data)
        {

            return JsonConvert.SerializeObject(data);
        }

        public static TypeAndPID Deserialize_One(String serializeStr)
        {
            return JsonConvert.DeserializeObject<TypeAndPID>(serializeStr);
        }

        /// <summary>
        /// Counts the records before the first List entry and returns the last of them: for parents
        /// A, B, List with A and B not lists, size becomes 2 and B is returned. When no List
        /// appears and selfinfo has the enum's default type, selfinfo itself is returned. If the
        /// first record is a List, or parents is empty and that early return does not apply, size
        /// is 0 and ElementAt(-1) throws ArgumentOutOfRangeException.
        /// </summary>
        public static TypeAndPID GetParentWebInfo(IEnumerable<TypeAndPID> parents, TypeAndPID selfinfo)
        {
            int size = 0;
            bool haslist = false;
            foreach (var item in parents)
            {
                if (item.Type == SPItemType.List)
                {
                    haslist = true;
                    break;
                }
                else
                {
                    size++;
                }
            }
            if (haslist == false && selfinfo.Type == default(SPItemType))
            {
                return selfinfo;
            }

            return parents.ElementAt(size - 1);
        }

        /// <summary>
        /// Returns the last List record in enumeration order; if there is none, it returns selfinfo
        /// when that is a List and null otherwise.
        /// </summary>
        public static TypeAndPID GetParentListInfo(IEnumerable<TypeAndPID> parents, TypeAndPID selfinfo)
        {
            TypeAndPID parentItem = null;
            foreach (var item in parents)
            {
                if (item.Type == SPItemType.List)
                {
                    parentItem = item;

                }
            }
            if (parentItem == null && selfinfo.Type == SPItemType.List)
            {
                return selfinfo;
            }
            return parentItem;
        }
    }
}
