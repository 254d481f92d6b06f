/*
 * Turns SharePoint client objects (sites, content types, fields, views, folders, groups, users,
 * role assignments, list templates, role definitions and list items) into wrapper objects behind
 * the Arc interfaces. Each overload wraps every input element and returns a filled list. List
 * items get more work: their raw field values are matched against the list's fields by key, turned
 * into ValuesOfField entries by a ValueParser chosen from each field's kind, and stored as one
 * JSON string. Their FileRef and FileDirRef values are copied out as plain strings.
 */
using System.Collections.Generic;
using System.Linq;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Network.Model;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;

namespace Pellara.Office365.SharePoint.Network
{
    internal partial class DataConvertToArc
    {
        public IArcSite Convert(Site site)
        {
            return new ArcSiteWithClientObject(site);
        }

        public IEnumerable<IArcContentType> Convert(IEnumerable<ContentType> contentTypes)
        {
            // ToList runs the Select once, here, so callers enumerate these same wrapper instances
            // and do not build new ones on each pass.
            return contentTypes.Select(m => new ArcContentTypeWithClientObject(m)).ToList<IArcContentType>();
        }

        public IEnumerable<IArcField> Convert(IEnumerable<Field> fields)
        {
            return fields.Select(m => new ArcFieldWithClientObject(m)).ToList<IArcField>();
        }

        public IEnumerable<IArcView> Convert(IEnumerable<View> views)
        {
            return views.Select(m => new ArcViewWithClientObject(m)).ToList<IArcView>();
        }

        public IEnumerable<IArcFolder> Convert(IEnumerable<Folder> folders)
        {
            return folders.Select(m => new ArcFolderWithClientObject(m)).ToList<IArcFolder>();
        }

        public IEnumerable<IArcGroup> Convert(IEnumerable<Group> groups)
        {
            return groups.Select(m => new ArcGroupWithClientObject(m)).ToList<IArcGroup>();
        }

        public IEnumerable<IArcUser> Convert(IEnumerable<User> users)
        {
            return users.Select(m => new ArcUserWithClientObject(m)).ToList<IArcUser>();
        }

        public IEnumerable<IArcRoleAssignments> Convert(IEnumerable<RoleAssignment> roleAssignments)
        {
            return roleAssignments.Select(m => new ArcRoleAssignmentsWithClientObject(m)).ToList<IArcRoleAssignments>();
        }

        public IEnumerable<IArcListTemplate> Convert(IEnumerable<ListTemplate> listTemplates)
        {
            return listTemplates.Select(m => new ArcListTemplateWithClientObject(m)).ToList<IArcListTemplate>();
        }

        public IEnumerable<IArcWebRoleDefinition> Convert(IArcWeb web, IEnumerable<RoleDefinition> roleDefinitions)
        {
            // The web's Id is read once for each role definition, so an empty sequence never
            // touches the web.
            return roleDefinitions.Select(m => new ArcWebRoleDefinitionWithClientObject(web.Id, m)).ToList<IArcWebRoleDefinition>();
        }

        /// <summary>
        /// The keys of the fields dictionary must match the keys of each item's FieldValues; any
        /// value whose key is missing is logged and dropped.
        /// </summary>
        public IEnumerable<IArcListItem> Convert(IEnumerable<ListItem> listItems, Dictionary<string, Field> fields)
        {
            var rlt = new List<IArcListItem>();
            foreach (var item in listItems)
            {
                var values = item.FieldValues;
                var converted = new ArcListItemWithClientObject(item)
                {
                    FieldValues = GetFieldValues(values, fields),
                    RelativeUrl = GetStringValue(values, "FileRef"),
                    RelativeDirUrl = GetStringValue(values, "FileDirRef")
                };
                rlt.Add(converted);
            }
            return rlt;
        }

        /// <summary>
        /// The values of the fields of the list as the JSON of a ValuesOfField list; values that are null
        /// and values of no field of the list are left out.
        /// </summary>
        private static string GetFieldValues(Dictionary<string, object> values, Dictionary<string, Field> fields)
        {
            // The raw value count is an upper bound on what is kept, since unmatched and null
            // values are skipped.
            var valuesOfFields = new List<ValuesOfField>(values.Count);
            foreach (var pair in values)
            {
                Field field;
                if (!fields.TryGetValue(pair.Key, out field))
                {
                    LogFactory.LogInstance.WriteWarning(string.Format("The value of [{0}] is of no field of the list, it is not kept.", pair.Key));
                    continue;
                }
                // The parser is picked by the field's kind and is given the key, the raw value and
                // the field itself.
                var value = ValueParser.GetInstance(field.FieldTypeKind).SerializeValue(pair.Key, pair.Value, field);
                // Both a null result and a ValuesOfField that reports IsNull are skipped.
                if (value != null && !value.IsNull)
                {
                    valuesOfFields.Add(value);
                }
            }
            // An item with no kept values is stored as an empty JSON array, "[]", not as null.
            return JsonConvert.SerializeObject(valuesOfFields);
        }

        private static string GetStringValue(Dictionary<string, object> values, string key)
        {
            object value;
            // A missing key and a null value both give null; otherwise the value's ToString result
            // is returned.
            return values.TryGetValue(key, out value) && value != null ? value.ToString() : null;
        }
    }
}
