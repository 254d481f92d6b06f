/*
 * Restores a SharePoint list's content types and their field links from archived database records
 * onto the live list, through a network service. RestoreListContentTypes is the entry point. It
 * pairs server list content types with archived ones by parent content type id. It then adds
 * missing types from the web's available content types, deletes extra ones and records the
 * matches. Next it reorders the types by the archived order string and updates each recorded
 * type's properties and field links. Field link restoration reuses existing list or web columns
 * where possible and otherwise creates columns from archived schema XML, sharing created columns
 * across content types within one run.
 */
using Pellara.Office365;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using field = Microsoft.SharePoint.Client.Field;
using Setting = Pellara.Office365.Exchange.Util.Setting;
namespace Pellara.Office365.SharePoint.Protect.Restore
{
    /// <summary>
    /// Use one instance per restore: RestoreListContentTypes fills its maps with Add, so calling it
    /// twice on the same instance throws on the repeated ids.
    /// </summary>
    public class RestoreListContentType
    {
        /// <summary>
        /// Archived content types of the list, fetched once in the constructor in archived order.
        /// Their ParentContentTypeId is compared both with the Parent.Id of server list types and
        /// with the ids of the web's available content types.
        /// </summary>
        IEnumerable<ArcContentType> ContentTypesOfListInDb;

        /// <summary>
        /// to store all restore content type
        /// </summary>
        Dictionary<string, ContentType> DictParentContentTypeId2ContentTypeForRestore;

        /// <summary>
        /// Maps each archived ContentTypeId to the server list content type that now stands for it.
        /// RestoreNewContentTypes and ExistContentType fill it, UpdateContentTypeOrders translates
        /// the archived order through it, and RestoreListContentTypes returns it.
        /// </summary>
        Dictionary<string, ContentType> DictDbContentTypeIdToNewContentType;

        /// <summary>
        /// Receives every added or matched content type, keyed by parent id, through
        /// AddToNeedUpdateContentTypes; because it uses Add, the same parent id arriving twice
        /// throws.
        /// </summary>
        Dictionary<string, ContentType> DictParentContentTypeId2ContentTypeForRestoreNeedUpdateProperties = new Dictionary<string, ContentType>();

        /// <summary>
        /// Only archived content types are read here; nothing touches the server until
        /// RestoreListContentTypes runs. The map capacities are sized to the archived content type
        /// count.
        /// </summary>
        public RestoreListContentType(List currentList, ArcList listInDb, ArcWeb parentWeb, ISharePointDbAccessForRestore dbAccess, IListServiceNetWorkForRestore listService)
        {
            this.CurrentListInServer = currentList;
            this.ListInDb = listInDb;
            this.DbAccess = dbAccess;
            this.ParentWeb = parentWeb;
            this.ListServiceNetWork = listService;
            this.ContentTypesOfListInDb = this.DbAccess.GetListContentTypesWithOrder(listInDb.Id);
            this.DictParentContentTypeId2ContentTypeForRestore
                = new Dictionary<string, ContentType>(ContentTypesOfListInDb.Count());
            this.DictDbContentTypeIdToNewContentType
                = new Dictionary<string, ContentType>(ContentTypesOfListInDb.Count());
            this.NewFields = new HashSet<Guid>();
        }

        public ISharePointDbAccessForRestore DbAccess { get; set; }
        public IListServiceNetWorkForRestore ListServiceNetWork { get; set; }

        /// <summary>
        /// Replaced with the reloaded list at the start of UpdateContentTypesProperties, so the
        /// property and field link steps work on the refreshed object.
        /// </summary>
        public List CurrentListInServer { get; set; }

        public ArcList ListInDb { get; set; }

        public ArcWeb ParentWeb { get; set; }

        /// <summary>
        /// list为新创建的或为需要恢复的system list，设置为true
        /// 这说明list channel里面的contenttype将为空，需要立即恢复fieldlink
        /// </summary>
        public bool IsNewList { get; set; }

