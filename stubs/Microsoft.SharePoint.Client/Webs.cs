// Stand-in for SharePoint Online's client object model (CSOM): site collections, webs, lists, users, groups, role
// definitions and role assignments, read from the stand-in tenant's site collection files (see Store.cs); lists are
// created (Web.Lists.Add), changed (their settings, List.Update), deleted, and given items and folders (List.AddItem).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client.StandIn;
using Microsoft.SharePoint.Client.Utilities;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    public class Site : ClientObject
    {
        internal Site(ClientRuntimeContext context, Func<object> resolver) : base(context, resolver)
        {
        }

        SiteData D
        {
            get { return Node<SiteData>(); }
        }

        SiteStore S
        {
            get { return Context.RequireStore(); }
        }

        public Guid Id => D.Id;

        public string Url => D.Url;

        public string ServerRelativeUrl => UrlUtil.ServerRelative(D.Url);

        public ChangeToken CurrentChangeToken => ChangeLog.Current(S, ChangeLog.SiteScope, D.Id);

        public Web RootWeb => Child("RootWeb", () => new Web(Context, () => S.Data.RootWeb));

        public ChangeCollection GetChanges(ChangeQuery query)
        {
            return new ChangeCollection(Context, () => D, c => ChangeLog.Query(Context, S, query, ChangeLog.SiteScope, D.Id));
        }

        public Web OpenWebById(Guid gWebId)
        {
            return new Web(Context, () => S.FindWeb(gWebId));
        }
    }

    /// <summary>Webs, lists and items: objects that hold role assignments.</summary>
    public abstract class SecurableObject : ClientObject
    {
        internal SecurableObject(ClientRuntimeContext context, Func<object> resolver, object node) : base(context, resolver, node)
        {
        }

        public abstract bool HasUniqueRoleAssignments { get; }

        public RoleAssignmentCollection RoleAssignments => Child("RoleAssignments", () => new RoleAssignmentCollection(Context, () => NodeOrNull, c => RoleAssignmentData().Select(r => new RoleAssignment(Context, r))));

        internal abstract IEnumerable<RoleAssignmentData> RoleAssignmentData();
    }

    public class Web : SecurableObject
    {
        internal Web(ClientRuntimeContext context, Func<object> resolver, WebData node = null) : base(context, resolver, node)
        {
        }

        internal override Exception NotFound()
        {
            return ServerException.NotFound("Web");
        }

        internal WebData D
        {
            get { return Node<WebData>(); }
        }

        internal SiteStore S
        {
            get { return Context.RequireStore(); }
        }

        public Guid Id => D.Id;
        public string Title => D.Title;
        public string Description => D.Description ?? "";
        public string ServerRelativeUrl => D.ServerRelativeUrl;
        public ResourcePath ServerRelativePath => ResourcePath.FromDecodedUrl(D.ServerRelativeUrl);
        public ResourcePath ResourcePath => ResourcePath.FromDecodedUrl(Url);
        public string Url => UrlUtil.Authority(S.Data.Url) + D.ServerRelativeUrl;
        public string WebTemplate => D.WebTemplate ?? "STS";
        public short Configuration => (short)D.Configuration;
        public uint Language => (uint)(D.Language ?? 1033);
        public DateTime Created => Utc(D.Created);
        public DateTime LastItemModifiedDate => Utc(LastItemTime(false));
        public DateTime LastItemUserModifiedDate => Utc(LastItemTime(true));
        public string MasterUrl => D.MasterUrl ?? D.ServerRelativeUrl.TrimEnd('/') + "/_catalogs/masterpage/seattle.master";
        public string CustomMasterUrl => D.CustomMasterUrl ?? MasterUrl;
        public bool IsMultilingual => D.IsMultilingual ?? false;
        public override bool HasUniqueRoleAssignments => D.HasUniqueRoleAssignments ?? S.Data.RootWeb == D;
        public IEnumerable<int> SupportedUILanguageIds => new[] { (int)Language };
        public string AlternateCssUrl => "";
        public bool DocumentLibraryCalloutOfficeWebAppPreviewersDisabled => false;
        public bool EnableMinimalDownload => false;
        public string DesignerDownloadUrlForCurrentUser => "";
        public bool ContainsConfidentialInfo => false;
        public bool MembersCanShare => true;
        public bool SyndicationEnabled => true;
        public bool ThirdPartyMdmEnabled => false;
        public bool TreeViewEnabled => false;
        public int UIVersion => 15;
        public bool UIVersionConfigurationEnabled => false;
        public string SiteLogoUrl => "";
        public string SiteLogoDescription => "";
        public bool OverwriteTranslationsOnChange => false;
        public bool QuickLaunchEnabled => true;
        public bool HorizontalQuickLaunch => false;
        public bool RecycleBinEnabled => true;
        public string RequestAccessEmail => "";
        public bool SaveSiteAsTemplateEnabled => true;
        public bool ShowUrlStructureForCurrentUser => true;
        public Guid AppInstanceId => Guid.Empty;
        public bool AllowCreateDeclarativeWorkflowForCurrentUser => true;
        public bool AllowDesignerForCurrentUser => true;
        public bool AllowRevertFromTemplateForCurrentUser => true;
        public bool AllowRssFeeds => true;
        public bool AllowSaveDeclarativeWorkflowAsTemplateForCurrentUser => true;
        public bool AllowSavePublishDeclarativeWorkflowForCurrentUser => true;
        public bool AllowMasterPageEditingForCurrentUser => true;
        public bool DisableFlows => false;
        public bool DisableAppViews => false;
        public Guid DesignPackageId => Guid.Empty;
        public bool CommentsOnSitePagesDisabled => false;
        public bool NoCrawl => false;
        public bool NotificationsInOneDriveForBusinessEnabled => true;
        public bool NotificationsInSharePointEnabled => true;
        public bool TenantTagPolicyEnabled => false;
        public string ThemedCssFolderUrl => null;
        public bool PreviewFeaturesEnabled => false;
        public bool AllowAutomaticASPXPageIndexing => true;
        public BasePermissions EffectiveBasePermissions => BasePermissions.Full;
        public ChangeToken CurrentChangeToken => ChangeLog.Current(S, ChangeLog.WebScope, D.Id);
        public RegionalSettings RegionalSettings => Child("RegionalSettings", () => new RegionalSettings(Context, () => NodeOrNull, Language));
        public Navigation Navigation => Child("Navigation", () => new Navigation(Context, () => NodeOrNull));
        public PropertyValues AllProperties => Child("AllProperties", () => new PropertyValues(Context, () => D.Properties, () => D.Properties.ToDictionary(p => p.Key, p => Plain(p.Value))));

        public WebInformation ParentWeb => Child("ParentWeb", () => new WebInformation(Context, () => NodeOrNull == null ? null : S.ParentOf(D)));

        public Group AssociatedOwnerGroup => Child("AssociatedOwnerGroup", () => new Group(Context, () => AssociatedGroup("Owners")));
        public Group AssociatedMemberGroup => Child("AssociatedMemberGroup", () => new Group(Context, () => AssociatedGroup("Members")));
        public Group AssociatedVisitorGroup => Child("AssociatedVisitorGroup", () => new Group(Context, () => AssociatedGroup("Visitors")));

        public User CurrentUser => Child("CurrentUser", () => new User(Context, () => CurrentUserData()));

        public List SiteUserInfoList => Child("SiteUserInfoList", () => new List(Context, () => new ListData { Id = StandInRoot.NameGuid("userinfo:" + S.Data.Id), Title = "User Information List", Url = "_catalogs/users", BaseTemplate = 112, Hidden = true, Items = new List<ItemData>(), Fields = new List<FieldData>(), Views = new List<ViewData>(), ContentTypes = new List<ContentTypeData>(), RoleAssignments = new List<RoleAssignmentData>() }));

        public Folder RootFolder => Child("RootFolder", () => new Folder(Context, () => new FolderNode(D, null, null)));

        public ListCollection Lists => Child("Lists", () => new ListCollection(Context, this));

        public WebCollection Webs => Child("Webs", () => new WebCollection(Context, () => NodeOrNull, c => D.Webs.Where(w => !w.IsDeleted).Select(w => { var id = w.Id; return new Web(Context, () => S.FindWeb(id), w); })));

        public FieldCollection Fields => Child("Fields", () => new FieldCollection(Context, () => NodeOrNull, c => D.Fields.Where(f => !f.IsDeleted).Select(f => Field.Create(Context, f, null)), this));

        public FieldCollection AvailableFields => Child("AvailableFields", () => new FieldCollection(Context, () => NodeOrNull, c => WebAndParents().SelectMany(w => w.Fields.Where(f => !f.IsDeleted)).Select(f => Field.Create(Context, f, null))));

        public ContentTypeCollection ContentTypes => Child("ContentTypes", () => new ContentTypeCollection(Context, () => NodeOrNull, c => WebContentTypes(D).Select(ct => new ContentType(Context, ct, null))));

        public ContentTypeCollection AvailableContentTypes => Child("AvailableContentTypes", () => new ContentTypeCollection(Context, () => NodeOrNull, c => WebAndParents().SelectMany(WebContentTypes).Select(ct => new ContentType(Context, ct, null))));

        public FolderCollection Folders => Child("Folders", () => new FolderCollection(Context, () => NodeOrNull, c => Model.LiveLists(D).Select(l => new Folder(Context, null, new FolderNode(D, l, null)))));

        public GroupCollection SiteGroups => Child("SiteGroups", () => new GroupCollection(Context, () => NodeOrNull, c => S.Data.Groups.Select(g => new Group(Context, null, g))));

        public UserCollection SiteUsers => Child("SiteUsers", () => new UserCollection(Context, () => NodeOrNull, c => S.Data.Users.Select(u => new User(Context, null, u))));

        public RoleDefinitionCollection RoleDefinitions => Child("RoleDefinitions", () => new RoleDefinitionCollection(Context, () => NodeOrNull, c => S.Data.RoleDefinitions.Select(r => new RoleDefinition(Context, r))));

        public ListTemplateCollection ListTemplates => Child("ListTemplates", () => new ListTemplateCollection(Context, () => NodeOrNull, c => ListTemplate.Standard.Select(t => new ListTemplate(Context, t))));

        public ChangeCollection GetChanges(ChangeQuery query)
        {
            return new ChangeCollection(Context, () => NodeOrNull, c => ChangeLog.Query(Context, S, query, ChangeLog.WebScope, D.Id));
        }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            return new File(Context, () => Model.ResolveUrl(S, serverRelativeUrl) as FileNode, null, serverRelativeUrl);
        }

        public File GetFileByServerRelativePath(ResourcePath serverRelativePath)
        {
            return GetFileByServerRelativeUrl(serverRelativePath.DecodedUrl);
        }

        public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl)
        {
            return new Folder(Context, () => Model.ResolveUrl(S, serverRelativeUrl) as FolderNode);
        }

        internal override IEnumerable<RoleAssignmentData> RoleAssignmentData()
        {
            foreach (var w in WebAndParents())
            {
                if (w.HasUniqueRoleAssignments ?? w == S.Data.RootWeb) return w.RoleAssignments;
            }
            return S.Data.RootWeb.RoleAssignments;
        }

        internal IEnumerable<WebData> WebAndParents()
        {
            for (var w = D; w != null; w = S.ParentOf(w)) yield return w;
        }

        static IEnumerable<ContentTypeData> WebContentTypes(WebData web)
        {
            return web.ContentTypes;
        }

        object AssociatedGroup(string suffix)
        {
            return S.Data.Groups.FirstOrDefault(g => g.Title != null && g.Title.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                && g.Title.StartsWith(D.Title ?? "", StringComparison.OrdinalIgnoreCase))
                ?? S.Data.Groups.FirstOrDefault(g => g.Title != null && g.Title.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        }

        UserData CurrentUserData()
        {
            var signedIn = Context.SignedInUser;
            if (signedIn == null) return S.Data.Users.FirstOrDefault(u => u.IsSiteAdmin);
            return S.FindUserByUpn(signedIn.UserPrincipalName)
                ?? new UserData { Id = 0, LoginName = "i:0#.f|membership|" + signedIn.UserPrincipalName, Title = signedIn.DisplayName, Email = signedIn.Mail, PrincipalType = "User" };
        }

        DateTime? LastItemTime(bool userOnly)
        {
            var times = Model.LiveLists(D).SelectMany(l => l.Items.Select(i => i.Deleted ?? i.Modified)).Where(t => t.HasValue).Select(t => t.Value).ToList();
            return times.Count == 0 ? D.Modified : times.Max();
        }

        internal static DateTime Utc(DateTime? t)
        {
            return DateTime.SpecifyKind(t ?? DateTime.MinValue, DateTimeKind.Utc);
        }

        internal static object Plain(JToken token)
        {
            var v = token as JValue;
            return v != null ? v.Value : token.ToString();
        }
    }

    /// <summary>The few properties of a web that a child web knows of its parent.</summary>
    public class WebInformation : ClientObject
    {
        internal WebInformation(ClientRuntimeContext context, Func<object> resolver) : base(context, resolver)
        {
        }

        internal override bool MayBeNull => true;

        WebData D => Node<WebData>();

        public Guid Id => D.Id;
        public string Title => D.Title;
        public string Description => D.Description ?? "";
        public string ServerRelativeUrl => D.ServerRelativeUrl;
        public string Url => UrlUtil.Authority(Context.RequireStore().Data.Url) + D.ServerRelativeUrl;
        public string WebTemplate => D.WebTemplate ?? "STS";
        public short Configuration => (short)D.Configuration;
        public DateTime Created => Web.Utc(D.Created);
        public DateTime LastItemModifiedDate => Web.Utc(D.Modified);
        public uint Language => (uint)(D.Language ?? 1033);
    }

    public class WebCollection : ClientObjectCollection<Web>
    {
        internal WebCollection(ClientRuntimeContext context, Func<object> resolver, Func<ClientObjectCollection<Web>, IEnumerable<Web>> items)
            : base(context, resolver, items)
        {
        }
    }

    public class List : SecurableObject
    {
        internal List(ClientRuntimeContext context, Func<object> resolver, ListData node = null) : base(context, resolver, node)
        {
        }

        internal override Exception NotFound()
        {
            return ServerException.ListNotFound();
        }

        internal ListData D => Node<ListData>();

        internal SiteStore S => Context.RequireStore();

        internal WebData W
        {
            get
            {
                var web = S.WebOfList(D);
                if (web == null) throw ServerException.ListNotFound();
                return web;
            }
        }

        public Guid Id => D.Id;
        public int BaseTemplate => D.BaseTemplate;
        public BaseType BaseType => Model.BaseTypeOf(D.BaseTemplate);
        public int ItemCount => Model.LiveItems(D).Count();
        public bool AllowMultiResponses => false;
        public DateTime Created => Web.Utc(D.Created);
        public DateTime LastItemDeletedDate => Web.Utc(D.Items.Select(i => i.Deleted).Concat(new[] { D.Created }).Max());
        public string ParentWebUrl => W.ServerRelativeUrl;
        public ResourcePath ParentWebPath => ResourcePath.FromDecodedUrl(W.ServerRelativeUrl);
        public string DefaultViewUrl => Model.ViewUrl(W, D, Model.Views(D).FirstOrDefault(v => v.DefaultView) ?? Model.Views(D).First());
        public ResourcePath DefaultViewPath => ResourcePath.FromDecodedUrl(DefaultViewUrl);
        public string DefaultDisplayFormUrl => Model.ListRootUrl(W, D) + (Model.IsLibrary(D) ? "/Forms/DispForm.aspx" : "/DispForm.aspx");
        public string DefaultEditFormUrl => Model.ListRootUrl(W, D) + (Model.IsLibrary(D) ? "/Forms/EditForm.aspx" : "/EditForm.aspx");
        public string DefaultNewFormUrl => Model.ListRootUrl(W, D) + (Model.IsLibrary(D) ? "/Forms/Upload.aspx" : "/NewForm.aspx");
        public bool DefaultItemOpenUseListSetting => false;
        public string DocumentTemplateUrl => Model.IsLibrary(D) ? Model.ListRootUrl(W, D) + "/Forms/template.dotx" : null;
        public override bool HasUniqueRoleAssignments => D.HasUniqueRoleAssignments ?? false;
        public ChangeToken CurrentChangeToken => ChangeLog.Current(S, ChangeLog.ListScope, D.Id);
        public Guid TemplateFeatureId => Model.TemplateFeatureId(D.BaseTemplate);
        public string EntityTypeName => Model.EntityTypeName(D);
        public string ListItemEntityTypeFullName => "SP.Data." + Model.EntityTypeName(D) + "Item";
        public string ImageUrl => Model.IsLibrary(D) ? "/_layouts/15/images/itdl.png?rev=47" : "/_layouts/15/images/itgen.png?rev=47";
        public bool IrmEnabled => false;
        public bool IrmExpire => false;
        public bool IrmReject => false;
        public bool IsPrivate => false;
        public bool IsCatalog => new[] { 113, 114, 116, 121, 122, 123, 124 }.Contains(D.BaseTemplate);
        public bool IsSiteAssetsLibrary => string.Equals(D.Url.Trim('/'), "SiteAssets", StringComparison.OrdinalIgnoreCase);
        public bool IsSystemList => IsCatalog || D.Url.StartsWith("_catalogs/", StringComparison.OrdinalIgnoreCase);
        public bool ServerTemplateCanCreateFolders => D.BaseTemplate != 102;
        public bool FileSavePostProcessingEnabled => false;
        public bool ExemptFromBlockDownloadOfNonViewableFiles => false;
        public bool AllowContentTypes => true;
        public BrowserFileHandling BrowserFileHandling => BrowserFileHandling.Permissive;
        public ListPageRenderType PageRenderType => ListPageRenderType.Modern;
        public int ReadSecurity => 1;
        public int MajorVersionLimit => D.EnableVersioning ? 500 : 0;
        public int MajorWithMinorVersionsLimit => D.EnableMinorVersions ? 500 : 0;
        public bool HasExternalDataSource => D.DataSource != null && D.DataSource.Count > 0;

        /// <summary>The data source of an external list; null for the others.</summary>
        public ListDataSource DataSource => HasExternalDataSource ? new ListDataSource(D.DataSource) : null;

        /// <summary>The list's schema: its settings and its fields.</summary>
        public string SchemaXml
        {
            get
            {
                var d = D;
                return new System.Xml.Linq.XElement("List",
                    new System.Xml.Linq.XAttribute("ID", "{" + d.Id.ToString().ToUpperInvariant() + "}"),
                    new System.Xml.Linq.XAttribute("Title", d.Title ?? ""),
                    new System.Xml.Linq.XAttribute("Description", d.Description ?? ""),
                    new System.Xml.Linq.XAttribute("Url", Model.ListRootUrl(W, d)),
                    new System.Xml.Linq.XAttribute("BaseType", (int)Model.BaseTypeOf(d.BaseTemplate)),
                    new System.Xml.Linq.XAttribute("ServerTemplate", d.BaseTemplate),
                    new System.Xml.Linq.XAttribute("FeatureId", "{" + TemplateFeatureId + "}"),
                    new System.Xml.Linq.XAttribute("DefaultViewUrl", DefaultViewUrl),
                    new System.Xml.Linq.XAttribute("Direction", Direction),
                    new System.Xml.Linq.XAttribute("EnableVersioning", d.EnableVersioning ? "TRUE" : "FALSE"),
                    new System.Xml.Linq.XAttribute("Hidden", d.Hidden ? "TRUE" : "FALSE"),
                    new System.Xml.Linq.XElement("Fields", Model.Fields(d).Select(f => System.Xml.Linq.XElement.Parse(Field.SchemaXmlOf(f)))))
                    .ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
            }
        }

        // Settings that List.Update writes.
        public string Title { get { return Read("Title", () => D.Title); } set { Write("Title", value); } }
        public string Description { get { return Read("Description", () => D.Description ?? ""); } set { Write("Description", value); } }
        public bool Hidden { get { return Read("Hidden", () => D.Hidden); } set { Write("Hidden", value); } }
        public string Direction { get { return Read("Direction", () => D.Direction ?? "none"); } set { Write("Direction", value); } }
        public ResourcePath ImagePath { get { return Read("ImagePath", () => ResourcePath.FromDecodedUrl(D.ImagePath ?? ImageUrl)); } set { Write("ImagePath", value); } }
        public bool OnQuickLaunch { get { return Read("OnQuickLaunch", () => D.OnQuickLaunch ?? !D.Hidden); } set { Write("OnQuickLaunch", value); } }
        public bool EnableAttachments { get { return Read("EnableAttachments", () => D.EnableAttachments ?? !Model.IsLibrary(D)); } set { Write("EnableAttachments", value); } }
        public bool EnableVersioning { get { return Read("EnableVersioning", () => D.EnableVersioning); } set { Write("EnableVersioning", value); } }
        public bool EnableMinorVersions { get { return Read("EnableMinorVersions", () => D.EnableMinorVersions); } set { Write("EnableMinorVersions", value); } }
        public bool EnableModeration { get { return Read("EnableModeration", () => D.EnableModeration); } set { Write("EnableModeration", value); } }
        public bool EnableFolderCreation { get { return Read("EnableFolderCreation", () => D.EnableFolderCreation ?? true); } set { Write("EnableFolderCreation", value); } }
        public bool EnableAssignToEmail { get { return Read("EnableAssignToEmail", () => D.EnableAssignToEmail ?? false); } set { Write("EnableAssignToEmail", value); } }
        public bool ForceCheckout { get { return Read("ForceCheckout", () => D.ForceCheckout ?? false); } set { Write("ForceCheckout", value); } }
        public bool ContentTypesEnabled { get { return Read("ContentTypesEnabled", () => D.ContentTypesEnabled ?? D.ContentTypes.Count > 0); } set { Write("ContentTypesEnabled", value); } }
        public bool IsApplicationList { get { return Read("IsApplicationList", () => D.IsApplicationList ?? false); } set { Write("IsApplicationList", value); } }
        public bool ParserDisabled { get { return Read("ParserDisabled", () => D.ParserDisabled ?? false); } set { Write("ParserDisabled", value); } }
        public bool NoCrawl { get { return Read("NoCrawl", () => D.NoCrawl ?? false); } set { Write("NoCrawl", value); } }
        public bool MultipleDataList { get { return Read("MultipleDataList", () => D.MultipleDataList ?? false); } set { Write("MultipleDataList", value); } }
        public bool CrawlNonDefaultViews { get { return Read("CrawlNonDefaultViews", () => D.CrawlNonDefaultViews ?? false); } set { Write("CrawlNonDefaultViews", value); } }
        public bool AllowDeletion { get { return Read("AllowDeletion", () => D.AllowDeletion ?? true); } set { Write("AllowDeletion", value); } }
        public int WriteSecurity { get { return Read("WriteSecurity", () => D.WriteSecurity ?? 1); } set { Write("WriteSecurity", value); } }
        public string ValidationFormula { get { return Read("ValidationFormula", () => D.ValidationFormula ?? ""); } set { Write("ValidationFormula", value); } }
        public string ValidationMessage { get { return Read("ValidationMessage", () => D.ValidationMessage ?? ""); } set { Write("ValidationMessage", value); } }
        public Guid DefaultContentApprovalWorkflowId { get { return Read("DefaultContentApprovalWorkflowId", () => D.DefaultContentApprovalWorkflowId ?? Guid.Empty); } set { Write("DefaultContentApprovalWorkflowId", value); } }

        public DraftVisibilityType DraftVersionVisibility
        {
            get
            {
                return Read("DraftVersionVisibility", () =>
                {
                    DraftVisibilityType t;
                    return D.DraftVersionVisibility != null && Enum.TryParse(D.DraftVersionVisibility, true, out t) ? t : DraftVisibilityType.Reader;
                });
            }
            set { Write("DraftVersionVisibility", value); }
        }

        public ListExperience ListExperienceOptions
        {
            get
            {
                return Read("ListExperienceOptions", () =>
                {
                    ListExperience e;
                    return D.ListExperienceOptions != null && Enum.TryParse(D.ListExperienceOptions, true, out e) ? e : ListExperience.Auto;
                });
            }
            set { Write("ListExperienceOptions", value); }
        }

        /// <summary>The time of the last change of an item; a time set on the list counts as such a change.</summary>
        public DateTime LastItemModifiedDate
        {
            get { return Read("LastItemModifiedDate", () => Web.Utc(D.Items.Select(i => i.Deleted ?? i.Modified).Concat(new[] { D.Modified, D.LastItemModifiedDate }).Max())); }
            set { Write("LastItemModifiedDate", value); }
        }

        public DateTime LastItemUserModifiedDate
        {
            get { return Read("LastItemUserModifiedDate", () => Web.Utc(D.Items.Where(i => !i.IsDeleted).Select(i => i.Modified).Concat(new[] { D.Modified, D.LastItemUserModifiedDate }).Max())); }
            set { Write("LastItemUserModifiedDate", value); }
        }

        /// <summary>Writes the settings set on the list (and the content type order set on its root folder) when the query
        /// is executed. Another list of the web with the same title refuses the title.</summary>
        public void Update()
        {
            var values = Written();
            var root = RootFolder;
            var rootValues = root.Written();
            Context.AddAction(scope =>
            {
                var d = D;
                foreach (var p in values)
                {
                    switch (p.Key)
                    {
                        case "Title":
                            string title = (string)p.Value;
                            if (string.IsNullOrWhiteSpace(title)) throw new ServerException("The list needs a title.", -2147024809, "System.ArgumentException");
                            if (Model.LiveLists(W).Any(l => l != d && string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase))) throw ListTitleTaken();
                            d.Title = title;
                            break;
                        case "Description": d.Description = (string)p.Value; break;
                        case "Hidden": d.Hidden = (bool)p.Value; break;
                        case "Direction": d.Direction = (string)p.Value; break;
                        case "ImagePath": d.ImagePath = p.Value == null ? null : ((ResourcePath)p.Value).DecodedUrl; break;
                        case "OnQuickLaunch": d.OnQuickLaunch = (bool)p.Value; break;
                        case "EnableAttachments": d.EnableAttachments = (bool)p.Value; break;
                        case "EnableVersioning": d.EnableVersioning = (bool)p.Value; break;
                        case "EnableMinorVersions": d.EnableMinorVersions = (bool)p.Value; break;
                        case "EnableModeration": d.EnableModeration = (bool)p.Value; break;
                        case "EnableFolderCreation": d.EnableFolderCreation = (bool)p.Value; break;
                        case "EnableAssignToEmail": d.EnableAssignToEmail = (bool)p.Value; break;
                        case "ForceCheckout": d.ForceCheckout = (bool)p.Value; break;
                        case "ContentTypesEnabled": d.ContentTypesEnabled = (bool)p.Value; break;
                        case "IsApplicationList": d.IsApplicationList = (bool)p.Value; break;
                        case "ParserDisabled": d.ParserDisabled = (bool)p.Value; break;
                        case "NoCrawl": d.NoCrawl = (bool)p.Value; break;
                        case "MultipleDataList": d.MultipleDataList = (bool)p.Value; break;
                        case "CrawlNonDefaultViews": d.CrawlNonDefaultViews = (bool)p.Value; break;
                        case "AllowDeletion": d.AllowDeletion = (bool)p.Value; break;
                        case "WriteSecurity": d.WriteSecurity = (int)p.Value; break;
                        case "ValidationFormula": d.ValidationFormula = string.IsNullOrEmpty((string)p.Value) ? null : (string)p.Value; break;
                        case "ValidationMessage": d.ValidationMessage = string.IsNullOrEmpty((string)p.Value) ? null : (string)p.Value; break;
                        case "DefaultContentApprovalWorkflowId": d.DefaultContentApprovalWorkflowId = (Guid)p.Value == Guid.Empty ? (Guid?)null : (Guid)p.Value; break;
                        case "DraftVersionVisibility": d.DraftVersionVisibility = (DraftVisibilityType)p.Value == DraftVisibilityType.Reader ? null : p.Value.ToString(); break;
                        case "ListExperienceOptions": d.ListExperienceOptions = (ListExperience)p.Value == ListExperience.Auto ? null : p.Value.ToString(); break;
                        case "LastItemModifiedDate": d.LastItemModifiedDate = ((DateTime)p.Value).ToUniversalTime(); break;
                        case "LastItemUserModifiedDate": d.LastItemUserModifiedDate = ((DateTime)p.Value).ToUniversalTime(); break;
                    }
                }
                foreach (var p in rootValues) Folder.Apply(new FolderNode(W, d, null), p.Key, p.Value);
                d.Modified = scope.Store.NextTime();
                scope.Changed(scope.Store);
                Sent(values);
                root.Sent(rootValues);
            });
        }

        internal static ServerException ListTitleTaken()
        {
            return new ServerException("A list, survey, discussion board, or document library with the specified title already exists in this Web site.  Please choose another title.",
                -2130575342, "Microsoft.SharePoint.SPException");
        }

        /// <summary>Deletes the list (kept in the file with its deletion time, for the change log).</summary>
        public void DeleteObject()
        {
            Context.AddAction(scope =>
            {
                D.Deleted = scope.Store.NextTime();
                scope.Changed(scope.Store);
            });
        }

        /// <summary>Adds a list item or a folder (UnderlyingObjectType Folder, named by LeafName) in the folder FolderUrl;
        /// its values are set with item[...] and Update. A library takes folders only (files are added to its folders'
        /// Files); a name its folder already has is refused.</summary>
        public ListItem AddItem(ListItemCreationInformation parameters)
        {
            var p = parameters ?? new ListItemCreationInformation();
            bool isFolder = p.UnderlyingObjectType == FileSystemObjectType.Folder;
            string folderUrl = p.FolderUrl;
            var data = new ItemData
            {
                Type = isFolder ? "Folder" : "Item",
                Name = isFolder ? p.LeafName : null,
                Folder = "",
                Values = new Dictionary<string, JToken>(),
                Attachments = new List<AttachmentData>(),
            };
            var item = new ListItem(Context, this, () => NodeOrNull != null && D.Items.Contains(data) && !data.IsDeleted ? data : null);
            Context.AddAction(scope =>
            {
                var store = scope.Store;
                var l = D;
                if (!isFolder && Model.IsLibrary(l))
                    throw new ServerException("To add an item to a document library, use SPFileCollection.Add()", -2130575257, "Microsoft.SharePoint.SPException");
                string path = "";
                if (!string.IsNullOrEmpty(folderUrl))
                {
                    var folder = Model.ResolveUrl(store, folderUrl) as FolderNode;
                    if (folder == null || folder.List != l) throw ServerException.FileNotFound(folderUrl);
                    path = folder.Path;
                }
                if (isFolder)
                {
                    if (string.IsNullOrEmpty(data.Name)) throw new ServerException("The folder needs a name.", -2147024809, "System.ArgumentException");
                    if (Model.LiveItems(l).Any(i => (i.IsFolder || i.IsFile) && string.Equals(i.Folder, path, StringComparison.OrdinalIgnoreCase) && string.Equals(i.Name, data.Name, StringComparison.OrdinalIgnoreCase)))
                        throw new ServerException("A file or folder with the name " + (Model.FolderUrl(W, l, path) + "/" + data.Name).TrimStart('/') + " already exists.", -2130575257, "Microsoft.SharePoint.SPException");
                }
                var user = Context.CurrentSiteUser(store);
                DateTime now = store.NextTime();
                data.Id = l.Items.Select(i => i.Id).DefaultIfEmpty(0).Max() + 1;
                data.Folder = path;
                data.UniqueId = Guid.NewGuid();
                data.Created = data.Modified = now;
                data.Author = data.Editor = user.Id;
                l.Items.Add(data);
                scope.Changed(store);
            });
            return item;
        }

        public View DefaultView => Child("DefaultView", () => new View(Context, null, this, () => NodeOrNull == null ? null : Model.Views(D).FirstOrDefault(v => v.DefaultView)));

        public Web ParentWeb => Child("ParentWeb", () => new Web(Context, () => NodeOrNull == null ? null : S.WebOfList(D)));

        public Folder RootFolder => Child("RootFolder", () => new Folder(Context, () => new FolderNode(W, D, null)));

        public FieldCollection Fields => Child("Fields", () => new FieldCollection(Context, () => NodeOrNull, c => Model.Fields(D).Select(f => Field.Create(Context, f, this)), this));

        public ViewCollection Views => Child("Views", () => new ViewCollection(Context, () => NodeOrNull, c => Model.Views(D).Select(v => new View(Context, v, this)), this));

        public ContentTypeCollection ContentTypes => Child("ContentTypes", () => new ContentTypeCollection(Context, () => NodeOrNull, c => Model.ContentTypes(D).Select(ct => new ContentType(Context, ct, this)), this));

        public ListItemCollection GetItems(CamlQuery query)
        {
            var q = query ?? CamlQuery.CreateAllItemsQuery();
            string viewXml = q.ViewXml;
            string folder = q.FolderServerRelativeUrl;
            string paging = q.ListItemCollectionPosition == null ? null : q.ListItemCollectionPosition.PagingInfo;
            ListItemCollection result = null;
            result = new ListItemCollection(Context, () => NodeOrNull, c => Caml.Page(this, viewXml, folder, paging, result));
            return result;
        }

        public ListItem GetItemById(int id)
        {
            return new ListItem(Context, this, () => NodeOrNull == null ? null : D.Items.FirstOrDefault(i => i.Id == id && !i.IsDeleted));
        }

        public ListItem GetItemById(string id)
        {
            return GetItemById(int.Parse(id));
        }

        public ChangeCollection GetChanges(ChangeQuery query)
        {
            return new ChangeCollection(Context, () => NodeOrNull, c => ChangeLog.Query(Context, S, query, ChangeLog.ListScope, D.Id));
        }

        internal override IEnumerable<RoleAssignmentData> RoleAssignmentData()
        {
            if (D.HasUniqueRoleAssignments == true) return D.RoleAssignments;
            return ParentWeb.RoleAssignmentData();
        }
    }

    public sealed class ListCreationInformation
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public int TemplateType { get; set; }
        public Guid TemplateFeatureId { get; set; }
        public QuickLaunchOptions QuickLaunchOption { get; set; }
        public IDictionary<string, string> DataSourceProperties { get; set; }
    }

    /// <summary>The data source of an external list.</summary>
    public class ListDataSource : ClientValueObject
    {
        internal ListDataSource(Dictionary<string, string> properties)
        {
            Properties = new Dictionary<string, string>(properties);
        }

        public Dictionary<string, string> Properties { get; private set; }
    }

    public class ListCollection : ClientObjectCollection<List>
    {
        readonly Web _web;

        internal ListCollection(ClientRuntimeContext context, Web web)
            : base(context, () => web.NodeOrNull, c => Model.LiveLists(web.D).Select(l => { var id = l.Id; return new List(context, () => web.D.Lists.FirstOrDefault(x => x.Id == id && !x.IsDeleted), l); }))
        {
            _web = web;
        }

        public List GetById(Guid id)
        {
            return new List(Context, () => _web.NodeOrNull == null ? null : _web.D.Lists.FirstOrDefault(l => l.Id == id && !l.IsDeleted));
        }

        public List GetById(string id)
        {
            return GetById(new Guid(id));
        }

        /// <summary>The list of a title; the service looks it up when the query runs, and refuses a title the web does not have.</summary>
        public List GetByTitle(string title)
        {
            var web = _web;
            var list = new List(Context, () => web.NodeOrNull == null ? null : web.D.Lists.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase)));
            Context.AddAction(scope =>
            {
                if (web.NodeOrNull != null && list.NodeOrNull == null)
                    throw new ServerException(string.Format("List '{0}' does not exist at site with URL '{1}'.", title, web.Url), -2130575322, "System.ArgumentException");
            });
            return list;
        }

        /// <summary>Creates a list of a template (TemplateType, else the template of TemplateFeatureId) with its default
        /// view and content types: its url is made from its title; libraries keep versions. A title the web already has
        /// is refused.</summary>
        public List Add(ListCreationInformation parameters)
        {
            if (parameters == null) throw new ArgumentNullException("parameters");
            int template = parameters.TemplateType;
            if (template == 0 && parameters.TemplateFeatureId != Guid.Empty)
            {
                var known = ListTemplate.Standard.FirstOrDefault(t => Model.TemplateFeatureId(t.Item1) == parameters.TemplateFeatureId);
                if (known != null) template = known.Item1;
            }
            var data = new ListData
            {
                Id = Guid.NewGuid(),
                Title = parameters.Title,
                Description = parameters.Description,
                BaseTemplate = template == 0 ? 100 : template,
                EnableVersioning = Model.BaseTypeOf(template) == BaseType.DocumentLibrary,
                OnQuickLaunch = parameters.QuickLaunchOption == QuickLaunchOptions.On ? true : parameters.QuickLaunchOption == QuickLaunchOptions.Off ? false : (bool?)null,
                DataSource = parameters.DataSourceProperties != null && parameters.DataSourceProperties.Count > 0 ? new Dictionary<string, string>(parameters.DataSourceProperties) : null,
                RoleAssignments = new List<RoleAssignmentData>(),
                Fields = new List<FieldData>(),
                Views = new List<ViewData>(),
                ContentTypes = new List<ContentTypeData>(),
                Items = new List<ItemData>(),
            };
            var web = _web;
            var list = new List(Context, () =>
            {
                var w = web.NodeOrNull as WebData;
                return w != null && w.Lists.Contains(data) && !data.IsDeleted ? data : null;
            });
            Context.AddAction(scope =>
            {
                var w = web.D;
                if (string.IsNullOrWhiteSpace(data.Title)) throw new ServerException("The list needs a title.", -2147024809, "System.ArgumentException");
                if (Model.LiveLists(w).Any(l => string.Equals(l.Title, data.Title, StringComparison.OrdinalIgnoreCase))) throw List.ListTitleTaken();
                data.Url = Model.NewListUrl(w, data.Title, data.BaseTemplate);
                data.Created = data.Modified = scope.Store.NextTime();
                // the new list's default view and content types are written with it (fields added later go into its
                // default content type, and into its default view when asked)
                Model.StoredViews(data);
                Model.StoredContentTypes(data);
                w.Lists.Add(data);
                scope.Changed(scope.Store);
            });
            AddCreated(list);
            return list;
        }
    }

    /// <summary>The list templates a web offers (the service's standard ones).</summary>
    public class ListTemplate : ClientObject
    {
        internal static readonly Tuple<int, string, string>[] Standard =
        {
            Tuple.Create(100, "Custom List", "custlist"),
            Tuple.Create(101, "Document Library", "doclib"),
            Tuple.Create(102, "Survey", "survey"),
            Tuple.Create(103, "Links", "links"),
            Tuple.Create(104, "Announcements", "announce"),
            Tuple.Create(105, "Contacts", "contacts"),
            Tuple.Create(106, "Calendar", "events"),
            Tuple.Create(107, "Tasks", "tasks"),
            Tuple.Create(108, "Discussion Board", "discuss"),
            Tuple.Create(109, "Picture Library", "piclib"),
            Tuple.Create(119, "Site Pages", "webpagelib"),
            Tuple.Create(120, "Custom List in Datasheet View", "gridlist"),
            Tuple.Create(171, "Tasks", "hierarchytasks"),
            Tuple.Create(700, "Documents", "mydocuments"),
            Tuple.Create(1100, "Issue Tracking", "issuetracking"),
        };

        readonly Tuple<int, string, string> _t;

        internal ListTemplate(ClientRuntimeContext context, Tuple<int, string, string> template) : base(context, null, template)
        {
            _t = template;
        }

        public int ListTemplateTypeKind => _t.Item1;
        public string Name => _t.Item2;
        public string InternalName => _t.Item3;
        public string Description => _t.Item2;
        public Guid FeatureId => StandInRoot.NameGuid("listtemplate:" + _t.Item1);
        public BaseType BaseType => Model.BaseTypeOf(_t.Item1);
        public bool Hidden => false;
        public bool IsCustomListTemplate => false;
        public bool AllowsFolderCreation => true;
        public bool OnQuickLaunch => true;
        public string ImageUrl => "/_layouts/15/images/itgen.png?rev=47";
    }

    public class ListTemplateCollection : ClientObjectCollection<ListTemplate>
    {
        internal ListTemplateCollection(ClientRuntimeContext context, Func<object> resolver, Func<ClientObjectCollection<ListTemplate>, IEnumerable<ListTemplate>> items)
            : base(context, resolver, items)
        {
        }

        public ListTemplate GetByName(string name)
        {
            return Items.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    // ---------------------------------------------------------------- principals and roles

    public class Principal : ClientObject
    {
        internal Principal(ClientRuntimeContext context, Func<object> resolver, object node) : base(context, resolver, node)
        {
        }

        internal virtual int PrincipalId => 0;

        public int Id => PrincipalId;

        public virtual string Title => null;

        public virtual string LoginName => null;

        public virtual PrincipalType PrincipalType => PrincipalType.None;

        public virtual bool IsHiddenInUI => false;
    }

    public class User : Principal
    {
        internal User(ClientRuntimeContext context, Func<object> resolver, UserData node = null) : base(context, resolver, node)
        {
        }

        internal override Exception NotFound()
        {
            return ServerException.NotFound("User");
        }

        UserData D => Node<UserData>();

        internal override int PrincipalId => D.Id;
        public override string Title => D.Title;
        public override string LoginName => D.LoginName;
        public override bool IsHiddenInUI => D.IsHiddenInUI;
        public override PrincipalType PrincipalType
        {
            get
            {
                PrincipalType t;
                return D.PrincipalType != null && Enum.TryParse(D.PrincipalType, true, out t) ? t : PrincipalType.User;
            }
        }

        public string Email => D.Email ?? "";
        public bool IsSiteAdmin => D.IsSiteAdmin;
        public bool IsShareByEmailGuestUser => D.IsShareByEmailGuestUser;
        public bool IsEmailAuthenticationGuestUser => false;
        public UserIdInfo AadObjectId => new UserIdInfo { NameId = D.AadObjectId.HasValue ? D.AadObjectId.Value.ToString() : "", NameIdIssuer = "urn:federation:microsoftonline" };
        public UserIdInfo UserId => AadObjectId;
        public string UserPrincipalName
        {
            get
            {
                int bar = (D.LoginName ?? "").LastIndexOf('|');
                return bar >= 0 ? D.LoginName.Substring(bar + 1) : D.LoginName;
            }
        }

        public Web ParentWeb => Child("ParentWeb", () => new Web(Context, () => Context.RequireStore().Data.RootWeb));

        public GroupCollection Groups => Child("Groups", () => new GroupCollection(Context, () => NodeOrNull, c => Context.RequireStore().Data.Groups.Where(g => g.Members.Contains(D.Id)).Select(g => new Group(Context, null, g))));
    }

    public class UserIdInfo : ClientValueObject
    {
        public string NameId { get; set; }
        public string NameIdIssuer { get; set; }
    }

    public class Group : Principal
    {
        internal Group(ClientRuntimeContext context, Func<object> resolver, GroupData node = null) : base(context, resolver, node)
        {
        }

        internal override Exception NotFound()
        {
            return new ServerException("Group cannot be found.", -2146232832, "Microsoft.SharePoint.SPException");
        }

        GroupData D => Node<GroupData>();

        internal override int PrincipalId => D.Id;
        public override string Title => D.Title;
        public override string LoginName => D.LoginName ?? D.Title;
        public override PrincipalType PrincipalType => PrincipalType.SharePointGroup;
        public string Description => D.Description ?? "";
        public string OwnerTitle => D.OwnerTitle ?? D.Title;
        public bool AllowMembersEditMembership => D.AllowMembersEditMembership;
        public bool AllowRequestToJoinLeave => D.AllowRequestToJoinLeave;
        public bool AutoAcceptRequestToJoinLeave => D.AutoAcceptRequestToJoinLeave;
        public bool OnlyAllowMembersViewMembership => D.OnlyAllowMembersViewMembership;
        public string RequestToJoinLeaveEmailSetting => D.RequestToJoinLeaveEmailSetting ?? "";
        public bool IsShareByEmailGuestUsersGroup => false;
        public bool CanCurrentUserManageGroup => CurrentUserOwns();
        public bool CanCurrentUserEditMembership => CurrentUserOwns() || (D.AllowMembersEditMembership && CurrentUserIsMember());
        public bool CanCurrentUserViewMembership => !D.OnlyAllowMembersViewMembership || CurrentUserOwns() || CurrentUserIsMember();

        UserData CurrentSiteUser()
        {
            var signedIn = Context.SignedInUser;
            return signedIn == null ? null : Context.RequireStore().FindUserByUpn(signedIn.UserPrincipalName);
        }

        /// <summary>Whether the signed-in user manages the group: an app, a tenant or site administrator, or a member of
        /// the group's owner group.</summary>
        bool CurrentUserOwns()
        {
            var signedIn = Context.SignedInUser;
            if (signedIn == null || signedIn.IsAdmin) return true;
            var user = CurrentSiteUser();
            if (user == null) return false;
            if (user.IsSiteAdmin) return true;
            var owner = Context.RequireStore().Data.Groups.FirstOrDefault(g => string.Equals(g.Title, OwnerTitle, StringComparison.OrdinalIgnoreCase));
            return owner != null && owner.Members.Contains(user.Id);
        }

        bool CurrentUserIsMember()
        {
            var user = CurrentSiteUser();
            return user != null && D.Members.Contains(user.Id);
        }

        public UserCollection Users => Child("Users", () => new UserCollection(Context, () => NodeOrNull, c =>
        {
            var store = Context.RequireStore();
            return D.Members.Select(id => store.FindUser(id)).Where(u => u != null).Select(u => new User(Context, null, u));
        }));
    }

    public class UserCollection : ClientObjectCollection<User>
    {
        internal UserCollection(ClientRuntimeContext context, Func<object> resolver, Func<ClientObjectCollection<User>, IEnumerable<User>> items)
            : base(context, resolver, items)
        {
        }

        public User GetById(int id)
        {
            return new User(Context, () => Items.Select(u => u.NodeOrNull as UserData).FirstOrDefault(u => u != null && u.Id == id));
        }

        public User GetByEmail(string emailAddress)
        {
            return new User(Context, () => Items.Select(u => u.NodeOrNull as UserData).FirstOrDefault(u => u != null && string.Equals(u.Email, emailAddress, StringComparison.OrdinalIgnoreCase)));
        }

        public User GetByLoginName(string loginName)
        {
            return new User(Context, () => Items.Select(u => u.NodeOrNull as UserData).FirstOrDefault(u => u != null && string.Equals(u.LoginName, loginName, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public class GroupCollection : ClientObjectCollection<Group>
    {
        internal GroupCollection(ClientRuntimeContext context, Func<object> resolver, Func<ClientObjectCollection<Group>, IEnumerable<Group>> items)
            : base(context, resolver, items)
        {
        }

        public Group GetByName(string name)
        {
            return new Group(Context, () => Context.RequireStore().Data.Groups.FirstOrDefault(g => string.Equals(g.Title, name, StringComparison.OrdinalIgnoreCase)));
        }

        public Group GetById(int id)
        {
            return new Group(Context, () => Context.RequireStore().Data.Groups.FirstOrDefault(g => g.Id == id));
        }
    }

    public class RoleDefinition : ClientObject
    {
        internal RoleDefinition(ClientRuntimeContext context, RoleDefinitionData node) : base(context, null, node)
        {
        }

        RoleDefinitionData D => Node<RoleDefinitionData>();

        public int Id => D.Id;
        public string Name => D.Name;
        public string Description => D.Description ?? "";
        public int Order => D.Order;
        public bool Hidden => D.Hidden;
        public RoleType RoleTypeKind
        {
            get
            {
                RoleType t;
                return D.RoleTypeKind != null && Enum.TryParse(D.RoleTypeKind, true, out t) ? t : RoleType.None;
            }
        }

        public BasePermissions BasePermissions => new BasePermissions { High = D.PermissionsHigh, Low = D.PermissionsLow };
    }

    public class RoleDefinitionCollection : ClientObjectCollection<RoleDefinition>
    {
        internal RoleDefinitionCollection(ClientRuntimeContext context, Func<object> resolver, Func<ClientObjectCollection<RoleDefinition>, IEnumerable<RoleDefinition>> items)
            : base(context, resolver, items)
        {
        }

        public RoleDefinition GetByName(string name)
        {
            return Items.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public RoleDefinition GetByType(RoleType roleType)
        {
            return Items.FirstOrDefault(r => r.RoleTypeKind == roleType);
        }

        public RoleDefinition GetById(int id)
        {
            return Items.FirstOrDefault(r => r.Id == id);
        }
    }

    public class RoleDefinitionBindingCollection : ClientObjectCollection<RoleDefinition>
    {
        internal RoleDefinitionBindingCollection(ClientRuntimeContext context, Func<object> resolver, Func<ClientObjectCollection<RoleDefinition>, IEnumerable<RoleDefinition>> items)
            : base(context, resolver, items)
        {
        }
    }

    public class RoleAssignment : ClientObject
    {
        internal RoleAssignment(ClientRuntimeContext context, RoleAssignmentData node) : base(context, null, node)
        {
        }

        RoleAssignmentData D => Node<RoleAssignmentData>();

        public int PrincipalId => D.PrincipalId;

        public Principal Member => Child("Member", () =>
        {
            var store = Context.RequireStore();
            var group = store.Data.Groups.FirstOrDefault(g => g.Id == D.PrincipalId);
            if (group != null) return (Principal)new Group(Context, null, group);
            var id = D.PrincipalId;
            return new User(Context, () => store.FindUser(id));
        });

        public RoleDefinitionBindingCollection RoleDefinitionBindings => Child("RoleDefinitionBindings", () => new RoleDefinitionBindingCollection(Context, () => NodeOrNull, c =>
            (D.RoleDefinitionIds ?? new List<int>()).Select(id => Context.RequireStore().Data.RoleDefinitions.FirstOrDefault(r => r.Id == id)).Where(r => r != null).Select(r => new RoleDefinition(Context, r))));
    }

    public class RoleAssignmentCollection : ClientObjectCollection<RoleAssignment>
    {
        internal RoleAssignmentCollection(ClientRuntimeContext context, Func<object> resolver, Func<ClientObjectCollection<RoleAssignment>, IEnumerable<RoleAssignment>> items)
            : base(context, resolver, items)
        {
        }

        /// <summary>The SharePoint groups that hold role assignments here.</summary>
        public GroupCollection Groups => Child("Groups", () => new GroupCollection(Context, () => NodeOrNull, c =>
            Items.Select(r => r.Member).OfType<Group>()));

        public RoleAssignment GetByPrincipalId(int principalId)
        {
            return Items.FirstOrDefault(r => r.PrincipalId == principalId);
        }
    }

    public class BasePermissions : ClientValueObject
    {
        internal static BasePermissions Full => new BasePermissions { High = 0x7FFFFFFF, Low = unchecked((long)0xFFFFFFFFFFFFFFFF) };

        public long High { get; set; }

        public long Low { get; set; }
    }

    // ---------------------------------------------------------------- small web parts

    public class PropertyValues : ClientObject
    {
        readonly Func<Dictionary<string, object>> _values;

        internal PropertyValues(ClientRuntimeContext context, Func<object> resolver, Func<Dictionary<string, object>> values) : base(context, resolver)
        {
            _values = values;
        }

        public Dictionary<string, object> FieldValues => _values();

        public object this[string fieldName]
        {
            get
            {
                object v;
                return FieldValues.TryGetValue(fieldName, out v) ? v : null;
            }
        }
    }

    public class RegionalSettings : ClientObject
    {
        readonly uint _locale;

        internal RegionalSettings(ClientRuntimeContext context, Func<object> resolver, uint locale) : base(context, resolver)
        {
            _locale = locale;
        }

        public uint LocaleId => _locale;
    }

    public class Navigation : ClientObject
    {
        internal Navigation(ClientRuntimeContext context, Func<object> resolver) : base(context, resolver)
        {
        }

        public bool UseShared => false;
    }

    public sealed class ResourcePath : ClientValueObject
    {
        ResourcePath(string decodedUrl)
        {
            DecodedUrl = decodedUrl;
        }

        public string DecodedUrl { get; private set; }

        public static ResourcePath FromDecodedUrl(string decodedUrl)
        {
            return new ResourcePath(decodedUrl);
        }

        public override string ToString()
        {
            return DecodedUrl;
        }
    }
}
