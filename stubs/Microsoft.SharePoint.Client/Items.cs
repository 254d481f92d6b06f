// Stand-in for SharePoint Online's client object model (CSOM): list items and their field values, CAML paging,
// fields, views and content types, and the field value classes (their property names are CSOM's: the catalogs store
// them as JSON).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Client.StandIn;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    public class ListItem : SecurableObject
    {
        readonly List _list;
        readonly Dictionary<string, object> _pendingValues = new Dictionary<string, object>();

        internal ListItem(ClientRuntimeContext context, List list, Func<object> resolver, ItemData node = null) : base(context, resolver, node)
        {
            _list = list;
        }

        internal override Exception NotFound()
        {
            return ServerException.ItemNotFound();
        }

        internal ItemData D => Node<ItemData>();

        SiteStore S => Context.RequireStore();

        public int Id => D.Id;

        public string DisplayName
        {
            get
            {
                var d = D;
                if (d.IsFile) return System.IO.Path.GetFileNameWithoutExtension(d.Name);
                if (d.IsFolder) return d.Name;
                JToken title;
                return d.Values.TryGetValue("Title", out title) && title.Type != JTokenType.Null ? title.ToString() : "";
            }
        }

        /// <summary>Folder for folders; File for files and for plain list items, as the service answers.</summary>
        public FileSystemObjectType FileSystemObjectType => D.IsFolder ? FileSystemObjectType.Folder : FileSystemObjectType.File;

        public string FileDirRef => Model.FolderUrl(_list.W, _list.D, D.Folder);

        public bool CommentsDisabled => false;

        public override bool HasUniqueRoleAssignments => false;

        public List ParentList => _list;

        public Dictionary<string, object> FieldValues
        {
            get
            {
                var values = Model.FieldValues(S, _list.W, _list.D, D);
                foreach (var p in _pendingValues) values[p.Key] = p.Value;
                return values;
            }
        }

        public object this[string fieldName]
        {
            get
            {
                object v;
                return FieldValues.TryGetValue(fieldName, out v) ? v : null;
            }
            set
            {
                _pendingValues[fieldName] = value;
            }
        }

        public ContentType ContentType => Child("ContentType", () =>
        {
            string id = ((ContentTypeId)FieldValues["ContentTypeId"]).StringValue;
            return new ContentType(Context, Model.ContentTypes(_list.D).FirstOrDefault(c => c.Id == id) ?? Model.ContentTypes(_list.D).First(), _list);
        });

        public File File => Child("File", () => new File(Context, () => NodeOrNull != null && D.IsFile ? new FileNode(_list.W, _list.D, D, null) : null, null, null, true));

        public Folder Folder => Child("Folder", () => new Folder(Context, () => NodeOrNull != null && D.IsFolder ? new FolderNode(_list.W, _list.D, D) : null, null, true));

        public AttachmentCollection AttachmentFiles => Child("AttachmentFiles", () => new AttachmentCollection(Context, () => NodeOrNull, c =>
            D.Attachments.Select(a => new Attachment(Context, new FileNode(_list.W, _list.D, D, a)))));

        internal override IEnumerable<RoleAssignmentData> RoleAssignmentData()
        {
            return _list.RoleAssignmentData();
        }

        /// <summary>Writes the values set on the item (item["Field"] = value) when the query is executed.</summary>
        public void Update()
        {
            var values = new Dictionary<string, object>(_pendingValues);
            _pendingValues.Clear();
            Context.AddAction(scope =>
            {
                var store = scope.Store;
                var item = D;
                var editor = Context.CurrentSiteUser(store);
                bool modifiedSet = false, editorSet = false;
                foreach (var p in values)
                {
                    switch (p.Key)
                    {
                        case "ID": case "FileRef": case "FileDirRef": case "FSObjType": case "UniqueId": case "GUID": case "_UIVersionString": case "Attachments":
                            break;
                        case "ContentTypeId":
                            item.ContentTypeId = p.Value == null ? null : p.Value.ToString();
                            break;
                        case "Created":
                            if (p.Value is DateTime) item.Created = ((DateTime)p.Value).ToUniversalTime();
                            break;
                        case "Modified":
                            if (p.Value is DateTime) { item.Modified = ((DateTime)p.Value).ToUniversalTime(); modifiedSet = true; }
                            break;
                        case "Author":
                            item.Author = UserId(p.Value, item.Author);
                            break;
                        case "Editor":
                            item.Editor = UserId(p.Value, item.Editor);
                            editorSet = true;
                            break;
                        case "FileLeafRef":
                            if (p.Value != null && (item.IsFile || item.IsFolder)) item.Name = p.Value.ToString();
                            break;
                        default:
                            item.Values[p.Key] = Model.ToJson(p.Value);
                            break;
                    }
                }
                if (!modifiedSet) item.Modified = store.NextTime();
                if (!editorSet) item.Editor = editor.Id;
                scope.Changed(store);
            });
        }

        static int UserId(object value, int old)
        {
            var lookup = value as FieldLookupValue;
            if (lookup != null) return lookup.LookupId;
            if (value is int) return (int)value;
            return old;
        }

        /// <summary>Deletes the item (kept in the file with its deletion time, for the change log).</summary>
        public void DeleteObject()
        {
            Context.AddAction(scope =>
            {
                var item = D;
                DateTime now = scope.Store.NextTime();
                item.Deleted = now;
                if (item.IsFolder)
                {
                    string path = Model.FolderPath(item);
                    foreach (var child in _list.D.Items.Where(i => !i.IsDeleted && (i.Folder == path || i.Folder.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase))))
                        child.Deleted = now;
                }
                scope.Changed(scope.Store);
            });
        }
    }

    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
        internal ListItemCollection(ClientRuntimeContext context, Func<object> resolver, Func<ClientObjectCollection<ListItem>, IEnumerable<ListItem>> items)
            : base(context, resolver, items)
        {
        }

        /// <summary>Where the next page starts; null after the last page.</summary>
        public ListItemCollectionPosition ListItemCollectionPosition
        {
            get
            {
                var unused = Items;
                return NextPosition;
            }
        }

        internal ListItemCollectionPosition NextPosition { get; set; }
    }

    public class ListItemCollectionPosition : ClientValueObject
    {
        public string PagingInfo { get; set; }
    }

    public class CamlQuery : ClientValueObject
    {
        public string ViewXml { get; set; }

        public ListItemCollectionPosition ListItemCollectionPosition { get; set; }

        public string FolderServerRelativeUrl { get; set; }

        public bool DatesInUtc { get; set; }

        public static CamlQuery CreateAllItemsQuery()
        {
            return new CamlQuery { ViewXml = "<View Scope=\"RecursiveAll\"><Query></Query></View>" };
        }

        public static CamlQuery CreateAllItemsQuery(int rowLimit, params string[] viewFields)
        {
            return new CamlQuery { ViewXml = "<View Scope=\"RecursiveAll\"><RowLimit>" + rowLimit + "</RowLimit></View>" };
        }

        public static CamlQuery CreateAllFoldersQuery()
        {
            return new CamlQuery { ViewXml = "<View Scope=\"RecursiveAll\"><Query><Where><Eq><FieldRef Name=\"FSObjType\" /><Value Type=\"Integer\">1</Value></Eq></Where></Query></View>" };
        }
    }

    // ---------------------------------------------------------------- fields

    public class Field : ClientObject
    {
        readonly List _list;

        internal Field(ClientRuntimeContext context, FieldData node, List list) : base(context, null, node)
        {
            _list = list;
        }

        internal static Field Create(ClientRuntimeContext context, FieldData data, List list)
        {
            switch (Model.FieldTypeOf(data))
            {
                case FieldType.Calculated: return new FieldCalculated(context, data, list);
                case FieldType.User: return new FieldUser(context, data, list);
                case FieldType.Lookup: return new FieldLookup(context, data, list);
                case FieldType.Choice: return new FieldChoice(context, data, list);
                case FieldType.MultiChoice: return new FieldMultiChoice(context, data, list);
                case FieldType.DateTime: return new FieldDateTime(context, data, list);
                case FieldType.Number: return new FieldNumber(context, data, list);
                case FieldType.Text: return new FieldText(context, data, list);
                case FieldType.Note: return new FieldMultiLineText(context, data, list);
                case FieldType.URL: return new FieldUrl(context, data, list);
                default: return new Field(context, data, list);
            }
        }

        internal FieldData D => Node<FieldData>();

        public Guid Id => D.Id;
        public string InternalName => D.InternalName;
        public string StaticName => D.InternalName;
        public string EntityPropertyName => D.InternalName;
        public string Title => D.Title;
        public string Description => D.Description ?? "";
        public FieldType FieldTypeKind => Model.FieldTypeOf(D);
        public string TypeAsString => Model.TypeAsStringOf(D);
        public string TypeDisplayName => Model.TypeAsStringOf(D);
        public string TypeShortDescription => Model.TypeAsStringOf(D);
        public bool Hidden => D.Hidden;
        public bool ReadOnlyField => D.ReadOnly;
        public bool Required => D.Required;
        public bool Indexed => D.Indexed;
        public bool AutoIndexed => false;
        public bool Sealed => D.Sealed || D.BuiltIn;
        public bool CanBeDeleted => !D.BuiltIn;
        public bool FromBaseType => D.BuiltIn;
        public bool Sortable => true;
        public bool Filterable => true;
        public bool EnforceUniqueValues => false;
        public string Group => D.Group ?? "Custom Columns";
        public string DefaultValue => D.DefaultValue;
        public string DefaultFormula => null;
        public string ValidationFormula => null;
        public string ValidationMessage => null;
        public string JSLink => "clienttemplates.js";
        public string Scope => _list != null ? Model.ListRootUrl(_list.W, _list.D) : null;
        public string Direction => "none";
        public bool NoCrawl => false;
        public bool PinnedToFiltersPane => false;
        public bool ShowInFiltersPane => false;
        public string ClientSideComponentProperties => null;
        public Guid ClientSideComponentId => Guid.Empty;
        public string CustomFormatter => null;
        public int DisplayFormat => 0;
        public string LookupField => D.LookupField ?? (Model.FieldTypeOf(D) == FieldType.Lookup || Model.FieldTypeOf(D) == FieldType.User ? "Title" : null);
        public string SchemaXml => SchemaXmlOf(D);
        public string SchemaXmlWithResourceTokens => SchemaXmlOf(D);

        internal static string SchemaXmlOf(FieldData d)
        {
            var e = new XElement("Field",
                new XAttribute("ID", "{" + d.Id + "}"),
                new XAttribute("Type", Model.TypeAsStringOf(d)),
                new XAttribute("Name", d.InternalName),
                new XAttribute("StaticName", d.InternalName),
                new XAttribute("DisplayName", d.Title ?? d.InternalName));
            if (d.Required) e.Add(new XAttribute("Required", "TRUE"));
            if (d.Hidden) e.Add(new XAttribute("Hidden", "TRUE"));
            if (d.ReadOnly) e.Add(new XAttribute("ReadOnly", "TRUE"));
            if (d.LookupList.HasValue) e.Add(new XAttribute("List", "{" + d.LookupList.Value + "}"), new XAttribute("ShowField", d.LookupField ?? "Title"));
            if (Model.IsMulti(d)) e.Add(new XAttribute("Mult", "TRUE"));
            if (d.OutputType != null) e.Add(new XAttribute("ResultType", d.OutputType));
            if (d.Choices != null && d.Choices.Count > 0) e.Add(new XElement("CHOICES", d.Choices.Select(c => new XElement("CHOICE", c))));
            if (d.DefaultValue != null) e.Add(new XElement("Default", d.DefaultValue));
            if (d.Formula != null) e.Add(new XElement("Formula", d.Formula));
            return e.ToString(SaveOptions.DisableFormatting);
        }
    }

    public class FieldText : Field
    {
        internal FieldText(ClientRuntimeContext context, FieldData node, List list) : base(context, node, list)
        {
        }

        public int MaxLength => 255;
    }

    public class FieldMultiLineText : Field
    {
        internal FieldMultiLineText(ClientRuntimeContext context, FieldData node, List list) : base(context, node, list)
        {
        }

        public bool RichText => false;
        public int NumberOfLines => 6;
    }

    public class FieldNumber : Field
    {
        internal FieldNumber(ClientRuntimeContext context, FieldData node, List list) : base(context, node, list)
        {
        }
    }

    public class FieldDateTime : Field
    {
        internal FieldDateTime(ClientRuntimeContext context, FieldData node, List list) : base(context, node, list)
        {
        }
    }

    public class FieldUrl : Field
    {
        internal FieldUrl(ClientRuntimeContext context, FieldData node, List list) : base(context, node, list)
        {
        }
    }

    public class FieldMultiChoice : Field
    {
        internal FieldMultiChoice(ClientRuntimeContext context, FieldData node, List list) : base(context, node, list)
        {
        }

        public string[] Choices => (D.Choices ?? new List<string>()).ToArray();
    }

    public class FieldChoice : FieldMultiChoice
    {
        internal FieldChoice(ClientRuntimeContext context, FieldData node, List list) : base(context, node, list)
        {
        }
    }

    public class FieldCalculated : Field
    {
        internal FieldCalculated(ClientRuntimeContext context, FieldData node, List list) : base(context, node, list)
        {
        }

        public FieldType OutputType => Model.OutputTypeOf(D);

        public string Formula => D.Formula;
    }

    public class FieldLookup : Field
    {
        internal FieldLookup(ClientRuntimeContext context, FieldData node, List list) : base(context, node, list)
        {
        }

        public string LookupList => D.LookupList.HasValue ? "{" + D.LookupList.Value + "}" : "";

        public bool AllowMultipleValues => Model.IsMulti(D);
    }

    public class FieldUser : FieldLookup
    {
        internal FieldUser(ClientRuntimeContext context, FieldData node, List list) : base(context, node, list)
        {
        }
    }

    public class FieldCollection : ClientObjectCollection<Field>
    {
        internal FieldCollection(ClientRuntimeContext context, Func<object> resolver, Func<ClientObjectCollection<Field>, IEnumerable<Field>> items)
            : base(context, resolver, items)
        {
        }

        public Field GetById(Guid id)
        {
            return Items.FirstOrDefault(f => f.Id == id);
        }

        public Field GetByInternalNameOrTitle(string strName)
        {
            return Items.FirstOrDefault(f => string.Equals(f.InternalName, strName, StringComparison.OrdinalIgnoreCase))
                ?? Items.FirstOrDefault(f => string.Equals(f.Title, strName, StringComparison.OrdinalIgnoreCase));
        }

        public Field GetByTitle(string title)
        {
            return Items.FirstOrDefault(f => string.Equals(f.Title, title, StringComparison.OrdinalIgnoreCase));
        }
    }

    // ---------------------------------------------------------------- content types

    public class ContentTypeId : ClientValueObject
    {
        public ContentTypeId()
        {
        }

        internal ContentTypeId(string value)
        {
            StringValue = value;
        }

        public string StringValue { get; set; }

        public override string ToString()
        {
            return StringValue;
        }
    }

    public class ContentType : ClientObject
    {
        readonly List _list;

        internal ContentType(ClientRuntimeContext context, ContentTypeData node, List list) : base(context, null, node)
        {
            _list = list;
        }

        ContentTypeData D => Node<ContentTypeData>();

        public ContentTypeId Id => new ContentTypeId(D.Id);
        public string StringId => D.Id;
        public string Name => D.Name;
        public string Group => D.Group ?? "";
        public string Description => D.Description ?? "";
        public bool Hidden => D.Hidden;
        public bool ReadOnly => D.ReadOnly;
        public bool Sealed => D.Sealed;
        public string SchemaXml => new XElement("ContentType", new XAttribute("ID", D.Id), new XAttribute("Name", D.Name ?? ""), new XAttribute("Group", D.Group ?? "")).ToString(SaveOptions.DisableFormatting);

        /// <summary>The content type this one is made from: its id less the last step.</summary>
        public ContentType Parent => Child("Parent", () =>
        {
            string id = D.Id;
            string parentId = id.Length > 34 && id.Substring(id.Length - 34, 2) == "00" ? id.Substring(0, id.Length - 34) : id.Length > 4 ? id.Substring(0, id.Length - 2) : id;
            return new ContentType(Context, new ContentTypeData { Id = parentId, Name = parentId, FieldLinks = new List<FieldLinkData>() }, null);
        });

        public FieldLinkCollection FieldLinks => Child("FieldLinks", () => new FieldLinkCollection(Context, () => NodeOrNull, c => D.FieldLinks.Select(l => new FieldLink(Context, l))));

        public FieldCollection Fields => Child("Fields", () => new FieldCollection(Context, () => NodeOrNull, c =>
        {
            var all = _list != null ? Model.Fields(_list.D) : Context.RequireStore().AllWebs().SelectMany(w => w.Fields).ToList();
            return D.FieldLinks.Select(l => all.FirstOrDefault(f => f.Id == l.Id) ?? all.FirstOrDefault(f => f.InternalName == l.Name))
                .Where(f => f != null).Select(f => Field.Create(Context, f, _list));
        }));
    }

    public class ContentTypeCollection : ClientObjectCollection<ContentType>
    {
        internal ContentTypeCollection(ClientRuntimeContext context, Func<object> resolver, Func<ClientObjectCollection<ContentType>, IEnumerable<ContentType>> items)
            : base(context, resolver, items)
        {
        }

        public ContentType GetById(string contentTypeId)
        {
            return Items.FirstOrDefault(c => string.Equals(c.StringId, contentTypeId, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class FieldLink : ClientObject
    {
        internal FieldLink(ClientRuntimeContext context, FieldLinkData node) : base(context, null, node)
        {
        }

        FieldLinkData D => Node<FieldLinkData>();

        public Guid Id => D.Id;
        public string Name => D.Name;
        public string DisplayName => D.Name;
        public bool Required => D.Required;
        public bool Hidden => D.Hidden;
        public bool ReadOnly => false;
        public bool ShowInDisplayForm => true;
    }

    public class FieldLinkCollection : ClientObjectCollection<FieldLink>
    {
        internal FieldLinkCollection(ClientRuntimeContext context, Func<object> resolver, Func<ClientObjectCollection<FieldLink>, IEnumerable<FieldLink>> items)
            : base(context, resolver, items)
        {
        }

        public FieldLink GetById(Guid id)
        {
            return Items.FirstOrDefault(l => l.Id == id);
        }
    }

    // ---------------------------------------------------------------- views

    public class View : ClientObject
    {
        readonly List _list;

        internal View(ClientRuntimeContext context, ViewData node, List list) : base(context, null, node)
        {
            _list = list;
        }

        ViewData D => Node<ViewData>();

        public Guid Id => D.Id;
        public string Title => D.Title;
        public bool DefaultView => D.DefaultView;
        public bool DefaultViewForContentType => false;
        public bool Hidden => D.Hidden;
        public bool PersonalView => D.PersonalView;
        public bool ReadOnlyView => false;
        public bool MobileView => false;
        public bool MobileDefaultView => false;
        public bool EditorModified => false;
        public bool OrderedView => false;
        public bool Paged => D.Paged ?? true;
        public bool Threaded => false;
        public bool IncludeRootFolder => false;
        public bool RequiresClientIntegration => false;
        public bool TabularView => true;
        public uint RowLimit => (uint)(D.RowLimit ?? 30);
        public string ViewQuery => D.ViewQuery ?? "";
        public string ViewType => D.ViewType ?? "HTML";
        public string BaseViewId => "1";
        public ContentTypeId ContentTypeId => new ContentTypeId("0x");
        public string Aggregations => null;
        public string AggregationsStatus => null;
        public string Formats => null;
        public string ImageUrl => "/_layouts/15/images/generic.png";
        public string JSLink => "clienttemplates.js";
        public string Method => null;
        public string ModerationType => null;
        public string StyleId => null;
        public string Toolbar => "";
        public string ToolbarTemplateName => null;
        public string ViewData => null;
        public string ViewJoins => null;
        public string ViewProjectedFields => null;
        public string VisualizationInfo => null;
        public ListPageRenderType PageRenderType => ListPageRenderType.Modern;
        public string ServerRelativeUrl => Model.ViewUrl(_list.W, _list.D, D);
        public ResourcePath ServerRelativePath => ResourcePath.FromDecodedUrl(ServerRelativeUrl);

        public ViewScope Scope
        {
            get
            {
                ViewScope s;
                return D.Scope != null && Enum.TryParse(D.Scope, true, out s) ? s : ViewScope.DefaultValue;
            }
        }

        public ViewFieldCollection ViewFields => Child("ViewFields", () => new ViewFieldCollection(Context, () => NodeOrNull, () => D.ViewFields));

        public string ListViewXml => HtmlSchemaXml;

        public string HtmlSchemaXml
        {
            get
            {
                var e = new XElement("View",
                    new XAttribute("Name", "{" + D.Id.ToString().ToUpperInvariant() + "}"),
                    new XAttribute("DefaultView", D.DefaultView ? "TRUE" : "FALSE"),
                    new XAttribute("Type", ViewType),
                    new XAttribute("DisplayName", D.Title ?? ""),
                    new XAttribute("Url", ServerRelativeUrl),
                    new XElement("ViewFields", D.ViewFields.Select(f => new XElement("FieldRef", new XAttribute("Name", f)))),
                    new XElement("RowLimit", new XAttribute("Paged", Paged ? "TRUE" : "FALSE"), RowLimit));
                if (!string.IsNullOrEmpty(D.ViewQuery))
                {
                    try { e.Add(XElement.Parse("<Query>" + D.ViewQuery + "</Query>")); }
                    catch (System.Xml.XmlException) { }
                }
                return e.ToString(SaveOptions.DisableFormatting);
            }
        }
    }

    public class ViewCollection : ClientObjectCollection<View>
    {
        internal ViewCollection(ClientRuntimeContext context, Func<object> resolver, Func<ClientObjectCollection<View>, IEnumerable<View>> items)
            : base(context, resolver, items)
        {
        }

        public View GetById(Guid guidId)
        {
            return Items.FirstOrDefault(v => v.Id == guidId);
        }

        public View GetByTitle(string strTitle)
        {
            return Items.FirstOrDefault(v => string.Equals(v.Title, strTitle, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class ViewFieldCollection : ClientObject, IEnumerable<string>
    {
        readonly Func<List<string>> _fields;

        internal ViewFieldCollection(ClientRuntimeContext context, Func<object> resolver, Func<List<string>> fields) : base(context, resolver)
        {
            _fields = fields;
        }

        public int Count => _fields().Count;

        public string this[int index] => _fields()[index];

        public string SchemaXml => new XElement("FieldRefs", _fields().Select(f => new XElement("FieldRef", new XAttribute("Name", f)))).ToString(SaveOptions.DisableFormatting);

        public IEnumerator<string> GetEnumerator()
        {
            return _fields().ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    // ---------------------------------------------------------------- field values

    public class FieldLookupValue : ClientValueObject
    {
        public int LookupId { get; set; }

        public string LookupValue { get; set; }
    }

    public class FieldUserValue : FieldLookupValue
    {
        public string Email { get; set; }

        public static FieldUserValue FromUser(string userName)
        {
            return new FieldUserValue { LookupValue = userName };
        }
    }

    public class FieldUrlValue : ClientValueObject
    {
        public string Url { get; set; }

        public string Description { get; set; }
    }

    public class FieldGeolocationValue : ClientValueObject
    {
        public double Altitude { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double Measure { get; set; }
    }

    public class FieldRatingScaleQuestionAnswer : ClientValueObject
    {
        public int Answer { get; set; }

        public string Question { get; set; }
    }
}

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class TaxonomyFieldValue : ClientValueObject
    {
        public string Label { get; set; }

        public string TermGuid { get; set; }

        public int WssId { get; set; }
    }

    public class TaxonomyFieldValueCollection : IEnumerable<TaxonomyFieldValue>
    {
        readonly List<TaxonomyFieldValue> _values;

        internal TaxonomyFieldValueCollection(IEnumerable<TaxonomyFieldValue> values)
        {
            _values = values.ToList();
        }

        public int Count => _values.Count;

        public TaxonomyFieldValue this[int index] => _values[index];

        public IEnumerator<TaxonomyFieldValue> GetEnumerator()
        {
            return _values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Microsoft.SharePoint.Client.StandIn
{
    /// <summary>CAML queries of List.GetItems: scope, folder, row limit and paging (by item id, as the service pages).</summary>
    internal static class Caml
    {
        public static IEnumerable<ListItem> Page(List list, string viewXml, string folderServerRelativeUrl, string pagingInfo, ListItemCollection target)
        {
            var store = list.S;
            ListData data;
            WebData web;
            lock (store.Sync)
            {
                data = list.D;
                web = list.W;
            }
            string scope = "";
            int rowLimit = 0;
            if (!string.IsNullOrWhiteSpace(viewXml))
            {
                XElement view;
                try { view = XElement.Parse(viewXml); }
                catch (System.Xml.XmlException e) { throw new ServerException("Cannot complete this action.\n\nPlease try again. " + e.Message, -2130575340, "Microsoft.SharePoint.SPException"); }
                var scopeAttr = view.Attribute("Scope");
                if (scopeAttr != null) scope = scopeAttr.Value;
                var limit = view.Element("RowLimit");
                if (limit != null) int.TryParse(limit.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out rowLimit);
            }

            string folder = "";
            if (!string.IsNullOrEmpty(folderServerRelativeUrl))
            {
                string root = UrlUtil.Normalize(Model.ListRootUrl(web, data));
                string f = UrlUtil.Normalize(folderServerRelativeUrl);
                if (f != root)
                {
                    if (!f.StartsWith(root + "/", StringComparison.Ordinal)) throw ServerException.FileNotFound(folderServerRelativeUrl);
                    string relative = Uri.UnescapeDataString(folderServerRelativeUrl.TrimEnd('/')).Substring(root.Length + 1);
                    folder = relative.Trim('/');
                }
            }

            List<ItemData> items;
            lock (store.Sync) items = Model.LiveItems(data).ToList();
            Func<ItemData, bool> inScope;
            string prefix = folder.Length == 0 ? "" : folder + "/";
            Func<ItemData, bool> below = i => folder.Length == 0 || string.Equals(i.Folder, folder, StringComparison.OrdinalIgnoreCase) || i.Folder.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            Func<ItemData, bool> direct = i => string.Equals(i.Folder, folder, StringComparison.OrdinalIgnoreCase);
            switch (scope.ToLowerInvariant())
            {
                case "recursiveall": inScope = below; break;
                case "recursive": inScope = i => below(i) && !i.IsFolder; break;
                case "filesonly": inScope = i => direct(i) && !i.IsFolder; break;
                default: inScope = direct; break;
            }
            int after = 0;
            if (!string.IsNullOrEmpty(pagingInfo))
            {
                foreach (var part in pagingInfo.Split('&'))
                {
                    var kv = part.Split(new[] { '=' }, 2);
                    if (kv.Length == 2 && kv[0] == "p_ID") int.TryParse(kv[1], out after);
                }
            }
            var selected = items.Where(inScope).Where(i => i.Id > after).OrderBy(i => i.Id).ToList();
            bool more = false;
            if (rowLimit > 0 && selected.Count > rowLimit)
            {
                selected = selected.Take(rowLimit).ToList();
                more = true;
            }
            target.NextPosition = more ? new ListItemCollectionPosition { PagingInfo = "Paged=TRUE&p_ID=" + selected[selected.Count - 1].Id } : null;
            return selected.Select(i => { int id = i.Id; return new ListItem(list.Context, list, () => list.D.Items.FirstOrDefault(x => x.Id == id && !x.IsDeleted), i); }).ToList();
        }
    }
}