        /// <summary>
        /// store new fields for SiteColumns and ContentTypeFieldLink
        /// </summary>
        public HashSet<Guid> NewFields { get; internal set; }

        /// <summary>
        /// Handles parent ids found in the archive but not on the server list. An id found among
        /// the server web's available content types is added to the list and recorded in all three
        /// maps; a null result from the add only logs. An id missing on the server but known among
        /// the archived web types is logged and skipped. An id unknown to both throws, which aborts
        /// the whole restore and leaves earlier adds in place.
        /// </summary>
        private void RestoreNewContentTypes(List<string> addContentTypeParentIds,
            Dictionary<string, ContentType> dictId2ContentTypeOfWebInServer, Dictionary<string, ArcContentType> dictParentContentTypeIds2ContentTypeOfListInDb, Dictionary<string, ArcContentType> dictId2ContentTypeOfWebInDb)
        {
            foreach (string addId in addContentTypeParentIds)
            {
                if (dictId2ContentTypeOfWebInServer.TryGetValue(addId, out ContentType ctType))
                {
                    ContentType addedlistCT = this.ListServiceNetWork.AddListExistingContentType(this.CurrentListInServer, ctType);
                    if (addedlistCT == null)
                    {
                        ArcContentType dbContentType = dictParentContentTypeIds2ContentTypeOfListInDb[addId];
                        LogFactory.LogInstance.WriteWarning("Can't add available contenttype [{0}] of web [{1}] to list content type [{2}] on server", addId, this.ParentWeb.Id, dbContentType.Name);
                    }
                    else
                    {
                        this.DictParentContentTypeId2ContentTypeForRestore.Add(addId, addedlistCT);
                        // Keying by the archived ContentTypeId lets UpdateContentTypeOrders map
                        // the archived order string onto the new server type.
                        this.DictDbContentTypeIdToNewContentType.Add(dictParentContentTypeIds2ContentTypeOfListInDb[addId].ContentTypeId, addedlistCT);
                        AddToNeedUpdateContentTypes(true, addId, addedlistCT);
                    }
                }
                else
                {
                    if (dictId2ContentTypeOfWebInDb.ContainsKey(addId))
                    {
                        LogFactory.LogInstance.WriteWarning("Can't find available contenttype [{0}] of web [{1}] in server. now we not support restore site. so can't restore list content type", addId, this.ParentWeb.Id);
                    }
                    else
                    {
                        string info = string.Format("Can't find available contenttype [{0}] of web [{1}] in server. so can't restore list content type", addId, this.ParentWeb.Id);
                        throw new Exception(info);
                    }
                }
            }
        }

        /// <summary>
        /// Removes list content types whose parent id has no archived counterpart. Read-only or
        /// sealed types are silently left alone. A failure on one type is logged, and the remaining
        /// deletions still run.
        /// </summary>
        private void DeleteContentType(List<string> removeContentTypeParentIds,
            Dictionary<string, ContentType> dictParentContentTypeIds2ContentTypeOfListInServer)
        {
            foreach (string removeId in removeContentTypeParentIds)
            {
                ContentType toRemoveCt = dictParentContentTypeIds2ContentTypeOfListInServer[removeId];
                try
                {
                    if (!toRemoveCt.ReadOnly && !toRemoveCt.Sealed)
                    {
                        this.ListServiceNetWork.DeleteContentType(this.CurrentListInServer, toRemoveCt);
                    }
                }
                catch (Exception ex)
                {
                    LogFactory.LogInstance.WriteError("Exception Occurred!, Message: {0}", ex.Message);
                }
            }
        }
        /// <summary>
        /// Records types present on both sides so they go through the same order and property
        /// updates as newly added ones. Add throws if the parent id was already recorded.
        /// </summary>
        private void ExistContentType(List<string> existContentTypeParentIds,
            Dictionary<string, ContentType> dictParentContentTypeIds2ContentTypeOfListInServer, Dictionary<string, ArcContentType> dictParentContentTypeIds2ContentTypeOfListInDb)
        {
            foreach (string exist in existContentTypeParentIds)
            {
                this.DictParentContentTypeId2ContentTypeForRestore.Add(exist, dictParentContentTypeIds2ContentTypeOfListInServer[exist]);
                AddToNeedUpdateContentTypes(false, exist, dictParentContentTypeIds2ContentTypeOfListInServer[exist]);
                this.DictDbContentTypeIdToNewContentType.Add(dictParentContentTypeIds2ContentTypeOfListInDb[exist].ContentTypeId, dictParentContentTypeIds2ContentTypeOfListInServer[exist]);
            }
        }

