// Stand-in for SharePoint Online's storage: the stand-in tenant's files that the client object model below reads
// and writes. The stand-in root is O365_STANDIN_ROOT, else the folder `standin` next to the running program.
//
//   <root>/tenant.json          the directory: users with their passwords (read here, never written)
//   <root>/sharepoint/*.json    one file per site collection (read, and written when ExecuteQuery changes something)
//
// A site collection file (camelCase keys; unknown keys are ignored; times are UTC ISO 8601):
// {
//   "id": "guid", "url": "https://contoso.sharepoint.com/sites/Team", "template": "STS#3", "owner": "upn",
//   "created": "time", "deleted": "time (the site is in the tenant's recycle bin)", "changeLogStart": "time",
//   "storageMaximumLevel": 26214400, "storageWarningLevel": 25574400, "compatibilityLevel": 15,
//   "users":  [ { "id": 7, "loginName": "i:0#.f|membership|alice@contoso.onmicrosoft.com", "title": "Alice",
//                 "email": "...", "isSiteAdmin": false, "principalType": "User" } ],
//   "groups": [ { "id": 3, "title": "Team Owners", "ownerTitle": "Team Owners", "description": "...", "members": [ 7 ] } ],
//   "roleDefinitions": [ { "id": 1073741829, "name": "Full Control", "roleTypeKind": "Administrator", "order": 1 } ],
//   "rootWeb": web
// }
// web:  { "id", "title", "description", "serverRelativeUrl": "/sites/Team", "webTemplate": "STS", "configuration": 3,
//         "language": 1033, "created", "modified", "deleted", "properties": { "key": value },
//         "hasUniqueRoleAssignments": true, "roleAssignments": [ { "principalId": 3, "roleDefinitionIds": [ 1073741829 ] } ],
//         "fields": [ field ], "contentTypes": [ contentType ], "lists": [ list ], "webs": [ web ] }
// list: { "id", "title", "description", "url": "Shared Documents" or "Lists/Tasks" (root folder, relative to the web),
//         "baseTemplate": 101, "hidden", "enableAttachments", "enableVersioning", "enableMinorVersions", "enableModeration",
//         "created", "modified", "deleted", "hasUniqueRoleAssignments", "roleAssignments",
//         "fields": [ field ], "views": [ view ], "contentTypes": [ contentType ], "items": [ item ],
//         and the settings List.Update writes (left out: the service's defaults): "forceCheckout", "enableFolderCreation",
//         "contentTypesEnabled", "onQuickLaunch", "direction", "imagePath", "draftVersionVisibility" (a
//         DraftVisibilityType name), "listExperienceOptions" (a ListExperience name), "validationFormula",
//         "validationMessage", "isApplicationList", "parserDisabled", "noCrawl", "multipleDataList",
//         "crawlNonDefaultViews", "enableAssignToEmail", "allowDeletion", "writeSecurity",
//         "defaultContentApprovalWorkflowId", "lastItemModifiedDate", "lastItemUserModifiedDate",
//         "contentTypeOrder": [ "0x0100..." ] (its root folder's), "dataSource": { "name": "value" } (an external list) }
//   The usual built-in columns (ID, Title, Created, Modified, Author, Editor, FileRef, ...), an "Item"/"Document" and a
//   "Folder" content type and an "All Items" view are added when a list does not name them; a built-in column
//   ("builtIn": true), the generated content types and the generated view are written into the list once one is changed.
// field: { "id", "internalName", "title", "type": a FieldType name ("Text", "DateTime", "Lookup", "User", "Number",
//          "Choice", "MultiChoice", "URL", "Calculated", ...), "typeAsString" (default from type; "LookupMulti",
//          "UserMulti", "TaxonomyFieldType" ...), "allowMultipleValues", "lookupList": "list guid", "lookupField": "Title",
//          "choices": [ ... ], "outputType": "Number" (Calculated), "hidden", "readOnly", "required", "indexed",
//          "group", "description", "defaultValue", "formula", "validationFormula", "validationMessage", "staticName",
//          "jsLink", "direction", "enforceUniqueValues", "noCrawl", "pinnedToFiltersPane", "showInFiltersPane" (a
//          ShowInFiltersPaneStatus name), "clientSideComponentProperties", "clientSideComponentId", "customFormatter",
//          "defaultFormula", "builtIn", "created", "modified", "deleted" }
// view:  { "id", "title", "defaultView", "hidden", "personalView", "viewFields": [ "LinkTitle" ], "viewQuery", "rowLimit",
//          "paged", "viewType": "HTML", "scope", "viewProjectedFields", "viewJoins", "viewData", "toolbar", "method",
//          "aggregations", "aggregationsStatus", "formats", "jsLink", "contentTypeId", "mobileView", "mobileDefaultView",
//          "editorModified", "defaultViewForContentType", "includeRootFolder", "tabularView",
//          "created", "modified", "deleted" }
// contentType: { "id": "0x0100...", "name", "group", "description", "hidden", "readOnly", "sealed", "jsLink",
//                "fieldLinks": [ { "id": "field guid", "name": "Title", "required": false, "hidden": false,
//                                  "displayName", "readOnly", "showInDisplayForm" } ] }
// item: { "id": 1, "type": "Item" | "File" | "Folder", "folder": "Plans/2024" (folder path under the list's root folder,
//         "" for the root), "name": "budget.txt" (files and folders), "uniqueId", "contentTypeId", "created", "modified",
//         "deleted", "author": 7, "editor": 7, "values": { "InternalName": value },
//         "file": { "uiVersionLabel": "2.0", "checkInComment", "content" | "contentPath", "versions": [ version ],
//                   "checkedOutBy": 7, "checkedOutFrom": version (the version a check-out started from) },
//         "attachments": [ { "fileName": "notes.txt", "content" | "contentPath", "created" } ],
//         "contentTypeOrder": [ ... ] (a folder's own) }
//   values are typed by their field: text as strings, numbers, booleans, times as ISO strings, lookups and users as the
//   id (or { "lookupId": 1, "lookupValue": "x" }), multi-value lookups/users/choices as arrays, URL as
//   { "url", "description" }, geolocation as { "latitude", "longitude", "altitude", "measure" }, taxonomy as
//   { "label", "termGuid", "wssId" }.
// version: { "label": "1.0", "created", "createdBy": 7, "checkInComment", "content" | "contentPath" }
//   "content" is base64; "contentPath" names a file relative to the sharepoint folder. A file's "versions" are its
//   earlier versions; the item's file content is the current one. Version ids are major * 512 + minor. Content written
//   to a checked-out file replaces its current content; the check-in keeps the version it was checked out from (when the
//   list keeps versions) and makes the next major or minor version. A new file of a list with "forceCheckout" is
//   checked out to its author (version 0.1) until its first check-in.
//
// Change tokens and GetChanges are computed from the created, modified and deleted times: every such time is an
// event (add, update, delete) and a token "1;<scope>;<id>;<ticks>;<n>" names the n-th event of the site, at <ticks>.
// Writes stamp the current time (later than any time in the file); deleted webs, lists, fields, views and items stay
// in the file with their "deleted" time. Content written by uploads is kept inline up to 1 MB, larger content goes
// to <site file name>.files/ beside the site file. Ids left out get stable values made from the urls and names.
//
// Sign-in: a user of tenant.json (enabled, with that password) may open a site when tenant.json marks the user
// "isAdmin" or the site's "users" name the user (login name ending in |<user principal name>); the tenant admin site
// https://<tenant>-admin.sharepoint.com needs a tenant admin. An application's bearer token opens every site of the
// tenant when the sign-in stand-in issued it for the tenant and its SharePoint hosts (TenantDirectory.CheckBearer).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Microsoft.SharePoint.Client.StandIn
{
    internal static class StandInRoot
    {
        public static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("O365_STANDIN_ROOT");
                if (string.IsNullOrEmpty(root)) root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "standin");
                return Path.GetFullPath(root);
            }
        }

        public static string SharePointFolder
        {
            get { return Path.Combine(Root, "sharepoint"); }
        }

        /// <summary>A stable guid made from a name, for the objects the stand-in adds itself (built-in fields ...).</summary>
        public static Guid NameGuid(string name)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name.ToLowerInvariant())));
            }
        }

        /// <summary>A copy of a node of the files (as the files store it).</summary>
        public static T Clone<T>(T node)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(node, JsonSettings), JsonSettings);
        }

        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new StoreContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            DateParseHandling = DateParseHandling.None,
            Formatting = Formatting.Indented,
        };

        class StoreContractResolver : DefaultContractResolver
        {
            public StoreContractResolver()
            {
                NamingStrategy = new CamelCaseNamingStrategy { ProcessDictionaryKeys = false };
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                if (typeof(ICollection).IsAssignableFrom(p.PropertyType) && !typeof(JToken).IsAssignableFrom(p.PropertyType))
                {
                    var provider = p.ValueProvider;
                    p.ShouldSerialize = o => { var c = provider.GetValue(o) as ICollection; return c != null && c.Count > 0; };
                }
                return p;
            }
        }
    }

    // ---------------------------------------------------------------- tenant.json (read only)

    internal class TenantUser
    {
        public string Id { get; set; }
        public string UserPrincipalName { get; set; }
        public string DisplayName { get; set; }
        public string Mail { get; set; }
        public string Password { get; set; }
        public bool IsAdmin { get; set; }
        public bool? Enabled { get; set; }
    }

    internal class TenantData
    {
        public string TenantName { get; set; }
        public string TenantId { get; set; }
        public string SharePointUrl { get; set; }
        public List<TenantUser> Users { get; set; }
    }

    internal static class TenantDirectory
    {
        static readonly object Sync = new object();
        static string _path;
        static DateTime _stamp;
        static TenantData _data;

        public static TenantData Data
        {
            get
            {
                lock (Sync)
                {
                    string path = Path.Combine(StandInRoot.Root, "tenant.json");
                    if (!System.IO.File.Exists(path)) return new TenantData { Users = new List<TenantUser>() };
                    DateTime stamp = System.IO.File.GetLastWriteTimeUtc(path);
                    if (_data == null || _path != path || stamp != _stamp)
                    {
                        _data = JsonConvert.DeserializeObject<TenantData>(System.IO.File.ReadAllText(path), StandInRoot.JsonSettings) ?? new TenantData();
                        if (_data.Users == null) _data.Users = new List<TenantUser>();
                        _path = path;
                        _stamp = stamp;
                    }
                    return _data;
                }
            }
        }

        public static TenantUser FindUser(string userPrincipalName)
        {
            if (string.IsNullOrEmpty(userPrincipalName)) return null;
            return Data.Users.FirstOrDefault(u => string.Equals(u.UserPrincipalName, userPrincipalName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Checks the bearer token of a request to a SharePoint host of the tenant, as SharePoint Online does: issued by the
        /// sign-in stand-in for this tenant and one of its SharePoint hosts, not expired (AccessTokenCheck). No token is a
        /// 403, a refused one a 401 that names the reason.
        /// </summary>
        public static void CheckBearer(string authorization, string url)
        {
            if (authorization == null || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || authorization.Trim().Length <= 7)
                throw ClientRuntimeContext.WebError(HttpStatusCode.Forbidden, "Forbidden");
            string reason = SignInStandIn.AccessTokenCheck.Check(authorization, Data.TenantId, aud => TenantOfHost(aud) != null && TenantOfHost(aud) == TenantOfHost(url));
            if (reason != null) throw ClientRuntimeContext.WebError(HttpStatusCode.Unauthorized, "Unauthorized (" + reason.TrimEnd('.') + ")");
        }

        /// <summary>"contoso" for https://contoso.sharepoint.com, contoso-my... and contoso-admin...; null for another host.</summary>
        static string TenantOfHost(string url)
        {
            Uri uri;
            if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out uri) || !uri.Host.EndsWith(".sharepoint.com", StringComparison.OrdinalIgnoreCase)) return null;
            string name = uri.Host.Split('.')[0].ToLowerInvariant();
            foreach (string suffix in new[] { "-my", "-admin" })
            {
                if (name.EndsWith(suffix)) return name.Substring(0, name.Length - suffix.Length);
            }
            return name;
        }

        /// <summary>The user when the name and password sign in (enabled, password equal), else null.</summary>
        public static TenantUser SignIn(string userPrincipalName, string password)
        {
            var user = FindUser(userPrincipalName);
            if (user == null || user.Enabled == false || user.Password != password) return null;
            return user;
        }
    }

    // ---------------------------------------------------------------- site collection files

    internal abstract class TimedData
    {
        public DateTime? Created { get; set; }
        public DateTime? Modified { get; set; }
        public DateTime? Deleted { get; set; }

        [JsonIgnore]
        public bool IsDeleted { get { return Deleted.HasValue; } }
    }

    internal class SiteData
    {
        public Guid Id { get; set; }
        public string Url { get; set; }
        public string Template { get; set; }
        public string Owner { get; set; }
        public DateTime? Created { get; set; }
        public DateTime? Deleted { get; set; }
        public DateTime? ChangeLogStart { get; set; }
        public long? StorageMaximumLevel { get; set; }
        public long? StorageWarningLevel { get; set; }
        public double? UserCodeMaximumLevel { get; set; }
        public double? UserCodeWarningLevel { get; set; }
        public int? CompatibilityLevel { get; set; }
        public string LockState { get; set; }
        public List<UserData> Users { get; set; }
        public List<GroupData> Groups { get; set; }
        public List<RoleDefinitionData> RoleDefinitions { get; set; }
        public WebData RootWeb { get; set; }
    }

    internal class WebData : TimedData
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string ServerRelativeUrl { get; set; }
        public string WebTemplate { get; set; }
        public int Configuration { get; set; }
        public int? Language { get; set; }
        public string MasterUrl { get; set; }
        public string CustomMasterUrl { get; set; }
        public bool? IsMultilingual { get; set; }
        public Dictionary<string, JToken> Properties { get; set; }
        public bool? HasUniqueRoleAssignments { get; set; }
        public List<RoleAssignmentData> RoleAssignments { get; set; }
        public List<FieldData> Fields { get; set; }
        public List<ContentTypeData> ContentTypes { get; set; }
        public List<ListData> Lists { get; set; }
        public List<WebData> Webs { get; set; }
    }

    internal class ListData : TimedData
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Url { get; set; }
        public int BaseTemplate { get; set; }
        public bool Hidden { get; set; }
        public bool? EnableAttachments { get; set; }
        public bool EnableVersioning { get; set; }
        public bool EnableMinorVersions { get; set; }
        public bool EnableModeration { get; set; }
        public bool? HasUniqueRoleAssignments { get; set; }
        public List<RoleAssignmentData> RoleAssignments { get; set; }
        public List<FieldData> Fields { get; set; }
        public List<ViewData> Views { get; set; }
        public List<ContentTypeData> ContentTypes { get; set; }
        public List<ItemData> Items { get; set; }

        // Settings written by List.Update (left out: the service's defaults).
        public bool? ForceCheckout { get; set; }
        public bool? EnableFolderCreation { get; set; }
        public bool? ContentTypesEnabled { get; set; }
        public bool? OnQuickLaunch { get; set; }
        public string Direction { get; set; }
        public string ImagePath { get; set; }
        public string DraftVersionVisibility { get; set; }
        public string ListExperienceOptions { get; set; }
        public string ValidationFormula { get; set; }
        public string ValidationMessage { get; set; }
        public bool? IsApplicationList { get; set; }
        public bool? ParserDisabled { get; set; }
        public bool? NoCrawl { get; set; }
        public bool? MultipleDataList { get; set; }
        public bool? CrawlNonDefaultViews { get; set; }
        public bool? EnableAssignToEmail { get; set; }
        public bool? AllowDeletion { get; set; }
        public int? WriteSecurity { get; set; }
        public Guid? DefaultContentApprovalWorkflowId { get; set; }
        public DateTime? LastItemModifiedDate { get; set; }
        public DateTime? LastItemUserModifiedDate { get; set; }
        /// <summary>The root folder's content type order (ids), when set.</summary>
        public List<string> ContentTypeOrder { get; set; }
        /// <summary>The properties of an external list's data source.</summary>
        public Dictionary<string, string> DataSource { get; set; }
    }

    internal class FieldData : TimedData
    {
        public Guid Id { get; set; }
        public string InternalName { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
        public string TypeAsString { get; set; }
        public bool AllowMultipleValues { get; set; }
        public Guid? LookupList { get; set; }
        public string LookupField { get; set; }
        public List<string> Choices { get; set; }
        public string OutputType { get; set; }
        public bool Hidden { get; set; }
        public bool ReadOnly { get; set; }
        public bool Required { get; set; }
        public bool Indexed { get; set; }
        public bool Sealed { get; set; }
        public string Group { get; set; }
        public string Description { get; set; }
        public string DefaultValue { get; set; }
        public string Formula { get; set; }
        public string ValidationFormula { get; set; }
        public string ValidationMessage { get; set; }
        public string StaticName { get; set; }
        public string JSLink { get; set; }
        public string Direction { get; set; }
        public bool EnforceUniqueValues { get; set; }
        public bool NoCrawl { get; set; }
        public bool PinnedToFiltersPane { get; set; }
        public string ShowInFiltersPane { get; set; }
        public string ClientSideComponentProperties { get; set; }
        public Guid? ClientSideComponentId { get; set; }
        public string CustomFormatter { get; set; }
        public string DefaultFormula { get; set; }

        /// <summary>A built-in column: added by the stand-in when a list does not name it, stored once it is changed.</summary>
        public bool BuiltIn { get; set; }
    }

    internal class ViewData : TimedData
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public bool DefaultView { get; set; }
        public bool Hidden { get; set; }
        public bool PersonalView { get; set; }
        public List<string> ViewFields { get; set; }
        public string ViewQuery { get; set; }
        public int? RowLimit { get; set; }
        public bool? Paged { get; set; }
        public string ViewType { get; set; }
        public string Scope { get; set; }
        public string ViewProjectedFields { get; set; }
        public string ViewJoins { get; set; }
        [JsonProperty("viewData")]
        public string ViewDataXml { get; set; }
        public string Toolbar { get; set; }
        public string Method { get; set; }
        public string Aggregations { get; set; }
        public string AggregationsStatus { get; set; }
        public string Formats { get; set; }
        public string JSLink { get; set; }
        public string ContentTypeId { get; set; }
        public bool MobileView { get; set; }
        public bool MobileDefaultView { get; set; }
        public bool EditorModified { get; set; }
        public bool DefaultViewForContentType { get; set; }
        public bool IncludeRootFolder { get; set; }
        public bool? TabularView { get; set; }
    }

    internal class ContentTypeData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Group { get; set; }
        public string Description { get; set; }
        public bool Hidden { get; set; }
        public bool ReadOnly { get; set; }
        public bool Sealed { get; set; }
        public string JSLink { get; set; }
        public List<FieldLinkData> FieldLinks { get; set; }
    }

    internal class FieldLinkData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool Required { get; set; }
        public bool Hidden { get; set; }
        public string DisplayName { get; set; }
        public bool ReadOnly { get; set; }
        public bool? ShowInDisplayForm { get; set; }
    }

    internal class ItemData : TimedData
    {
        public int Id { get; set; }
        public string Type { get; set; }
        public string Folder { get; set; }
        public string Name { get; set; }
        public Guid UniqueId { get; set; }
        public string ContentTypeId { get; set; }
        public int Author { get; set; }
        public int Editor { get; set; }
        public Dictionary<string, JToken> Values { get; set; }
        public FileData File { get; set; }
        public List<AttachmentData> Attachments { get; set; }
        /// <summary>A folder's own content type order (ids), when set.</summary>
        public List<string> ContentTypeOrder { get; set; }

        public bool ShouldSerializeFolder()
        {
            return !string.IsNullOrEmpty(Folder);
        }

        [JsonIgnore]
        public bool IsFolder { get { return string.Equals(Type, "Folder", StringComparison.OrdinalIgnoreCase); } }

        [JsonIgnore]
        public bool IsFile { get { return string.Equals(Type, "File", StringComparison.OrdinalIgnoreCase); } }
    }

    internal class ContentRef
    {
        public string Content { get; set; }
        public string ContentPath { get; set; }
    }

    internal class FileData : ContentRef
    {
        public string UiVersionLabel { get; set; }
        public string CheckInComment { get; set; }
        public string Title { get; set; }
        public int CheckedOutBy { get; set; }
        /// <summary>The version a check-out started from (null for a file added checked out), until the check-in.</summary>
        public VersionData CheckedOutFrom { get; set; }
        public List<VersionData> Versions { get; set; }
    }

    internal class VersionData : ContentRef
    {
        public string Label { get; set; }
        public DateTime? Created { get; set; }
        public int CreatedBy { get; set; }
        public string CheckInComment { get; set; }

        [JsonIgnore]
        public int VersionId { get { return SiteStore.VersionId(Label); } }
    }

    internal class AttachmentData : ContentRef
    {
        public string FileName { get; set; }
        public DateTime? Created { get; set; }
    }

    internal class UserData
    {
        public int Id { get; set; }
        public string LoginName { get; set; }
        public string Title { get; set; }
        public string Email { get; set; }
        public bool IsSiteAdmin { get; set; }
        public bool IsHiddenInUI { get; set; }
        public bool IsShareByEmailGuestUser { get; set; }
        public string PrincipalType { get; set; }
        public Guid? AadObjectId { get; set; }
    }

    internal class GroupData
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string LoginName { get; set; }
        public string Description { get; set; }
        public string OwnerTitle { get; set; }
        public List<int> Members { get; set; }
        public bool AllowMembersEditMembership { get; set; }
        public bool AllowRequestToJoinLeave { get; set; }
        public bool AutoAcceptRequestToJoinLeave { get; set; }
        public bool OnlyAllowMembersViewMembership { get; set; }
        public string RequestToJoinLeaveEmailSetting { get; set; }
    }

    internal class RoleDefinitionData
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string RoleTypeKind { get; set; }
        public int Order { get; set; }
        public bool Hidden { get; set; }
        public long PermissionsHigh { get; set; }
        public long PermissionsLow { get; set; }
    }

    internal class RoleAssignmentData
    {
        public int PrincipalId { get; set; }
        public List<int> RoleDefinitionIds { get; set; }
    }

    /// <summary>One site collection file, shared by every context of the process that works on it.</summary>
    internal class SiteStore
    {
        static readonly object CacheSync = new object();
        static readonly Dictionary<string, SiteStore> Cache = new Dictionary<string, SiteStore>(StringComparer.Ordinal);

        public readonly object Sync = new object();
        public readonly string FilePath;
        public SiteData Data { get; private set; }
        DateTime _stamp;
        long _length;
        DateTime _lastTime;

        /// <summary>Chunked uploads in progress (kept in memory, like the service's upload sessions).</summary>
        public readonly Dictionary<Guid, UploadSession> Uploads = new Dictionary<Guid, UploadSession>();

        SiteStore(string path)
        {
            FilePath = path;
        }

        // ---------------------------------------------------------------- finding site collections

        /// <summary>Every site collection file of the stand-in tenant (deleted ones too).</summary>
        public static List<SiteStore> All()
        {
            var result = new List<SiteStore>();
            string folder = StandInRoot.SharePointFolder;
            if (!Directory.Exists(folder)) return result;
            foreach (var path in Directory.GetFiles(folder, "*.json").OrderBy(p => p, StringComparer.Ordinal))
            {
                SiteStore store;
                lock (CacheSync)
                {
                    if (!Cache.TryGetValue(path, out store))
                    {
                        store = new SiteStore(path);
                        Cache.Add(path, store);
                    }
                }
                try
                {
                    store.Refresh();
                }
                catch (JsonException e)
                {
                    throw new InvalidDataException("The stand-in site collection file '" + path + "' is not valid: " + e.Message, e);
                }
                if (store.Data != null && store.Data.Url != null) result.Add(store);
            }
            return result;
        }

        /// <summary>The site collection (not deleted) whose url is the longest prefix of <paramref name="url"/>.</summary>
        public static SiteStore Find(string url, bool includeDeleted = false)
        {
            string u = UrlUtil.Normalize(url);
            SiteStore best = null;
            foreach (var store in All())
            {
                if (store.Data.Deleted.HasValue && !includeDeleted) continue;
                string s = UrlUtil.Normalize(store.Data.Url);
                if (UrlUtil.IsSameOrBelow(u, s) && (best == null || s.Length > UrlUtil.Normalize(best.Data.Url).Length)) best = store;
            }
            return best;
        }

        public static SiteStore Create(SiteData data)
        {
            string folder = StandInRoot.SharePointFolder;
            Directory.CreateDirectory(folder);
            string name = UrlUtil.FileNameFor(data.Url);
            string path = Path.Combine(folder, name + ".json");
            int n = 1;
            while (System.IO.File.Exists(path)) path = Path.Combine(folder, name + "_" + (n++) + ".json");
            var store = new SiteStore(path) { Data = data };
            store.Normalize();
            lock (CacheSync) Cache[path] = store;
            store.Save();
            return store;
        }

        // ---------------------------------------------------------------- reading and writing the file

        /// <summary>Reads the file again when it changed on disk since it was read or written here.</summary>
        public void Refresh()
        {
            lock (Sync)
            {
                if (!System.IO.File.Exists(FilePath))
                {
                    Data = null;
                    return;
                }
                var info = new FileInfo(FilePath);
                if (Data != null && info.LastWriteTimeUtc == _stamp && info.Length == _length) return;
                Data = JsonConvert.DeserializeObject<SiteData>(System.IO.File.ReadAllText(FilePath), StandInRoot.JsonSettings);
                _stamp = info.LastWriteTimeUtc;
                _length = info.Length;
                if (Data != null) Normalize();
            }
        }

        public void Save()
        {
            lock (Sync)
            {
                string tmp = FilePath + ".tmp";
                System.IO.File.WriteAllText(tmp, JsonConvert.SerializeObject(Data, StandInRoot.JsonSettings) + "\n");
                if (System.IO.File.Exists(FilePath)) System.IO.File.Delete(FilePath);
                System.IO.File.Move(tmp, FilePath);
                var info = new FileInfo(FilePath);
                _stamp = info.LastWriteTimeUtc;
                _length = info.Length;
            }
        }

        /// <summary>Fills what a file may leave out: ids, times, empty collections.</summary>
        void Normalize()
        {
            var d = Data;
            // Ids left out are made from the url or name, so they stay the same every time the
            // file is read; the service gives each new site, web, list, view and item a fresh guid
            // instead.
            if (d.Id == Guid.Empty) d.Id = StandInRoot.NameGuid("site:" + d.Url);
            // A site file without a created time gets this fixed UTC date here, whereas SharePoint
            // Online always records the real time a site collection was created.
            if (!d.Created.HasValue) d.Created = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            if (d.Users == null) d.Users = new List<UserData>();
            if (d.Groups == null) d.Groups = new List<GroupData>();
            if (d.RoleDefinitions == null || d.RoleDefinitions.Count == 0) d.RoleDefinitions = DefaultRoleDefinitions();
            foreach (var g in d.Groups) if (g.Members == null) g.Members = new List<int>();
            if (d.RootWeb == null) d.RootWeb = new WebData { Title = "", ServerRelativeUrl = UrlUtil.ServerRelative(d.Url) };
            if (string.IsNullOrEmpty(d.RootWeb.ServerRelativeUrl)) d.RootWeb.ServerRelativeUrl = UrlUtil.ServerRelative(d.Url);
            NormalizeWeb(d.RootWeb, d.Created.Value);
            _lastTime = AllTimes().DefaultIfEmpty(d.Created.Value).Max();
        }

        void NormalizeWeb(WebData web, DateTime defaultTime)
        {
            if (web.Id == Guid.Empty) web.Id = StandInRoot.NameGuid("web:" + Data.Url + web.ServerRelativeUrl);
            if (!web.Created.HasValue) web.Created = defaultTime;
            if (!web.Modified.HasValue) web.Modified = web.Created;
            if (web.Properties == null) web.Properties = new Dictionary<string, JToken>();
            if (web.RoleAssignments == null) web.RoleAssignments = new List<RoleAssignmentData>();
            if (web.Fields == null) web.Fields = new List<FieldData>();
            if (web.ContentTypes == null) web.ContentTypes = new List<ContentTypeData>();
            if (web.Lists == null) web.Lists = new List<ListData>();
            if (web.Webs == null) web.Webs = new List<WebData>();
            foreach (var f in web.Fields) NormalizeField(f, web.Created.Value, "webfield:" + web.Id);
            foreach (var ct in web.ContentTypes) if (ct.FieldLinks == null) ct.FieldLinks = new List<FieldLinkData>();
            foreach (var list in web.Lists)
            {
                if (list.Id == Guid.Empty) list.Id = StandInRoot.NameGuid("list:" + web.Id + list.Url);
                if (string.IsNullOrEmpty(list.Url)) list.Url = (list.BaseTemplate == 101 ? "" : "Lists/") + list.Title;
                if (!list.Created.HasValue) list.Created = web.Created;
                if (!list.Modified.HasValue) list.Modified = list.Created;
                if (list.RoleAssignments == null) list.RoleAssignments = new List<RoleAssignmentData>();
                if (list.Fields == null) list.Fields = new List<FieldData>();
                if (list.Views == null) list.Views = new List<ViewData>();
                if (list.ContentTypes == null) list.ContentTypes = new List<ContentTypeData>();
                if (list.Items == null) list.Items = new List<ItemData>();
                foreach (var f in list.Fields) NormalizeField(f, list.Created.Value, "field:" + list.Id);
                foreach (var v in list.Views)
                {
                    if (v.Id == Guid.Empty) v.Id = StandInRoot.NameGuid("view:" + list.Id + v.Title);
                    if (!v.Created.HasValue) v.Created = list.Created;
                    if (!v.Modified.HasValue) v.Modified = v.Created;
                    if (v.ViewFields == null) v.ViewFields = new List<string>();
                }
                foreach (var ct in list.ContentTypes) if (ct.FieldLinks == null) ct.FieldLinks = new List<FieldLinkData>();
                foreach (var item in list.Items)
                {
                    if (string.IsNullOrEmpty(item.Type)) item.Type = item.File != null ? "File" : "Item";
                    if (item.Folder == null) item.Folder = "";
                    item.Folder = item.Folder.Trim('/');
                    if (item.UniqueId == Guid.Empty) item.UniqueId = StandInRoot.NameGuid("item:" + list.Id + ":" + item.Id);
                    if (!item.Created.HasValue) item.Created = list.Created;
                    if (!item.Modified.HasValue) item.Modified = item.Created;
                    if (item.Values == null) item.Values = new Dictionary<string, JToken>();
                    if (item.Attachments == null) item.Attachments = new List<AttachmentData>();
                    if (item.File != null)
                    {
                        if (item.File.Versions == null) item.File.Versions = new List<VersionData>();
                        if (string.IsNullOrEmpty(item.File.UiVersionLabel)) item.File.UiVersionLabel = "1.0";
                    }
                }
            }
            foreach (var sub in web.Webs) NormalizeWeb(sub, web.Created.Value);
        }

        static void NormalizeField(FieldData f, DateTime defaultTime, string scope)
        {
            if (f.Id == Guid.Empty) f.Id = StandInRoot.NameGuid(scope + ":" + f.InternalName);
            if (string.IsNullOrEmpty(f.Title)) f.Title = f.InternalName;
            if (string.IsNullOrEmpty(f.Type)) f.Type = "Text";
            if (!f.Created.HasValue) f.Created = defaultTime;
            if (!f.Modified.HasValue) f.Modified = f.Created;
        }

        static List<RoleDefinitionData> DefaultRoleDefinitions()
        {
            return new List<RoleDefinitionData>
            {
                new RoleDefinitionData { Id = 1073741829, Name = "Full Control", RoleTypeKind = "Administrator", Order = 1, Description = "Has full control." },
                new RoleDefinitionData { Id = 1073741828, Name = "Design", RoleTypeKind = "WebDesigner", Order = 32, Description = "Can view, add, update, delete, approve, and customize." },
                new RoleDefinitionData { Id = 1073741830, Name = "Edit", RoleTypeKind = "Editor", Order = 48, Description = "Can add, edit and delete lists; can view, add, update and delete list items and documents." },
                new RoleDefinitionData { Id = 1073741827, Name = "Contribute", RoleTypeKind = "Contributor", Order = 64, Description = "Can view, add, update, and delete list items and documents." },
                new RoleDefinitionData { Id = 1073741826, Name = "Read", RoleTypeKind = "Reader", Order = 128, Description = "Can view pages and list items and download documents." },
                new RoleDefinitionData { Id = 1073741825, Name = "Limited Access", RoleTypeKind = "Guest", Order = 160, Hidden = true, Description = "Can view specific lists, document libraries, list items, folders, or documents when given permissions." },
            };
        }

        // ---------------------------------------------------------------- times

        IEnumerable<DateTime> AllTimes()
        {
            foreach (var e in ChangeLog.Events(this)) yield return e.Time;
        }

        /// <summary>The time of a change made now: later than every time the file holds.</summary>
        public DateTime NextTime()
        {
            lock (Sync)
            {
                DateTime now = DateTime.UtcNow;
                if (now <= _lastTime) now = _lastTime.AddTicks(1);
                _lastTime = now;
                return now;
            }
        }

        // ---------------------------------------------------------------- the tree

        public IEnumerable<WebData> AllWebs(bool includeDeleted = false)
        {
            var stack = new Stack<WebData>();
            stack.Push(Data.RootWeb);
            while (stack.Count > 0)
            {
                var w = stack.Pop();
                if (w.IsDeleted && !includeDeleted) continue;
                yield return w;
                for (int i = w.Webs.Count - 1; i >= 0; i--) stack.Push(w.Webs[i]);
            }
        }

        public WebData FindWeb(Guid id)
        {
            return AllWebs().FirstOrDefault(w => w.Id == id);
        }

        public WebData FindWebByServerRelativeUrl(string serverRelativeUrl)
        {
            string u = UrlUtil.Normalize(serverRelativeUrl);
            return AllWebs().FirstOrDefault(w => UrlUtil.Normalize(w.ServerRelativeUrl) == u);
        }

        /// <summary>The deepest web whose url is a prefix of the server-relative url.</summary>
        public WebData FindWebContaining(string serverRelativeUrl)
        {
            string u = UrlUtil.Normalize(serverRelativeUrl);
            WebData best = null;
            foreach (var w in AllWebs())
            {
                string s = UrlUtil.Normalize(w.ServerRelativeUrl);
                if (UrlUtil.IsSameOrBelow(u, s) && (best == null || s.Length > UrlUtil.Normalize(best.ServerRelativeUrl).Length)) best = w;
            }
            return best;
        }

        public WebData ParentOf(WebData web)
        {
            return AllWebs(true).FirstOrDefault(w => w.Webs.Contains(web));
        }

        public WebData WebOfList(ListData list)
        {
            return AllWebs(true).FirstOrDefault(w => w.Lists.Contains(list));
        }

        public UserData FindUser(int id)
        {
            return Data.Users.FirstOrDefault(u => u.Id == id);
        }

        public UserData FindUserByUpn(string upn)
        {
            if (string.IsNullOrEmpty(upn)) return null;
            return Data.Users.FirstOrDefault(u => u.LoginName != null
                && (u.LoginName.EndsWith("|" + upn, StringComparison.OrdinalIgnoreCase) || string.Equals(u.LoginName, upn, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>The site user of a tenant user, added to the site's users when missing (as the service does).</summary>
        public UserData EnsureUser(TenantUser tenantUser)
        {
            var user = FindUserByUpn(tenantUser.UserPrincipalName);
            if (user != null) return user;
            user = new UserData
            {
                Id = Data.Users.Select(u => u.Id).Concat(Data.Groups.Select(g => g.Id)).DefaultIfEmpty(10).Max() + 1,
                LoginName = "i:0#.f|membership|" + tenantUser.UserPrincipalName.ToLowerInvariant(),
                Title = tenantUser.DisplayName ?? tenantUser.UserPrincipalName,
                Email = tenantUser.Mail ?? "",
                PrincipalType = "User",
            };
            Data.Users.Add(user);
            return user;
        }

        // ---------------------------------------------------------------- content

        string ContentFolder
        {
            get { return Path.GetDirectoryName(FilePath); }
        }

        public byte[] ReadContent(ContentRef content)
        {
            if (content == null) return new byte[0];
            if (!string.IsNullOrEmpty(content.ContentPath))
            {
                string path = Path.Combine(ContentFolder, content.ContentPath.Replace('\\', '/'));
                return System.IO.File.ReadAllBytes(path);
            }
            if (!string.IsNullOrEmpty(content.Content)) return Convert.FromBase64String(content.Content);
            return new byte[0];
        }

        public long ContentLength(ContentRef content)
        {
            if (content == null) return 0;
            if (!string.IsNullOrEmpty(content.ContentPath))
            {
                var info = new FileInfo(Path.Combine(ContentFolder, content.ContentPath.Replace('\\', '/')));
                return info.Exists ? info.Length : 0;
            }
            if (!string.IsNullOrEmpty(content.Content)) return Convert.FromBase64String(content.Content).LongLength;
            return 0;
        }

        const int InlineLimit = 1024 * 1024;

        /// <summary>Stores content: inline (base64) when small, else in a file beside the site collection file.</summary>
        public void WriteContent(ContentRef target, byte[] bytes)
        {
            if (bytes.Length <= InlineLimit)
            {
                target.Content = Convert.ToBase64String(bytes);
                target.ContentPath = null;
                return;
            }
            string folderName = Path.GetFileNameWithoutExtension(FilePath) + ".files";
            Directory.CreateDirectory(Path.Combine(ContentFolder, folderName));
            string name = folderName + "/" + Guid.NewGuid().ToString("N") + ".bin";
            System.IO.File.WriteAllBytes(Path.Combine(ContentFolder, name), bytes);
            target.Content = null;
            target.ContentPath = name;
        }

        public static int VersionId(string label)
        {
            // An empty label counts as version 1.0 (id 512) here, while every version the service
            // keeps carries its own label.
            if (string.IsNullOrEmpty(label)) return 512;
            var parts = label.Split('.');
            int major, minor = 0;
            int.TryParse(parts[0], out major);
            if (parts.Length > 1) int.TryParse(parts[1], out minor);
            return major * 512 + minor;
        }
    }

    internal class UploadSession
    {
        public Guid FileUniqueId;
        public MemoryStream Bytes = new MemoryStream();
        public bool ReplaceCurrent;
    }

    internal static class UrlUtil
    {
        /// <summary>Lower case, without a trailing '/', decoded; for comparing urls.</summary>
        public static string Normalize(string url)
        {
            if (url == null) return "";
            string u = url.Trim();
            try { u = Uri.UnescapeDataString(u); } catch (UriFormatException) { }
            return u.TrimEnd('/').ToLowerInvariant();
        }

        public static bool IsSameOrBelow(string normalizedUrl, string normalizedBase)
        {
            return normalizedUrl == normalizedBase || normalizedUrl.StartsWith(normalizedBase + "/", StringComparison.Ordinal);
        }

        public static string ServerRelative(string absoluteUrl)
        {
            Uri uri;
            if (!Uri.TryCreate(absoluteUrl, UriKind.Absolute, out uri)) return absoluteUrl;
            string path = Uri.UnescapeDataString(uri.AbsolutePath).TrimEnd('/');
            return path.Length == 0 ? "/" : path;
        }

        public static string Authority(string absoluteUrl)
        {
            Uri uri;
            if (!Uri.TryCreate(absoluteUrl, UriKind.Absolute, out uri)) return "";
            return uri.Scheme + "://" + uri.Authority;
        }

        public static string Combine(string a, string b)
        {
            if (string.IsNullOrEmpty(b)) return a;
            if (string.IsNullOrEmpty(a)) return b;
            return a.TrimEnd('/') + "/" + b.TrimStart('/');
        }

        public static string FileNameFor(string url)
        {
            var sb = new StringBuilder();
            string path = ServerRelative(url).Trim('/');
            foreach (char c in path.Substring(path.LastIndexOf('/') + 1)) sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            string host = "";
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri)) host = uri.Host.Split('.')[0];
            return sb.Length == 0 ? host : sb.ToString();
        }
    }
}
