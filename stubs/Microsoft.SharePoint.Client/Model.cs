// Stand-in for SharePoint Online's lists as the client object model sees them: urls of lists, folders, files and
// attachments, the built-in columns, content types and views every list has, and field values typed as CSOM types
// them (DateTime, FieldLookupValue, FieldUserValue, double, bool, string[] ...), read from and written to the
// values of the stand-in tenant's files (see Store.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.SharePoint.Client.Taxonomy;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client.StandIn
{
    internal static class Model
    {
        // ---------------------------------------------------------------- urls

        public static string ListRootUrl(WebData web, ListData list)
        {
            return UrlUtil.Combine(web.ServerRelativeUrl, list.Url);
        }

        public static string FolderUrl(WebData web, ListData list, string folder)
        {
            return string.IsNullOrEmpty(folder) ? ListRootUrl(web, list) : UrlUtil.Combine(ListRootUrl(web, list), folder);
        }

        public static string LeafName(ItemData item)
        {
            return item.IsFile || item.IsFolder ? item.Name : item.Id + "_.000";
        }

        public static string ItemUrl(WebData web, ListData list, ItemData item)
        {
            return UrlUtil.Combine(FolderUrl(web, list, item.Folder), LeafName(item));
        }

        /// <summary>The folder path of a folder item under the list's root folder.</summary>
        public static string FolderPath(ItemData folderItem)
        {
            return string.IsNullOrEmpty(folderItem.Folder) ? folderItem.Name : folderItem.Folder + "/" + folderItem.Name;
        }

        public static string AttachmentFolderUrl(WebData web, ListData list, ItemData item)
        {
            return ListRootUrl(web, list) + "/Attachments/" + item.Id;
        }

        public static IEnumerable<ItemData> LiveItems(ListData list)
        {
            return list.Items.Where(i => !i.IsDeleted);
        }

        public static IEnumerable<ListData> LiveLists(WebData web)
        {
            return web.Lists.Where(l => !l.IsDeleted);
        }

        public static bool IsLibrary(ListData list)
        {
            return BaseTypeOf(list.BaseTemplate) == BaseType.DocumentLibrary;
        }

        public static BaseType BaseTypeOf(int template)
        {
            switch (template)
            {
                case 101: case 109: case 110: case 111: case 112: case 113: case 114: case 115: case 116: case 119:
                case 121: case 122: case 123: case 130: case 175: case 700: case 851: case 1302: case 10102:
                    return BaseType.DocumentLibrary;
                case 102:
                    return BaseType.Survey;
                case 108:
                    return BaseType.DiscussionBoard;
                case 1100:
                    return BaseType.Issue;
                default:
                    return BaseType.GenericList;
            }
        }

        /// <summary>What a server-relative url names: a FolderNode, a FileNode (a file or an attachment), a
        /// VersionNode (_vti_history/{id}/...) or null.</summary>
        public static object ResolveUrl(SiteStore store, string serverRelativeUrl)
        {
            if (string.IsNullOrEmpty(serverRelativeUrl)) return null;
            string url = serverRelativeUrl;
            Uri absolute;
            if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(url, UriKind.Absolute, out absolute)) url = Uri.UnescapeDataString(absolute.AbsolutePath);
            url = "/" + url.Trim().Trim('/');
            lock (store.Sync)
            {
                var web = store.FindWebContaining(url);
                if (web == null) return null;
                string rest = url.Substring(web.ServerRelativeUrl.TrimEnd('/').Length).Trim('/');
                if (rest.Length == 0) return new FolderNode(web, null, null);
                if (rest.StartsWith("_vti_history/", StringComparison.OrdinalIgnoreCase))
                {
                    var parts = rest.Split(new[] { '/' }, 3);
                    int versionId;
                    if (parts.Length < 3 || !int.TryParse(parts[1], out versionId)) return null;
                    var file = ResolveUrl(store, UrlUtil.Combine(web.ServerRelativeUrl, parts[2])) as FileNode;
                    if (file == null || file.Attachment != null) return null;
                    var version = file.Item.File.Versions.FirstOrDefault(v => v.VersionId == versionId);
                    if (version == null && SiteStore.VersionId(file.Item.File.UiVersionLabel) == versionId) return file;
                    return version == null ? null : new VersionNode { File = file, Version = version };
                }
                foreach (var list in LiveLists(web).OrderByDescending(l => l.Url.Length))
                {
                    string root = list.Url.Trim('/');
                    if (string.Equals(rest, root, StringComparison.OrdinalIgnoreCase)) return new FolderNode(web, list, null);
                    if (!rest.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase)) continue;
                    string sub = rest.Substring(root.Length + 1);
                    if (!IsLibrary(list) && sub.StartsWith("Attachments/", StringComparison.OrdinalIgnoreCase))
                    {
                        var parts = sub.Split(new[] { '/' }, 3);
                        int itemId;
                        if (parts.Length == 3 && int.TryParse(parts[1], out itemId))
                        {
                            var owner = LiveItems(list).FirstOrDefault(i => i.Id == itemId);
                            var attachment = owner == null ? null : owner.Attachments.FirstOrDefault(a => string.Equals(a.FileName, parts[2], StringComparison.OrdinalIgnoreCase));
                            if (attachment != null) return new FileNode(web, list, owner, attachment);
                        }
                        return null;
                    }
                    int slash = sub.LastIndexOf('/');
                    string folder = slash < 0 ? "" : sub.Substring(0, slash);
                    string leaf = slash < 0 ? sub : sub.Substring(slash + 1);
                    var item = LiveItems(list).FirstOrDefault(i => (i.IsFile || i.IsFolder) && string.Equals(i.Folder, folder, StringComparison.OrdinalIgnoreCase) && string.Equals(i.Name, leaf, StringComparison.OrdinalIgnoreCase));
                    if (item == null) return null;
                    return item.IsFolder ? (object)new FolderNode(web, list, item) : new FileNode(web, list, item, null);
                }
                return null;
            }
        }

        // ---------------------------------------------------------------- built-in columns, content types, views

        static FieldData BuiltIn(ListData list, string internalName, string title, string type, bool hidden = false, bool readOnly = false, string typeAsString = null)
        {
            return new FieldData
            {
                Id = StandInRoot.NameGuid("builtin:" + internalName),
                InternalName = internalName,
                Title = title,
                Type = type,
                TypeAsString = typeAsString,
                Hidden = hidden,
                ReadOnly = readOnly,
                Group = "_Hidden",
                Created = list.Created,
                Modified = list.Created,
                BuiltIn = true,
            };
        }

        /// <summary>The list's fields: those of the file, then the built-in columns it does not name.</summary>
        public static List<FieldData> Fields(ListData list, bool includeDeleted = false)
        {
            var result = list.Fields.Where(f => includeDeleted || !f.IsDeleted).ToList();
            var names = new HashSet<string>(result.Select(f => f.InternalName), StringComparer.OrdinalIgnoreCase);
            bool library = IsLibrary(list);
            var builtIns = new List<FieldData>
            {
                BuiltIn(list, "ID", "ID", "Counter", readOnly: true),
                BuiltIn(list, "Title", "Title", "Text"),
                BuiltIn(list, "ContentTypeId", "Content Type ID", "ContentTypeId", hidden: true, readOnly: true),
                BuiltIn(list, "ContentType", "Content Type", "Computed"),
                BuiltIn(list, "Created", "Created", "DateTime", readOnly: true),
                BuiltIn(list, "Modified", "Modified", "DateTime", readOnly: true),
                BuiltIn(list, "Author", "Created By", "User", readOnly: true),
                BuiltIn(list, "Editor", "Modified By", "User", readOnly: true),
                BuiltIn(list, "FileRef", "URL Path", "Lookup", hidden: true, readOnly: true),
                BuiltIn(list, "FileDirRef", "Path", "Lookup", hidden: true, readOnly: true),
                BuiltIn(list, "FileLeafRef", "Name", "File", hidden: !library),
                BuiltIn(list, "FSObjType", "Item Type", "Lookup", hidden: true, readOnly: true),
                BuiltIn(list, "UniqueId", "Unique Id", "Lookup", hidden: true, readOnly: true),
                BuiltIn(list, "GUID", "GUID", "Guid", hidden: true, readOnly: true),
                BuiltIn(list, "_UIVersionString", "Version", "Text", readOnly: true),
                BuiltIn(list, "LinkTitle", "Title", "Computed", readOnly: true),
            };
            if (!library) builtIns.Add(BuiltIn(list, "Attachments", "Attachments", "Attachments"));
            else builtIns.Add(BuiltIn(list, "File_x0020_Size", "File Size", "Lookup", hidden: true, readOnly: true));
            foreach (var f in builtIns) if (!names.Contains(f.InternalName)) result.Add(f);
            return result;
        }

        public static FieldData FindField(ListData list, string internalNameOrTitle)
        {
            var fields = Fields(list);
            return fields.FirstOrDefault(f => string.Equals(f.InternalName, internalNameOrTitle, StringComparison.OrdinalIgnoreCase))
                ?? fields.FirstOrDefault(f => string.Equals(f.Title, internalNameOrTitle, StringComparison.OrdinalIgnoreCase));
        }

        public static string DefaultItemContentTypeId(ListData list)
        {
            var contentTypes = ContentTypes(list);
            var first = contentTypes.FirstOrDefault(c => !c.Id.StartsWith("0x0120", StringComparison.OrdinalIgnoreCase)) ?? contentTypes.FirstOrDefault();
            return first == null ? (IsLibrary(list) ? "0x0101" : "0x01") : first.Id;
        }

        public static string FolderContentTypeId(ListData list)
        {
            var ct = ContentTypes(list).FirstOrDefault(c => c.Id.StartsWith("0x0120", StringComparison.OrdinalIgnoreCase));
            return ct == null ? "0x0120" : ct.Id;
        }

        public static List<ContentTypeData> ContentTypes(ListData list)
        {
            if (list.ContentTypes.Count > 0) return list.ContentTypes;
            string suffix = "00" + list.Id.ToString("N").ToUpperInvariant();
            var title = new FieldLinkData { Id = StandInRoot.NameGuid("builtin:Title"), Name = "Title" };
            if (IsLibrary(list))
                return new List<ContentTypeData>
                {
                    new ContentTypeData { Id = "0x0101" + suffix, Name = "Document", Group = "Document Content Types", FieldLinks = new List<FieldLinkData> { new FieldLinkData { Id = StandInRoot.NameGuid("builtin:FileLeafRef"), Name = "FileLeafRef", Required = true }, title } },
                    new ContentTypeData { Id = "0x0120" + suffix, Name = "Folder", Group = "Folder Content Types", FieldLinks = new List<FieldLinkData> { new FieldLinkData { Id = StandInRoot.NameGuid("builtin:FileLeafRef"), Name = "FileLeafRef", Required = true } } },
                };
            var links = new List<FieldLinkData> { title };
            links.AddRange(list.Fields.Where(f => !f.IsDeleted && !f.Hidden && !f.BuiltIn).Select(f => new FieldLinkData { Id = f.Id, Name = f.InternalName, Required = f.Required }));
            return new List<ContentTypeData>
            {
                new ContentTypeData { Id = "0x0100" + suffix, Name = "Item", Group = "List Content Types", FieldLinks = links },
                new ContentTypeData { Id = "0x0120" + suffix, Name = "Folder", Group = "Folder Content Types", FieldLinks = new List<FieldLinkData>() },
            };
        }

        public static List<ViewData> Views(ListData list)
        {
            var live = list.Views.Where(v => !v.IsDeleted).ToList();
            if (list.Views.Count > 0) return live;
            bool library = IsLibrary(list);
            var fields = new List<string> { library ? "DocIcon" : "LinkTitle" };
            if (library) fields.Add("LinkFilename");
            fields.AddRange(list.Fields.Where(f => !f.IsDeleted && !f.Hidden && !f.BuiltIn).Select(f => f.InternalName));
            fields.Add("Modified");
            fields.Add("Editor");
            return new List<ViewData>
            {
                new ViewData
                {
                    Id = StandInRoot.NameGuid("view:" + list.Id + ":default"),
                    Title = library ? "All Documents" : "All Items",
                    DefaultView = true,
                    ViewFields = fields,
                    ViewQuery = "<OrderBy><FieldRef Name=\"ID\" /></OrderBy>",
                    RowLimit = 30,
                    Paged = true,
                    ViewType = "HTML",
                    Created = list.Created,
                    Modified = list.Created,
                },
            };
        }

        /// <summary>The list's views as the file stores them: the generated "All Items" view is stored before a view is
        /// changed, added or deleted.</summary>
        public static List<ViewData> StoredViews(ListData list)
        {
            if (list.Views.Count == 0) list.Views.AddRange(Views(list));
            return list.Views;
        }

        /// <summary>The list's content types as the file stores them: the generated ones are stored before one is changed.</summary>
        public static List<ContentTypeData> StoredContentTypes(ListData list)
        {
            if (list.ContentTypes.Count == 0) list.ContentTypes.AddRange(ContentTypes(list));
            return list.ContentTypes;
        }

        /// <summary>The stored field of a list field (a built-in column is stored once it is changed).</summary>
        public static FieldData StoredField(ListData list, FieldData field)
        {
            var stored = list.Fields.FirstOrDefault(f => f.Id == field.Id);
            if (stored != null) return stored;
            list.Fields.Add(field);
            return field;
        }

        /// <summary>The service's name of a list in its REST entities: the root folder's name, encoded, with "List" for lists.</summary>
        public static string EntityTypeName(ListData list)
        {
            string url = list.Url.TrimEnd('/');
            string name = url.Substring(url.LastIndexOf('/') + 1);
            var sb = new System.Text.StringBuilder();
            foreach (char c in name)
            {
                if (char.IsLetterOrDigit(c) || c == '_') sb.Append(c);
                else sb.Append("_x").Append(((int)c).ToString("x4")).Append('_');
            }
            return IsLibrary(list) ? sb.ToString() : sb + "List";
        }

        /// <summary>The feature id of a list template (the same for the list and the web's ListTemplate).</summary>
        public static Guid TemplateFeatureId(int template)
        {
            return StandInRoot.NameGuid("listtemplate:" + template);
        }

        /// <summary>The url a new list gets in its web: its title without the characters urls cannot hold ("Lists/" before
        /// it for lists), made unique with a number.</summary>
        public static string NewListUrl(WebData web, string title, int template)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in title ?? "")
                if ("~\"#%&*:<>?/\\{|}.".IndexOf(c) < 0) sb.Append(c);
            string name = sb.ToString().Trim();
            if (name.Length == 0) name = "List";
            string prefix = BaseTypeOf(template) == BaseType.DocumentLibrary ? "" : "Lists/";
            string url = prefix + name;
            for (int n = 1; LiveLists(web).Any(l => string.Equals(l.Url.Trim('/'), url, StringComparison.OrdinalIgnoreCase)); n++) url = prefix + name + n;
            return url;
        }

        /// <summary>The view type name a view stores (HTML, GRID, CALENDAR ...) for a ViewType.</summary>
        public static string ViewTypeName(ViewType type)
        {
            if ((type & ViewType.Calendar) == ViewType.Calendar) return "CALENDAR";
            if ((type & ViewType.Gantt) == ViewType.Gantt) return "GANTT";
            if ((type & ViewType.Chart) == ViewType.Chart) return "CHART";
            if ((type & ViewType.Grid) == ViewType.Grid) return "GRID";
            if (type == ViewType.Recurrence) return "RECURRENCE";
            return "HTML";
        }

        public static string ViewUrl(WebData web, ListData list, ViewData view)
        {
            string root = ListRootUrl(web, list);
            string page = (view.Title ?? "View").Replace(" ", "") + ".aspx";
            return IsLibrary(list) ? root + "/Forms/" + page : root + "/" + page;
        }

        // ---------------------------------------------------------------- field types

        public static FieldType FieldTypeOf(FieldData field)
        {
            FieldType t;
            if (field.Type != null && Enum.TryParse(field.Type, true, out t)) return t;
            switch ((field.Type ?? "").ToLowerInvariant())
            {
                case "lookupmulti": return FieldType.Lookup;
                case "usermulti": return FieldType.User;
                case "taxonomyfieldtype":
                case "taxonomyfieldtypemulti": return FieldType.Invalid;
                default: return FieldType.Text;
            }
        }

        public static bool IsMulti(FieldData field)
        {
            string s = TypeAsStringOf(field);
            return field.AllowMultipleValues || s == "LookupMulti" || s == "UserMulti" || s == "TaxonomyFieldTypeMulti";
        }

        public static string TypeAsStringOf(FieldData field)
        {
            if (!string.IsNullOrEmpty(field.TypeAsString)) return field.TypeAsString;
            if (field.Type != null && (field.Type.Equals("LookupMulti", StringComparison.OrdinalIgnoreCase) || field.Type.Equals("UserMulti", StringComparison.OrdinalIgnoreCase)
                || field.Type.StartsWith("Taxonomy", StringComparison.OrdinalIgnoreCase)))
                return field.Type;
            var t = FieldTypeOf(field);
            if (t == FieldType.Lookup && field.AllowMultipleValues) return "LookupMulti";
            if (t == FieldType.User && field.AllowMultipleValues) return "UserMulti";
            return t.ToString();
        }

        public static FieldType OutputTypeOf(FieldData field)
        {
            FieldType t;
            if (field.OutputType != null && Enum.TryParse(field.OutputType, true, out t)) return t;
            return FieldType.Text;
        }

        // ---------------------------------------------------------------- field values

        /// <summary>The item's field values, typed as CSOM gives them (the built-in columns computed).</summary>
        public static Dictionary<string, object> FieldValues(SiteStore store, WebData web, ListData list, ItemData item)
        {
            var result = new Dictionary<string, object>();
            foreach (var field in Fields(list))
            {
                if (FieldTypeOf(field) == FieldType.Computed && field.BuiltIn) continue;
                result[field.InternalName] = Value(store, web, list, item, field);
            }
            foreach (var pair in item.Values)
            {
                if (!result.ContainsKey(pair.Key)) result[pair.Key] = Plain(pair.Value);
            }
            return result;
        }

        public static object Value(SiteStore store, WebData web, ListData list, ItemData item, FieldData field)
        {
            switch (field.InternalName)
            {
                case "ID": return item.Id;
                case "ContentTypeId": return new ContentTypeId(item.ContentTypeId ?? (item.IsFolder ? FolderContentTypeId(list) : DefaultItemContentTypeId(list)));
                case "Created": return Utc(item.Created);
                case "Modified": return Utc(item.Modified);
                case "Author": return UserValue(store, item.Author);
                case "Editor": return UserValue(store, item.Editor);
                case "FileRef": return ItemUrl(web, list, item);
                case "FileDirRef": return FolderUrl(web, list, item.Folder);
                case "FileLeafRef": return LeafName(item);
                case "FSObjType": return item.IsFolder ? "1" : "0";
                case "UniqueId": return item.UniqueId;
                case "GUID": return StandInRoot.NameGuid("guid:" + item.UniqueId);
                case "_UIVersionString": return item.File != null ? item.File.UiVersionLabel : "1.0";
                case "Attachments": return item.Attachments.Count > 0;
                case "File_x0020_Size": return item.File != null ? store.ContentLength(item.File).ToString(CultureInfo.InvariantCulture) : null;
            }
            JToken token;
            if (!item.Values.TryGetValue(field.InternalName, out token)) return null;
            return Typed(store, web, list, field, token);
        }

        static DateTime Utc(DateTime? t)
        {
            return DateTime.SpecifyKind(t ?? DateTime.MinValue, DateTimeKind.Utc);
        }

        public static object Typed(SiteStore store, WebData web, ListData list, FieldData field, JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            var type = FieldTypeOf(field);
            bool multi = IsMulti(field);
            switch (type)
            {
                case FieldType.Integer:
                case FieldType.Counter:
                case FieldType.ModStat:
                case FieldType.WorkflowStatus:
                    return token.Value<int>();
                case FieldType.Number:
                case FieldType.Currency:
                    return token.Value<double>();
                case FieldType.DateTime:
                    return ParseTime(token);
                case FieldType.Boolean:
                case FieldType.AllDayEvent:
                case FieldType.Recurrence:
                case FieldType.CrossProjectLink:
                case FieldType.Attachments:
                    return token.Type == JTokenType.Boolean ? token.Value<bool>() : Convert.ToBoolean(token.ToString(), CultureInfo.InvariantCulture);
                case FieldType.Lookup:
                    if (multi) return Elements(token).Select(t => LookupValue(store, web, field, t)).Where(v => v != null).ToArray();
                    if (token.Type == JTokenType.String && !field.BuiltIn && field.LookupList == null) return token.ToString();
                    return LookupValue(store, web, field, token);
                case FieldType.User:
                    if (multi) return Elements(token).Select(t => UserValue(store, t)).Where(v => v != null).ToArray();
                    return UserValue(store, token);
                case FieldType.MultiChoice:
                    return Elements(token).Select(t => t.ToString()).ToArray();
                case FieldType.URL:
                    if (token.Type == JTokenType.String) return new FieldUrlValue { Url = token.ToString(), Description = token.ToString() };
                    return new FieldUrlValue { Url = (string)token["url"], Description = (string)token["description"] };
                case FieldType.Geolocation:
                    return new FieldGeolocationValue
                    {
                        Latitude = (double?)token["latitude"] ?? 0,
                        Longitude = (double?)token["longitude"] ?? 0,
                        Altitude = (double?)token["altitude"] ?? 0,
                        Measure = (double?)token["measure"] ?? 0,
                    };
                case FieldType.Guid:
                    return new Guid(token.ToString());
                case FieldType.ContentTypeId:
                    return new ContentTypeId(token.ToString());
                case FieldType.GridChoice:
                    return Elements(token).Select(t => new FieldRatingScaleQuestionAnswer { Question = (string)t["question"], Answer = (int?)t["answer"] ?? 0 }).ToArray();
                case FieldType.Calculated:
                    switch (OutputTypeOf(field))
                    {
                        case FieldType.Number:
                        case FieldType.Currency:
                            return token.Value<double>();
                        case FieldType.DateTime:
                            return ParseTime(token);
                        case FieldType.Boolean:
                            return token.Value<bool>();
                        default:
                            return token.ToString();
                    }
                case FieldType.Invalid:
                    string s = TypeAsStringOf(field);
                    if (s == "TaxonomyFieldType") return TaxonomyValue(token);
                    if (s == "TaxonomyFieldTypeMulti") return new TaxonomyFieldValueCollection(Elements(token).Select(TaxonomyValue));
                    return Plain(token);
                default:
                    return token.Type == JTokenType.String ? token.ToString() : Plain(token);
            }
        }

        static IEnumerable<JToken> Elements(JToken token)
        {
            return token is JArray ? (IEnumerable<JToken>)token : new[] { token };
        }

        /// <summary>A time as the files store it (a time without a kind is taken as UTC, as CSOM gives times).</summary>
        public static string Iso(DateTime time)
        {
            var utc = time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
            return utc.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFFZ", CultureInfo.InvariantCulture);
        }

        static DateTime ParseTime(JToken token)
        {
            return DateTime.Parse(token.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        static TaxonomyFieldValue TaxonomyValue(JToken token)
        {
            return new TaxonomyFieldValue { Label = (string)token["label"], TermGuid = (string)token["termGuid"], WssId = (int?)token["wssId"] ?? -1 };
        }

        static object Plain(JToken token)
        {
            var v = token as JValue;
            return v != null ? v.Value : (object)token.ToString(Newtonsoft.Json.Formatting.None);
        }

        static FieldLookupValue LookupValue(SiteStore store, WebData web, FieldData field, JToken token)
        {
            int id;
            string value = null;
            if (token.Type == JTokenType.Object)
            {
                id = (int?)token["lookupId"] ?? 0;
                value = (string)token["lookupValue"];
            }
            else id = token.Value<int>();
            if (value == null && field.LookupList.HasValue)
            {
                foreach (var w in store.AllWebs())
                {
                    var target = w.Lists.FirstOrDefault(l => l.Id == field.LookupList.Value);
                    if (target == null) continue;
                    var item = target.Items.FirstOrDefault(i => i.Id == id && !i.IsDeleted);
                    if (item != null)
                    {
                        var lookupField = FindField(target, string.IsNullOrEmpty(field.LookupField) ? "Title" : field.LookupField);
                        object v = lookupField == null ? null : Value(store, w, target, item, lookupField);
                        value = v == null ? null : Convert.ToString(v is FieldLookupValue ? ((FieldLookupValue)v).LookupValue : v, CultureInfo.InvariantCulture);
                    }
                    break;
                }
            }
            return new FieldLookupValue { LookupId = id, LookupValue = value };
        }

        static FieldUserValue UserValue(SiteStore store, JToken token)
        {
            if (token.Type == JTokenType.Object)
                return new FieldUserValue { LookupId = (int?)token["lookupId"] ?? 0, LookupValue = (string)token["lookupValue"], Email = (string)token["email"] };
            if (token.Type == JTokenType.String)
            {
                var byName = store.Data.Users.FirstOrDefault(u => string.Equals(u.Email, token.ToString(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(u.LoginName, token.ToString(), StringComparison.OrdinalIgnoreCase) || u.LoginName.EndsWith("|" + token, StringComparison.OrdinalIgnoreCase));
                if (byName != null) return UserValue(store, byName.Id);
            }
            return UserValue(store, token.Value<int>());
        }

        public static FieldUserValue UserValue(SiteStore store, int id)
        {
            if (id == 0) return null;
            var user = store.FindUser(id);
            if (user != null) return new FieldUserValue { LookupId = id, LookupValue = user.Title, Email = user.Email ?? "" };
            var group = store.Data.Groups.FirstOrDefault(g => g.Id == id);
            if (group != null) return new FieldUserValue { LookupId = id, LookupValue = group.Title, Email = "" };
            return new FieldUserValue { LookupId = id, LookupValue = null, Email = "" };
        }

        /// <summary>A value set on an item, as the file stores it.</summary>
        public static JToken ToJson(object value)
        {
            if (value == null) return JValue.CreateNull();
            var user = value as FieldUserValue;
            if (user != null) return new JValue(user.LookupId);
            var lookup = value as FieldLookupValue;
            if (lookup != null) return new JValue(lookup.LookupId);
            var lookups = value as FieldLookupValue[];
            if (lookups != null) return new JArray(lookups.Select(l => l.LookupId));
            var url = value as FieldUrlValue;
            if (url != null) return new JObject { ["url"] = url.Url, ["description"] = url.Description };
            var geo = value as FieldGeolocationValue;
            if (geo != null) return new JObject { ["latitude"] = geo.Latitude, ["longitude"] = geo.Longitude, ["altitude"] = geo.Altitude, ["measure"] = geo.Measure };
            var tax = value as TaxonomyFieldValue;
            if (tax != null) return new JObject { ["label"] = tax.Label, ["termGuid"] = tax.TermGuid, ["wssId"] = tax.WssId };
            var taxes = value as TaxonomyFieldValueCollection;
            if (taxes != null) return new JArray(taxes.Select(ToJson));
            var answers = value as FieldRatingScaleQuestionAnswer[];
            if (answers != null) return new JArray(answers.Select(a => new JObject { ["question"] = a.Question, ["answer"] = a.Answer }));
            var strings = value as string[];
            if (strings != null) return new JArray(strings);
            if (value is DateTime) return new JValue(Iso((DateTime)value));
            if (value is Guid || value is ContentTypeId) return new JValue(value.ToString());
            var dictionary = value as IDictionary<string, object>;
            if (dictionary != null) return JObject.FromObject(dictionary);
            return new JValue(value);
        }
    }
}