        /// <summary>
        /// Stores the type under its parent id; a repeated id throws ArgumentException.
        /// </summary>
        protected void AddToNeedUpdateContentTypes(bool isNew, string existParentContentTypeId, ContentType contentType)
        {
            this.DictParentContentTypeId2ContentTypeForRestoreNeedUpdateProperties.Add(existParentContentTypeId, contentType);
        }
        /// <summary>
        /// Builds the server order from the archived ContentTypeOrder string, a semicolon-separated
        /// list of archived content type ids. Example: "A;B;C;" with only A and C restored yields
        /// the server ids of A and C in that order; B fails the lookup, and RemoveEmptyEntries
        /// drops the empty entry after the trailing separator. ContentTypeOrder must not be null,
        /// or Split throws.
        /// </summary>
        private void UpdateContentTypeOrders()
        {
            List<ContentTypeId> cts = new List<ContentTypeId>(this.ContentTypesOfListInDb.Count());
            string ctOrderString = this.ListInDb.ContentTypeOrder;
            string[] newContentTypeOrder = ctOrderString.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            foreach (string orderParentCt in newContentTypeOrder)
            {
                if (this.DictDbContentTypeIdToNewContentType.TryGetValue(orderParentCt, out ContentType ctorder))
                {
                    cts.Add(ctorder.Id);
                }
            }
            this.ListServiceNetWork.UpdateListContentTypeOrder(this.CurrentListInServer, cts);
        }
        /// <summary>
        /// Returns the map from archived ContentTypeId to server content type. The steps must run
        /// in this order, because adding and matching fill the maps that the order and property
        /// updates read.
        /// </summary>
        public Dictionary<string, ContentType> RestoreListContentTypes(Web parentWebInServer)
        {
            // Server list types are keyed by their parent's id, the same key space as the archived
            // ParentContentTypeId, so the comparison below pairs list types inherited from the
            // same web type.
            Dictionary<string, ContentType> listContentTypeInServer = CollectionUtil.Dic_ConvertToDictionary(
                (IEnumerable<ContentType>)CurrentListInServer.ContentTypes, c => c.Parent.Id.StringValue, null);
            Dictionary<string, ArcContentType> dictParentContentTypeIds2ContentTypeOfListInDb = CollectionUtil.Dic_ConvertToDictionary(this.ContentTypesOfListInDb, c => c.ParentContentTypeId, null);
            IEnumerable<string> parentContentTypeIdOfListInDb = (from m in this.ContentTypesOfListInDb select m.ParentContentTypeId);
            Dictionary<string, ContentType> dictId2ContentTypeOfWebInServer
                = CollectionUtil.Dic_ConvertToDictionary(parentWebInServer.AvailableContentTypes, c => c.Id.StringValue, null);
            // The archived web types only decide, in RestoreNewContentTypes, whether a type
            // missing on the server is skipped with a warning or raises an exception.
            IEnumerable<ArcContentType> ctsWebAvailableInDb = this.DbAccess.GetWebAvailableContentTypesWithOrder(this.ParentWeb.Id);
            Dictionary<string, ArcContentType> dictId2ContentTypeOfWebInDb = CollectionUtil.Dic_ConvertToDictionary(ctsWebAvailableInDb, c => c.ContentTypeId, null);

            List<string> addContentTypeParentIds; List<string> existContentTypeParentIds; List<string> removeContentTypeParentIds;
            // Yields three lists: exist, add and remove. Add ids are then looked up on the archive
            // side, remove ids on the server side, and exist ids on both.
            CollectionUtil.Dic_CompareTwoDictionary(listContentTypeInServer, parentContentTypeIdOfListInDb,
                out existContentTypeParentIds, out addContentTypeParentIds, out removeContentTypeParentIds);

            RestoreNewContentTypes(addContentTypeParentIds, dictId2ContentTypeOfWebInServer, dictParentContentTypeIds2ContentTypeOfListInDb, dictId2ContentTypeOfWebInDb);
            DeleteContentType(removeContentTypeParentIds, listContentTypeInServer);
            ExistContentType(existContentTypeParentIds, listContentTypeInServer, dictParentContentTypeIds2ContentTypeOfListInDb);
            UpdateContentTypeOrders();
            UpdateContentTypesProperties(parentWebInServer, dictParentContentTypeIds2ContentTypeOfListInDb);
            return this.DictDbContentTypeIdToNewContentType;
        }

