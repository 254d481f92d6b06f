/*
 * Restores the fields of one SharePoint list from the archived field records in the database. The
 * subclass chooses the key type T that pairs server fields with stored ones. RestoreListFields
 * reloads the server list and splits the keys into matched, missing and extra sets. It creates the
 * missing fields and, when isNew is true, deletes the extras and rewrites matched fields from the
 * stored values. Field edits go through ListServiceNetWork.UpdateFieldOfList with callbacks that
 * return whether anything changed. Default-value changes captured in those callbacks are kept in
 * _afterUpdateFields and reapplied only when RestoreListFieldsValidation runs afterwards on the
 * same instance.
 */
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Protect.Restore;
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Pellara.Office365.SharePoint.Protect
{
    internal abstract class RestoreFieldsOfListBase<T>
    {
        /// <summary>
        /// Result of the last RestoreListFields call, keyed by stored internal name.
        /// RestoreListFieldsValidation looks fields up here, so every key in _afterUpdateFields
        /// must also be a key here.
        /// </summary>
        Dictionary<string, Field> _internalName2Field;
        /// <summary>
        /// Builds the server-side lookup keyed by T. Its keys must be comparable with those from
        /// GetDicFieldOfListInDb, since the comparison pairs fields only by equal keys.
        /// </summary>
        protected abstract Dictionary<T, Field> GetDicFieldOfListInServer(IEnumerable<Field> fieldsInServer);
        protected abstract Dictionary<T, ArcField> GetDicFieldOfListInDb(IEnumerable<ArcField> fieldsInDb);

        /// <summary>
        /// Returns an existing server field to add for a key that is stored but missing from the
        /// list. Returning null makes RestoreListFields create the field from the stored schema XML
        /// instead.
        /// </summary>
        protected abstract Field GetAvailableField(T addField);

        /// <summary>
        /// Default-value changes captured by SetFieldValidationFormulaNull, keyed by stored
        /// internal name; a later capture for the same name replaces the earlier one.
        /// </summary>
        Dictionary<string, FieldChangedProperties> _afterUpdateFields = new Dictionary<string, FieldChangedProperties>();
        protected RestoreFieldsOfListBase(ISharePointDbAccessForRestore dbAccess, List parentListInServer, ArcList parentListInDb, Web parentWebInServer, IListServiceNetWorkForRestore listService)
        {
            DbAccess = dbAccess;
            ListServiceNetWork = listService;
            ParentListInServer = parentListInServer;
            ParentListInDb = parentListInDb;
            ParentWebInServer = parentWebInServer;
        }
        public ISharePointDbAccessForRestore DbAccess
        {
            get;
            private set;
        }
        public IListServiceNetWorkForRestore ListServiceNetWork
        {
            get;
            private set;
        }
        public List ParentListInServer
        {
            get;
            private set;
        }
        public ArcList ParentListInDb
        {
            get;
            private set;
        }
        public Web ParentWebInServer
        {
            get;
            private set;
        }
        /// <summary>
        /// Replays each captured default-value change on its server field in a separate update.
        /// Until RestoreListFields has captured something the map is empty and nothing happens. The
        /// callback returns true whatever the replay reports.
        /// </summary>
        public void RestoreListFieldsValidation()
        {
            if (_afterUpdateFields.Count > 0)
            {
                foreach (KeyValuePair<string,FieldChangedProperties> tempKV in _afterUpdateFields)
                {
                    string tempFieldInternalName = tempKV.Key;
                    FieldChangedProperties fieldUpdateProperties = tempKV.Value;
                    Field tempFieldInServer = _internalName2Field[tempFieldInternalName];
                    ListServiceNetWork.UpdateFieldOfList(tempFieldInServer, (f) => { //must be updated again
                        var setFieldResult = fieldUpdateProperties.SetFieldDefaultValue(f);
                        return true;
                    });
                }                
            }
        }
        /// <summary>
        /// Aligns the server list's fields with the stored ones and returns the server field for
        /// each stored field it paired or created, keyed by the stored internal name. newFields
        /// holds ids of fields that only get the default-value pass, and isNew enables deletions
        /// and property rewrites. Dictionary.Add throws if two entries share an internal name.
        /// </summary>
        public Dictionary<string, Field> RestoreListFields(IEnumerable<IClientObject> parentObjs, HashSet<Guid> newFields, bool isNew)
        {
            Dictionary<string, Field> dicRetFields = new Dictionary<string, Field>();
            IEnumerable<ArcField> fieldsInDb = DbAccess.GetListFields(ParentListInDb.Id);
            // Reloads the list so its Fields reflect the server before the comparison; the
            // property keeps the reloaded object.
            ParentListInServer = ListServiceNetWork.LoadList(ParentListInServer);
            Dictionary<T, Field> dicFieldInServer = GetDicFieldOfListInServer(ParentListInServer.Fields);
            Dictionary<T, ArcField> dicFieldInDb = GetDicFieldOfListInDb(fieldsInDb);
            // parentObjs must be non-empty. Its last element is cast to ArcWeb, and its Url is
            // read only in the sealed-field warnings, where a non-ArcWeb element would be null.
            ArcWeb currentWeb = parentObjs.ElementAt(parentObjs.Count() - 1) as ArcWeb;
            List<T> matchFields, needCreateField, needRemovedFields;
            Dictionary<T, ArcField>.KeyCollection fieldNamesInDbKeys = dicFieldInDb.Keys;
        
            // Per the lookups below, needCreateField keys must exist in the stored dictionary,
            // needRemovedFields keys in the server dictionary, and matchFields keys in both.
            CollectionUtil.Dic_CompareTwoDictionary<T, Field>(dicFieldInServer, fieldNamesInDbKeys, out matchFields, out needCreateField, out needRemovedFields);
            foreach (T addField in needCreateField)
            {
                Field newField = GetAvailableField(addField);
                Field retField = null;
                ArcField f = dicFieldInDb[addField];
                // With no reusable field the stored schema XML is sent as is; otherwise the found
                // field is added. The list may give the new field a different internal name, which
                // is only logged, and the result is still keyed by the stored name.
                if (newField == null)
                {
                    retField = ListServiceNetWork.AddFieldToListWithXml(ParentListInServer, f.SchemaXmlWithResourceTokens);
                }
                else
                {
                    retField = ListServiceNetWork.AddFieldToList(ParentListInServer, newField);
                }
                if (retField.InternalName != f.InternalName)
                {
                    LogFactory.LogInstance.WriteInfo(string.Format("Field {0} of List [{1}] is not same field in db [{2}].", retField.InternalName, ParentListInServer.Title,f.InternalName));
                }
                dicRetFields.Add(f.InternalName, retField);
            }
            // Extra server fields are deleted only when isNew is true; otherwise they stay on the
            // list but are left out of the result.
            if (isNew)
            {
                foreach (T delInternalName in needRemovedFields)
                {
                    Field tempField = dicFieldInServer[delInternalName];
                    ListServiceNetWork.DeleteField(tempField);
                }
            }
            foreach (T fieldNextMatchInternalName in matchFields)
            {
                var tempField = dicFieldInServer[fieldNextMatchInternalName];
                var tempFieldInDb = dicFieldInDb[fieldNextMatchInternalName];
                dicRetFields.Add(tempFieldInDb.InternalName, tempField);
            }
            // Matched fields are rewritten from stored values only when isNew is true, and a field
            // sealed on either side is skipped with a warning.
            if (isNew)
            {
                foreach (T fieldNextMatchInternalName in matchFields)
                {
                    var tempField = dicFieldInServer[fieldNextMatchInternalName];
                    var fieldInDb = dicFieldInDb[fieldNextMatchInternalName];
                    if (fieldInDb.Sealed)
                    {
                        LogFactory.LogInstance.WriteWarning(string.Format("Field [{0}] in List [{1}] of Web [{2}] is sealed in db, can't update.", fieldInDb.InternalName, ParentListInServer.Title, currentWeb.Url));
                        continue;
                    }
                    if (tempField.Sealed)
                    {
                        LogFactory.LogInstance.WriteWarning(string.Format("Field [{0}] in List [{1}] of Web [{2}] is sealed in server, can't update.", fieldInDb.InternalName, ParentListInServer.Title, currentWeb.Url));
                        continue;
                    }
                    // Fields whose stored id is in newFields get only the default-value pass, not
                    // the full property copy.
                    if (newFields.Contains(fieldInDb.Id))
                    {
                        LogFactory.LogInstance.WriteWarning(string.Format("Field [{0}] is created in content type, not need update.", fieldInDb.InternalName, ParentListInServer.Title, currentWeb.Url));
                        ListServiceNetWork.UpdateFieldOfList(tempField, f=>SetFieldValidationFormulaNull(f, fieldInDb));
                        continue;
                    }
                    // Two separate updates run in this order. The first copies the stored
                    // properties, including SchemaXml, and the second then clears the validation
                    // formula, the validation message and Required, so those clears win over
                    // anything the schema copy set.
                    ListServiceNetWork.UpdateFieldOfList(tempField, f => SetFieldProperties(f, fieldInDb, ParentListInServer));
                    ListServiceNetWork.UpdateFieldOfList(tempField, f => SetFieldPropertiesWithoutRequired(f, fieldInDb, ParentListInServer));
                }
            }
            _internalName2Field = dicRetFields;
            return dicRetFields;
        }
        /// <summary>
        /// For every field type except Note, asks FieldChangedProperties.SetFieldDefaultValue to
        /// apply the stored default. When it reports a change and supplies the changed properties,
        /// they are kept for RestoreListFieldsValidation. Returns false for Note fields.
        /// </summary>
        private bool SetFieldValidationFormulaNull(Field f, ArcField fieldInDb)
        {
            var ret = false;

            if (f.FieldTypeKind != FieldType.Note)
            {
                FieldChangedProperties fieldChangedProperties=null;
                ret |= FieldChangedProperties.SetFieldDefaultValue(f, fieldInDb, out fieldChangedProperties);
                if (ret)
                {
                    if (fieldChangedProperties != null)
                    {
                        _afterUpdateFields[fieldInDb.InternalName] = fieldChangedProperties;
                    }
                }
            }
            return ret;
        }
        private bool SetFieldPropertiesWithoutRequired(Field f, ArcField fieldInDb, List newList)
        {
            bool isUpdated = false;

            // The target is null if the server value is null and empty otherwise, so a null
            // formula stays null while a formula such as "=[Qty]>0" becomes an empty string. The
            // message is handled the same way.
            string validationFormula = f.ValidationFormula == null ? null : string.Empty;
            string validationMessage = f.ValidationMessage == null ? null : string.Empty;

            isUpdated |= CompareUtil.Compare(f.ValidationFormula, validationFormula, () => { f.ValidationFormula = validationFormula; });
            isUpdated |= CompareUtil.Compare(f.ValidationMessage, validationMessage, () => { f.ValidationMessage = validationMessage; });
            // Required is forced to false here, whatever the stored field says.
            isUpdated |= CompareUtil.Compare(f.Required, false, () => { f.Required = false; });
            return isUpdated;
        }
        
        /// <summary>
        /// Copies stored properties onto the server field. Each CompareUtil.Compare call gets the
        /// server value, the stored value and the assignment that copies it. The results are OR-ed
        /// with |=, which evaluates every call even after one returns true, so all properties are
        /// handled. Returns whether any call reported a change.
        /// </summary>
        private bool SetFieldProperties(Field f, ArcField fieldInDb, List newList)
        {
            bool isUpdated = false;
            isUpdated |= CompareUtil.Compare(f.Indexed, fieldInDb.Indexed, () => { f.Indexed = fieldInDb.Indexed; });
            isUpdated |= CompareUtil.Compare(f.JSLink, fieldInDb.JSLink, () => { f.JSLink = fieldInDb.JSLink; });
            isUpdated |= CompareUtil.Compare(f.ReadOnlyField, fieldInDb.ReadOnlyField, () => { f.ReadOnlyField = fieldInDb.ReadOnlyField; });
            isUpdated |= CompareUtil.Compare(f.SchemaXml, fieldInDb.SchemaXml, () => { f.SchemaXml = fieldInDb.SchemaXml; });
            isUpdated |= CompareUtil.Compare(f.StaticName, fieldInDb.StaticName, () => { f.StaticName = fieldInDb.StaticName; });
            isUpdated |= CompareUtil.Compare(f.Title, fieldInDb.Title, () => { f.Title = fieldInDb.Title; });
            // The stored kind is an int, so the server enum is cast for the comparison and the
            // stored value is cast back when assigning.
            isUpdated |= CompareUtil.Compare((int)f.FieldTypeKind, fieldInDb.FieldTypeKind, () => { f.FieldTypeKind = (FieldType)fieldInDb.FieldTypeKind; });
            isUpdated |= CompareUtil.Compare(f.TypeAsString, fieldInDb.TypeAsString, () => { f.TypeAsString = fieldInDb.TypeAsString; });
            isUpdated |= CompareUtil.Compare(f.Hidden, fieldInDb.Hidden, () => { f.Hidden = fieldInDb.Hidden; });

            isUpdated |= CompareUtil.Compare(f.Group, fieldInDb.Group, () => { f.Group = fieldInDb.Group; });
            // The default-value pass also runs inside this full copy, so changes captured here are
            // replayed later as well.
            isUpdated |= SetFieldValidationFormulaNull(f, fieldInDb);
            isUpdated |= CompareUtil.Compare(f.Description, fieldInDb.Description, () => { f.Description = fieldInDb.Description; });
            isUpdated |= CompareUtil.Compare(f.Direction, fieldInDb.Direction, () => { f.Direction = fieldInDb.Direction; });
            
            isUpdated |= CompareUtil.Compare(f.EnforceUniqueValues, fieldInDb.EnforceUniqueValues, () => { f.EnforceUniqueValues = fieldInDb.EnforceUniqueValues; });
            // These properties are skipped when the configuration sets SharePointLocalServer.
            if (!Exchange.Util.Setting.CloudConfig.Instance.SharePointLocalServer)
            {
                isUpdated |= CompareUtil.Compare(f.NoCrawl, fieldInDb.NoCrawl, () => { f.NoCrawl = fieldInDb.NoCrawl; });
                isUpdated |= CompareUtil.Compare(f.PinnedToFiltersPane, fieldInDb.PinnedToFiltersPane, () => { f.PinnedToFiltersPane = fieldInDb.PinnedToFiltersPane; });
                isUpdated |= CompareUtil.Compare((int)f.ShowInFiltersPane, fieldInDb.ShowInFiltersPane, () => { f.ShowInFiltersPane = (ShowInFiltersPaneStatus)fieldInDb.ShowInFiltersPane; });
                isUpdated |= CompareUtil.Compare(f.ClientSideComponentProperties, fieldInDb.ClientSideComponentProperties, () => { f.ClientSideComponentProperties = fieldInDb.ClientSideComponentProperties; });
                isUpdated |= CompareUtil.Compare(f.CustomFormatter, fieldInDb.CustomFormatter, () => { f.CustomFormatter = fieldInDb.CustomFormatter; });
                isUpdated |= CompareUtil.Compare(f.DefaultFormula, fieldInDb.DefaultFormula, () => { f.DefaultFormula = fieldInDb.DefaultFormula; });
                isUpdated |= CompareUtil.Compare(f.ClientSideComponentId, fieldInDb.ClientSideComponentId, () => { f.ClientSideComponentId = fieldInDb.ClientSideComponentId; });
            }
            return isUpdated;
        }
    }
}
