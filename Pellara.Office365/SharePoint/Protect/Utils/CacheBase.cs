/*
 * Keeps per-type in-memory caches that pair each client object with a database model, converted
 * once by DataConvertToDb when its key is first seen; subclasses only supply the key selector.
 * AddDatas and AddData insert unseen keys and report which ones were new. GetDataForDb returns the
 * stored model for any object whose key is already cached. The dictionaries are not locked here;
 * the public Lock object is for callers to hold around a sequence of calls, as DataCache does. The
 * first object seen for a key wins, and later objects with the same key are not stored.
 */
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Protect.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pellara.Office365.SharePoint.Protect.Utils
{
    public abstract class CacheBase<T, TInDb, TKey>
    {
        /// <summary>
        /// Derives the dictionary key from an object; two objects with equal keys count as the same
        /// entry.
        /// </summary>
        Func<T, TKey> GetKeyByData;
        Dictionary<TKey, T> keyToData = new Dictionary<TKey, T>();
        /// <summary>
        /// Holds the converted model for each key in keyToData; both dictionaries gain the same key
        /// in the same step.
        /// </summary>
        Dictionary<TKey, TInDb> keyToDataForDb = new Dictionary<TKey, TInDb>();
        IDataConvertToDb DataConvertToDb = new DataConvertToDb();
        public Office365.LockObject Lock = new Office365.LockObject();

        protected CacheBase(Func<T, TKey> getKeyByData)
        {
            GetKeyByData = getKeyByData;
        }

        /// <summary>
        /// Returns only objects whose keys were not cached yet. allDatasForDb gets one model per
        /// input item, duplicates included, in input order; newDatasForDb gets only freshly
        /// converted ones. Example: with A cached, input [A, B, B] gives allDatasForDb [A', B',
        /// B'], newDatasForDb [B'] and returns [B].
        /// </summary>
        public virtual IEnumerable<T> AddDatas(IEnumerable<T> datas, out IEnumerable<TInDb> newDatasForDb, out IEnumerable<TInDb> allDatasForDb)
        {

            // datas is enumerated twice, once here to size the lists and again in the loop below.
            var count = datas.Count();
            List<TInDb> allDatasForDbList = new List<TInDb>(count);
            List<TInDb> newDatasForDbList = new List<TInDb>(count);
            allDatasForDb = allDatasForDbList;
            newDatasForDb = newDatasForDbList;
            List<T> allNewItems = new List<T>(count);
            datas.Enum_ForEach(item =>
            {
                var key = GetKeyByData(item);
                keyToData.Dic_DoThings(key, findValueItem =>
                {
                    allDatasForDbList.Add(keyToDataForDb[key]);
                }, notFindKey =>
                {
                    var itemDB = (TInDb)DataConvertToDb.Convert(item);
                    keyToData.Add(key, item);
                    keyToDataForDb.Add(key, itemDB);

                    allDatasForDbList.Add(itemDB);
                    allNewItems.Add(item);
                    newDatasForDbList.Add(itemDB);
                });

            });
            return allNewItems;

        }

        /// <summary>
        /// Returns true only when the key was absent and the object and its converted model were
        /// stored; a cached key leaves the cache unchanged and returns false.
        /// </summary>
        public virtual bool AddData(T data)
        {
            var key = GetKeyByData(data);

            var isNeedToAddDic = false;

            keyToData.Dic_DoThings(key, findValueItem =>
            {
                isNeedToAddDic = false;
            }, notFindKey =>
            {
                isNeedToAddDic = true;
                var itemDB = (TInDb)DataConvertToDb.Convert(data);
                keyToData.Add(key, data);
                keyToDataForDb.Add(key, itemDB);
            });
            return isNeedToAddDic;
        }

        /// <summary>
        /// Looks up by key, not by reference, so any object with a cached key gets the model stored
        /// for the first one; throws NotSupportedException when the key was never added.
        /// </summary>
        public virtual TInDb GetDataForDb(T data)
        {
            var key = GetKeyByData(data);
            TInDb itemDb = default(TInDb);
            if (keyToDataForDb.TryGetValue(key, out itemDb))
            {
                return itemDb;
            }
            else
                throw new NotSupportedException("Not support , please add the key value first.");
        }
    }


    public class WebCache : CacheBase<IArcWeb, DbModel.ArcWeb, Guid>
    {
        internal WebCache() : base(iArcWeb => iArcWeb.Id)
        {
        }
    }
    public class ListCache : CacheBase<IArcList, DbModel.ArcList, Guid>
    {
        internal ListCache() : base(iArcList => iArcList.Id)
        {
        }
    }

    public class ContentTypeCache : CacheBase<IArcContentType, DbModel.ArcContentType, string>
    {
        internal ContentTypeCache() : base(iArcContentType => iArcContentType.ContentTypeId)
        {
        }

    }
    public class FieldCache : CacheBase<IArcField, DbModel.ArcField, Guid>
    {
        internal FieldCache() : base(iArcField => iArcField.Id)
        {
        }

    }
    public class FolderCache : CacheBase<IArcFolder, DbModel.ArcFolder, Guid>
    {
        /// <summary>
        /// Folders are keyed by UniqueId rather than Id.
        /// </summary>
        internal FolderCache() : base(iArcFolder => iArcFolder.UniqueId)
        {
        }

    }
    public class GroupCache : CacheBase<IArcGroup, DbModel.ArcGroup, int>
    {
        internal GroupCache() : base(iArcGroup => iArcGroup.Id)
        {
        }

    }
    public class WebRoleDefinitionCache : CacheBase<IArcWebRoleDefinition, DbModel.ArcWebRoleDefinition, string>
    {
        /// <summary>
        /// Composite key: WebId w, Id 5 and Order 2 give "w_5_2", so one definition id can be
        /// cached once per web and order.
        /// </summary>
        internal WebRoleDefinitionCache() : base(iArcWebRoleDefinition => $"{iArcWebRoleDefinition.WebId}_{iArcWebRoleDefinition.Id}_{iArcWebRoleDefinition.Order}")
        {
        }

    }
    public class UserCache : CacheBase<IArcUser, DbModel.ArcUser, int>
    {
        internal UserCache() : base(iArcUser => iArcUser.Id)
        {
        }

    }
    public class ViewCache : CacheBase<IArcView, DbModel.ArcView, Guid>
    {
        internal ViewCache() : base(iArcView => iArcView.Id)
        {
        }
    }
}