        /// <summary>
        /// Reloads the list, loads the archived list fields once, then restores each recorded
        /// content type. newFieldsDic is shared by every content type in this call, so a column
        /// created while linking one type is reused, not created again, for later types.
        /// </summary>
        private void UpdateContentTypesProperties(Web parentWebInServer, Dictionary<string, ArcContentType> dictParentContentTypeIds2ContentTypeOfListInDb)
        {
            this.CurrentListInServer = ListServiceNetWork.LoadList(this.CurrentListInServer);

            IEnumerable<ArcField> listFieldsInDb = this.DbAccess.GetListFields(this.ListInDb.Id);
            Dictionary<Guid, ArcField> fieldOfListInDbDic = CollectionUtil.Dic_ConvertToDictionary(listFieldsInDb, f => f.Id, null);
            Dictionary<Guid, field> newFieldsDic = new Dictionary<Guid, field>();

            foreach (var item in this.DictParentContentTypeId2ContentTypeForRestore)
            {
                ArcContentType contentTypeInDb = dictParentContentTypeIds2ContentTypeOfListInDb[item.Key];
                ContentType contentTypeInServer = item.Value;

                // Types sealed in the archive, or sealed or read-only on the server, are skipped
                // with a warning, so neither their properties nor their field links change.
                if (contentTypeInDb.Sealed)
                {
                    LogFactory.LogInstance.WriteWarning(string.Format(
                        "ContentType [{0}] of List [{1}] in web [{2}] in db is Sealed, can't update ContentType",
                        contentTypeInDb.Name, CurrentListInServer.Title, parentWebInServer.Url)
                        );
                    continue;
                }

                if (contentTypeInServer.Sealed)
                {
                    LogFactory.LogInstance.WriteWarning(string.Format(
                        "ContentType [{0}] of List [{1}] in web [{2}] in Server is Sealed, can't update ContentType",
                        contentTypeInDb.Name, CurrentListInServer.Title, parentWebInServer.Url)
                        );
                    continue;
                }

                if (contentTypeInServer.ReadOnly)
                {
                    LogFactory.LogInstance.WriteWarning(string.Format(
                        "ContentType [{0}] of List [{1}] in web [{2}] in Server is Read Only, can't update ContentType",
                        contentTypeInDb.Name, CurrentListInServer.Title, parentWebInServer.Url)
                        );
                    continue;
                }

                RestoreEachContentType(contentTypeInServer, contentTypeInDb, parentWebInServer, fieldOfListInDbDic, ref newFieldsDic);
            }
        }

        /// <summary>
        /// Properties are written first, then field links, both against CurrentListInServer.
        /// </summary>
        private void RestoreEachContentType(ContentType contentTypeInServer, ArcContentType contentTypeInDb,
            Web parentWebInServer, Dictionary<Guid, ArcField> fieldOfListInDbDic, ref Dictionary<Guid, field> newFieldsDic)
        {
            // The delegate copies archived values onto the server type; its bool result comes from
            // SetContentTypeProperties.
            ListServiceNetWork.UpdateContentType(CurrentListInServer, contentTypeInServer, cs => SetContentTypeProperties(cs, contentTypeInDb));
            RestoreContentTypeFieldLink(contentTypeInServer, contentTypeInDb, parentWebInServer, fieldOfListInDbDic, ref newFieldsDic);
        }

        /// <summary>
        /// Copies seven archived properties onto the server type. Each CompareUtil.Compare result
        /// is OR-ed in with non-short-circuit |=, so every comparison runs, and the method returns
        /// true if any of them reports true.
        /// </summary>
        private bool SetContentTypeProperties(ContentType contentTypeInServer, ArcContentType contentTypeInDb)
        {
            bool isNeedUpdate = false;
            // Because of the caller's skips, Sealed is false on both sides by this point, whereas
            // ReadOnly can still go from false on the server to true from the archive.
            isNeedUpdate |= CompareUtil.Compare(contentTypeInServer.Sealed, contentTypeInDb.Sealed, () => { contentTypeInServer.Sealed = contentTypeInDb.Sealed; });
            isNeedUpdate |= CompareUtil.Compare(contentTypeInServer.ReadOnly, contentTypeInDb.ReadOnly, () => { contentTypeInServer.ReadOnly = contentTypeInDb.ReadOnly; });
            isNeedUpdate |= CompareUtil.Compare(contentTypeInServer.Name, contentTypeInDb.Name, () => { contentTypeInServer.Name = contentTypeInDb.Name; });
            isNeedUpdate |= CompareUtil.Compare(contentTypeInServer.JSLink, contentTypeInDb.JSLink, () => { contentTypeInServer.JSLink = contentTypeInDb.JSLink; });
            isNeedUpdate |= CompareUtil.Compare(contentTypeInServer.Group, contentTypeInDb.Group, () => { contentTypeInServer.Group = contentTypeInDb.Group; });
            isNeedUpdate |= CompareUtil.Compare(contentTypeInServer.Description, contentTypeInDb.Description, () => { contentTypeInServer.Description = contentTypeInDb.Description; });
            isNeedUpdate |= CompareUtil.Compare(contentTypeInServer.Hidden, contentTypeInDb.Hidden, () => { contentTypeInServer.Hidden = contentTypeInDb.Hidden; });
            return isNeedUpdate;
        }

        /// <summary>
        /// Internal names of fields listed in the SharePointListNotSupportRestoreColumn setting,
        /// split on semicolons. The set is built on first use and kept for the process lifetime, so
        /// later changes to the setting are not seen.
        /// </summary>
        static HashSet<string> _notSuportField = null;
        private static HashSet<string> NotSupportField
        {
            get
            {
                if (_notSuportField == null)
                {
                    var notSupport = Setting.CloudConfig.Instance.SharePointListNotSupportRestoreColumn;
                    var arrayStrings = notSupport.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    _notSuportField = new HashSet<string>(arrayStrings);
                }
                return _notSuportField;
            }
        }

        /// <summary>
        /// Diffs the type's server field links against the archived ones by field id. Each link to
        /// add is bound to an existing column where one is found; otherwise a column is created
        /// from the archived schema. Extra server links go to RemoveFieldLinksFromContentType, and
        /// every added or common link then gets its archived properties.
        /// </summary>
        private void RestoreContentTypeFieldLink(ContentType restoreContentType, ArcContentType contentTypeOfListInDb, Web parentWebInServer, Dictionary<Guid, ArcField> fieldOfListInDbDic, ref Dictionary<Guid, field> newFieldsDic)
        {
            //搜索出contenttype上fieldlink的差异
            FieldLinkCollection fieldLinksOfContentType = restoreContentType.FieldLinks;
            IEnumerable<ArcFieldLink> fieldLinksInDb = this.DbAccess.GetContentTypeFieldLinks(ListInDb.Id, contentTypeOfListInDb.PID);
            var fieldLinkInServerDic = CollectionUtil.Dic_ConvertToDictionary(fieldLinksOfContentType, f => f.Id, null);
            List<Guid> confirmCommonIds;
            List<Guid> addFieldIds;
            List<Guid> removeFieldIds;
            CollectionUtil.Dic_CompareTwoDictionary(fieldLinkInServerDic, fieldLinksInDb.Select(m => m.Id)
                , out confirmCommonIds, out addFieldIds, out removeFieldIds);

            var existFieldsInWebAvailableOrWebOrList = parentWebInServer.Fields;
            Dictionary<Guid, field> existFieldsInWebFieldsOrListDic =
                CollectionUtil.Dic_ConvertToDictionary(existFieldsInWebAvailableOrWebOrList, f => f.Id, null);
            Dictionary<Guid, field> existFieldsInWebFieldsOrListDic_server =
                CollectionUtil.Dic_ConvertToDictionary(parentWebInServer.AvailableFields, f => f.Id, null);
            Dictionary<Guid, field> existFieldsInListFieldsDic =
                CollectionUtil.Dic_ConvertToDictionary(CurrentListInServer.Fields, f => f.Id, null);
            List<FieldLink> allFieldLinks = new List<FieldLink>(fieldOfListInDbDic.Count);
            List<ArcField> notBuiltInFieldTypes = new List<ArcField>(fieldOfListInDbDic.Count);
            List<ArcField> buildInFieldTypes = new List<ArcField>(fieldOfListInDbDic.Count);

            HashSet<Guid> nowAddSiteColumnIds = new HashSet<Guid>();

            // Lookup order is columns created earlier in this run, then list columns, then web
            // AvailableFields, then web Fields; the first hit wins.
            foreach (var fieldId in addFieldIds)
            {
                field foundField = null;
                //1添加new fields, 2添加ListFields
                bool foundInExistFields = newFieldsDic.TryGetValue(fieldId, out foundField)
                    || existFieldsInListFieldsDic.TryGetValue(fieldId, out foundField)
                    || existFieldsInWebFieldsOrListDic_server.TryGetValue(fieldId, out foundField)
                    || existFieldsInWebFieldsOrListDic.TryGetValue(fieldId, out foundField);
                if (foundInExistFields)
                {
                    // An add failure is tolerated only for columns named in NotSupportField; any
                    // other exception propagates and stops the restore.
                    try
                    {
                        FieldLink addedFieldLink = this.ListServiceNetWork.AddFieldToContentTypeFieldLink(CurrentListInServer, restoreContentType, foundField);
                        allFieldLinks.Add(addedFieldLink);
                    }
                    catch (Exception ex)
                    {
                        if (NotSupportField.Contains(foundField.InternalName))
                        {
                            LogFactory.LogInstance.WriteWarning(string.Format("Field {0} not support restore, err {1}.", foundField.InternalName, ex.Message));
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                else
                {
                    // With no existing column, the archived list field definition is needed to
                    // create one. Fields whose FieldTypeKind equals FieldType.Invalid are queued
                    // separately; an id missing from the archived list fields only logs.
                    if (fieldOfListInDbDic.TryGetValue(fieldId, out ArcField toAddField))
                    {
                        if (toAddField.FieldTypeKind == (int)FieldType.Invalid)
                        {
                            buildInFieldTypes.Add(toAddField);
                        }
                        else
                        {
                            notBuiltInFieldTypes.Add(toAddField);
                        }
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteWarning("Can't add the field [{0}] of the content type [{1}][{2}] in list [{3}][{4}] of web [{5}][{6}], not found the id in Db."
                            , fieldId.ToString(), contentTypeOfListInDb.Name, contentTypeOfListInDb.ContentTypeId, CurrentListInServer.Title, CurrentListInServer.Id, parentWebInServer.Title, parentWebInServer.Id);
                    }
                }
            }

            // Appending puts the Invalid-kind fields after all others, so those columns are
            // created last.
            notBuiltInFieldTypes.AddRange(buildInFieldTypes);
            foreach (ArcField addField in notBuiltInFieldTypes)
            {
                FieldLink addFieldLink;
                field addColumn = AddFieldForFieldLinkToContentType(
                    CurrentListInServer, restoreContentType, addField, out addFieldLink);
                if (addColumn != null)
                {
                    // Recording the column in newFieldsDic makes later content types in this run
                    // link to it instead of creating it again; it is also exposed through
                    // NewFields.
                    newFieldsDic.Add(addColumn.Id, addColumn);
                    NewFields.Add(addColumn.Id);
                    allFieldLinks.Add(addFieldLink);
                }
                else
                    LogFactory.LogInstance.WriteWarning("Can't add the field [{0}] of the content type [{1}][{2}] in list [{3}][{4}] of web [{5}][{6}]."
                            , addField.Id.ToString(), contentTypeOfListInDb.Name, contentTypeOfListInDb.ContentTypeId, CurrentListInServer.Title, CurrentListInServer.Id, parentWebInServer.Title, parentWebInServer.Id);
            }

            // Removal runs after the additions; the subclass can skip it.
            RemoveFieldLinksFromContentType(restoreContentType, removeFieldIds);

            //添加fieldlink至content type并修改列表中的fieldlink和新添加的列的属性
            foreach (var confirmCommonItem in confirmCommonIds)
            {
                // Common links are included so their properties are also reset to archived values,
                // not only those of new links.
                allFieldLinks.Add(fieldLinkInServerDic[confirmCommonItem]);//保证所有fieldlink都完整添加了
            }
            // Links removed above are not in allFieldLinks, so they get no property update.
            UpdateFieldLinksOfContentType(restoreContentType, allFieldLinks, fieldLinksInDb, fieldOfListInDbDic);
        }

        /// <summary>
        /// The base removes every server link that is absent from the archive and makes no service
        /// call when the list is empty.
        /// </summary>
        protected virtual void RemoveFieldLinksFromContentType(ContentType restoreContentType, List<Guid> removeFieldIds)
        {
            if (removeFieldIds.Count > 0)
                    this.ListServiceNetWork.RemoveFieldLinksOfContentType(this.CurrentListInServer, restoreContentType, removeFieldIds);
        }

        /// <summary>
        /// fieldLinkInDbDic[link.Id] throws KeyNotFoundException for a link whose Id is not among
        /// the archived links; the gathered links come from the archived add set or the common set.
        /// </summary>
        private void UpdateFieldLinksOfContentType(ContentType contentType, List<FieldLink> allFieldLinks, IEnumerable<ArcFieldLink> fieldLinksInDb, Dictionary<Guid, ArcField> fieldOfListInDbDic)
        {
            Dictionary<Guid, ArcFieldLink> fieldLinkInDbDic = CollectionUtil.Dic_ConvertToDictionary(fieldLinksInDb, f => f.Id, null);
            foreach (var fieldLink in allFieldLinks)
            {
                this.ListServiceNetWork.UpdateFieldLinkOfContentType(contentType, fieldLink, link =>
                {
                    ArcField fieldDetail = null;
                    // fieldDetail stays null when the column is not among the archived list
                    // fields, and SetFieldLinkProperties then falls back to the archived link's
                    // own Hidden.
                    fieldOfListInDbDic.TryGetValue(link.Id, out fieldDetail);
                    return SetFieldLinkProperties(link, fieldLinkInDbDic[link.Id], fieldDetail);
                });
            }
        }

        /// <summary>
        /// Hidden comes from the archived column when one is given, else from the archived link.
        /// DisplayName and ReadOnly are restored only when SharePointLocalServer is off. A hidden
        /// link is always taken out of the display form, while a visible one is put back only when
        /// that flag is off. Example: archived column Hidden=true with archived link Hidden=false
        /// gives Hidden=true and ShowInDisplayForm=false. Required is restored in every case.
        /// </summary>
        private bool SetFieldLinkProperties(FieldLink fieldLinkInServer, ArcFieldLink fieldLinkInDb, ArcField newField)
        {
            bool isNeedUpdate = false;
            bool isHidden = newField == null ? fieldLinkInDb.Hidden : newField.Hidden;
            if (!Setting.CloudConfig.Instance.SharePointLocalServer)
            {
                isNeedUpdate |= CompareUtil.Compare(fieldLinkInServer.DisplayName, fieldLinkInDb.DisplayName, () => { fieldLinkInServer.DisplayName = fieldLinkInDb.DisplayName; });
                isNeedUpdate |= CompareUtil.Compare(fieldLinkInServer.ReadOnly, fieldLinkInDb.ReadOnly, () => { fieldLinkInServer.ReadOnly = fieldLinkInDb.ReadOnly; });
            }
            isNeedUpdate |= CompareUtil.Compare(fieldLinkInServer.Hidden, isHidden, () => { fieldLinkInServer.Hidden = isHidden; });
            if (isHidden)
            {
                isNeedUpdate |= CompareUtil.Compare(fieldLinkInServer.ShowInDisplayForm, false, () => { fieldLinkInServer.ShowInDisplayForm = false; });
            }
            else
            {
                if (!Setting.CloudConfig.Instance.SharePointLocalServer)
                {
                    isNeedUpdate |= CompareUtil.Compare(fieldLinkInServer.ShowInDisplayForm, true, () => { fieldLinkInServer.ShowInDisplayForm = true; });
                }
            }
            isNeedUpdate |= CompareUtil.Compare(fieldLinkInServer.Required, fieldLinkInDb.Required, () => { fieldLinkInServer.Required = fieldLinkInDb.Required; });
            return isNeedUpdate;
        }

        /// <summary>
        /// Creates the list column from the archived schema XML with resource tokens, then links
        /// that column to the content type. The link comes back through fieldLink, and the new
        /// column is the return value.
        /// </summary>
        private field AddFieldForFieldLinkToContentType(List newList, ContentType restoreContentType, ArcField addFieldOfDb, out FieldLink fieldLink)
        {
            field addColumn = this.ListServiceNetWork.AddFieldToListWithXmlForFieldLinkOfContentType(newList, addFieldOfDb.SchemaXmlWithResourceTokens);
            fieldLink = this.ListServiceNetWork.AddFieldToContentTypeFieldLink(
                newList,
                restoreContentType,
                addColumn);
            return addColumn;
        }
    }

    /// <summary>
    /// Variant for restoring into an existing list: field links present on the server but absent
    /// from the archive are kept unless IsNewList is set, in which case it behaves like the base
    /// class.
    /// </summary>
    public class RestoreListContentTypeWithoutChangeExist : RestoreListContentType
    {
        public RestoreListContentTypeWithoutChangeExist(List currentList, ArcList listInDb, ArcWeb parentWeb, ISharePointDbAccessForRestore dbAccess, IListServiceNetWorkForRestore listService)
            : base(currentList, listInDb, parentWeb, dbAccess, listService)
        {
        }

        /// <summary>
        /// With IsNewList false the removal is skipped entirely, so only additions and property
        /// updates touch the existing links.
        /// </summary>
        protected override void RemoveFieldLinksFromContentType(ContentType restoreContentType, List<Guid> removeFieldIds)
        {
            if (this.IsNewList)
                base.RemoveFieldLinksFromContentType(restoreContentType, removeFieldIds);
        }
    }
}
