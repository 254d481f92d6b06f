// Stand-in for SharePoint Online's client object model (CSOM): list items and their field values, CAML paging,
// fields, views and content types, and the field value classes (their property names are CSOM's: the catalogs store
// them as JSON). Fields (from schema xml or a site column), views, content types of the web and field links are added
// to lists; they, and their settings, are changed and deleted in the stand-in tenant's files. A list's built-in
// columns, generated content types and generated view are stored in its file once one of them is changed.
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

        public CommentsDisabledScope CommentsDisabledScope => CommentsDisabledScope.None;

        /// <summary>The item's Title value ("" when it has none).</summary>
        public string Client_Title
        {
            get
            {
                JToken title;
                return D.Values.TryGetValue("Title", out title) && title.Type != JTokenType.Null ? title.ToString() : "";
            }
        }

        /// <summary>The Office Online page of an Office document ("" for other items).</summary>
        public string ServerRedirectedEmbedUrl
        {
            get
            {
                var d = D;
                if (!d.IsFile) return "";
                string extension = System.IO.Path.GetExtension(d.Name ?? "").ToLowerInvariant();
                if (!new[] { ".docx", ".doc", ".xlsx", ".xls", ".pptx", ".ppt", ".one" }.Contains(extension)) return "";
                string web = UrlUtil.Authority(S.Data.Url) + _list.W.ServerRelativeUrl.TrimEnd('/');
                return web + "/_layouts/15/WopiFrame.aspx?sourcedoc=%7B" + d.UniqueId.ToString().ToUpperInvariant() + "%7D&file=" + Uri.EscapeDataString(d.Name) + "&action=interactivepreview";
            }
        }

        public string ServerRedirectedEmbedUri => ServerRedirectedEmbedUrl;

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
            D.Attachments.Select(a => new Attachment(Context, new FileNode(_list.W, _list.D, D, a))), this));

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

    public sealed class ListItemCreationInformation
    {
        /// <summary>File (a list item) or Folder.</summary>
        public FileSystemObjectType UnderlyingObjectType { get; set; }

        /// <summary>The name of a folder.</summary>
        public string LeafName { get; set; }

        /// <summary>The server-relative url of the folder the item goes into (the list's root folder when empty).</summary>
        public string FolderUrl { get; set; }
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

        internal Field(ClientRuntimeContext context, FieldData node, List list) : base(context, ResolverIn(list, node), node)
        {
            _list = list;
        }

        /// <summary>A field of a list is found again by its id among the list's fields (a built-in column may have been
        /// stored since); a field of a web is the node it was made with.</summary>
        static Func<object> ResolverIn(List list, FieldData node)
        {
            if (list == null || node == null) return null;
            return () =>
            {
                var l = list.NodeOrNull as ListData;
                return l == null ? null : Model.Fields(l).FirstOrDefault(f => f.Id == node.Id);
            };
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
        public string EntityPropertyName => D.InternalName;
        public string TypeDisplayName => Model.TypeAsStringOf(D);
        public string TypeShortDescription => Model.TypeAsStringOf(D);
        public bool AutoIndexed => false;
        public bool Sealed => D.Sealed || D.BuiltIn;
        public bool CanBeDeleted => !D.BuiltIn;
        public bool FromBaseType => D.BuiltIn;
        public bool Sortable => true;
        public bool Filterable => true;
        public string Scope => _list != null ? Model.ListRootUrl(_list.W, _list.D) : null;
        public int DisplayFormat => 0;
        public string LookupField => D.LookupField ?? (Model.FieldTypeOf(D) == FieldType.Lookup || Model.FieldTypeOf(D) == FieldType.User ? "Title" : null);
        public string SchemaXmlWithResourceTokens => SchemaXmlOf(D);

        public string StaticName { get { return Read("StaticName", () => D.StaticName ?? D.InternalName); } set { Write("StaticName", value); } }
        public string Title { get { return Read("Title", () => D.Title); } set { Write("Title", value); } }
        public string Description { get { return Read("Description", () => D.Description ?? ""); } set { Write("Description", value); } }
        public FieldType FieldTypeKind { get { return Read("FieldTypeKind", () => Model.FieldTypeOf(D)); } set { Write("FieldTypeKind", value); } }
        public string TypeAsString { get { return Read("TypeAsString", () => Model.TypeAsStringOf(D)); } set { Write("TypeAsString", value); } }
        public bool Hidden { get { return Read("Hidden", () => D.Hidden); } set { Write("Hidden", value); } }
        public bool ReadOnlyField { get { return Read("ReadOnlyField", () => D.ReadOnly); } set { Write("ReadOnlyField", value); } }
        public bool Required { get { return Read("Required", () => D.Required); } set { Write("Required", value); } }
        public bool Indexed { get { return Read("Indexed", () => D.Indexed); } set { Write("Indexed", value); } }
        public bool EnforceUniqueValues { get { return Read("EnforceUniqueValues", () => D.EnforceUniqueValues); } set { Write("EnforceUniqueValues", value); } }
        public string Group { get { return Read("Group", () => D.Group ?? "Custom Columns"); } set { Write("Group", value); } }
        public string DefaultValue { get { return Read("DefaultValue", () => D.DefaultValue); } set { Write("DefaultValue", value); } }
        public string DefaultFormula { get { return Read("DefaultFormula", () => D.DefaultFormula); } set { Write("DefaultFormula", value); } }
        public string ValidationFormula { get { return Read("ValidationFormula", () => D.ValidationFormula); } set { Write("ValidationFormula", value); } }
        public string ValidationMessage { get { return Read("ValidationMessage", () => D.ValidationMessage); } set { Write("ValidationMessage", value); } }
        public string JSLink { get { return Read("JSLink", () => D.JSLink ?? "clienttemplates.js"); } set { Write("JSLink", value); } }
        public string Direction { get { return Read("Direction", () => D.Direction ?? "none"); } set { Write("Direction", value); } }
        public bool NoCrawl { get { return Read("NoCrawl", () => D.NoCrawl); } set { Write("NoCrawl", value); } }
        public bool PinnedToFiltersPane { get { return Read("PinnedToFiltersPane", () => D.PinnedToFiltersPane); } set { Write("PinnedToFiltersPane", value); } }
        public string ClientSideComponentProperties { get { return Read("ClientSideComponentProperties", () => D.ClientSideComponentProperties); } set { Write("ClientSideComponentProperties", value); } }
        public Guid ClientSideComponentId { get { return Read("ClientSideComponentId", () => D.ClientSideComponentId ?? Guid.Empty); } set { Write("ClientSideComponentId", value); } }
        public string CustomFormatter { get { return Read("CustomFormatter", () => D.CustomFormatter); } set { Write("CustomFormatter", value); } }
        public string SchemaXml { get { return Read("SchemaXml", () => SchemaXmlOf(D)); } set { Write("SchemaXml", value); } }

        public ShowInFiltersPaneStatus ShowInFiltersPane
        {
            get
            {
                return Read("ShowInFiltersPane", () =>
                {
                    ShowInFiltersPaneStatus s;
                    return D.ShowInFiltersPane != null && Enum.TryParse(D.ShowInFiltersPane, true, out s) ? s : ShowInFiltersPaneStatus.Auto;
                });
            }
            set { Write("ShowInFiltersPane", value); }
        }

        /// <summary>Writes the properties set on the field (its schema xml first) when the query is executed; a built-in
        /// column of a list is stored in the list from then on.</summary>
        public void Update()
        {
            var values = Written();
            Context.AddAction(scope =>
            {
                var d = D;
                if (_list != null) d = Model.StoredField(_list.D, d);
                foreach (var p in values.Where(v => v.Key == "SchemaXml"))
                    FieldSchema.Apply(d, FieldSchema.Parse((string)p.Value), false);
                foreach (var p in values) Apply(d, p.Key, p.Value);
                d.Modified = scope.Store.NextTime();
                scope.Changed(scope.Store);
                Sent(values);
            });
        }

        static void Apply(FieldData d, string name, object value)
        {
            switch (name)
            {
                case "StaticName": d.StaticName = (string)value; break;
                case "Title": d.Title = (string)value; break;
                case "Description": d.Description = (string)value; break;
                case "FieldTypeKind":
                    d.Type = value.ToString();
                    d.TypeAsString = null;
                    break;
                case "TypeAsString":
                    d.TypeAsString = (string)value;
                    if (value != null && ((string)value).EndsWith("Multi", StringComparison.Ordinal)) d.AllowMultipleValues = true;
                    break;
                case "Hidden": d.Hidden = (bool)value; break;
                case "ReadOnlyField": d.ReadOnly = (bool)value; break;
                case "Required": d.Required = (bool)value; break;
                case "Indexed": d.Indexed = (bool)value; break;
                case "EnforceUniqueValues": d.EnforceUniqueValues = (bool)value; break;
                case "Group": d.Group = (string)value; break;
                case "DefaultValue": d.DefaultValue = (string)value; break;
                case "DefaultFormula": d.DefaultFormula = (string)value; break;
                case "ValidationFormula": d.ValidationFormula = string.IsNullOrEmpty((string)value) ? null : (string)value; break;
                case "ValidationMessage": d.ValidationMessage = string.IsNullOrEmpty((string)value) ? null : (string)value; break;
                case "JSLink": d.JSLink = (string)value; break;
                case "Direction": d.Direction = (string)value; break;
                case "NoCrawl": d.NoCrawl = (bool)value; break;
                case "PinnedToFiltersPane": d.PinnedToFiltersPane = (bool)value; break;
                case "ShowInFiltersPane": d.ShowInFiltersPane = (ShowInFiltersPaneStatus)value == ShowInFiltersPaneStatus.Auto ? null : value.ToString(); break;
                case "ClientSideComponentProperties": d.ClientSideComponentProperties = (string)value; break;
                case "ClientSideComponentId": d.ClientSideComponentId = (Guid)value == Guid.Empty ? (Guid?)null : (Guid)value; break;
                case "CustomFormatter": d.CustomFormatter = (string)value; break;
            }
        }

        /// <summary>Deletes the field (kept in the file with its deletion time, for the change log); a list's content
        /// types and views stop naming it. Built-in columns cannot be deleted.</summary>
        public void DeleteObject()
        {
            Context.AddAction(scope =>
            {
                var d = D;
                if (d.BuiltIn) throw new ServerException("The field " + d.InternalName + " cannot be deleted.", -2146232832, "Microsoft.SharePoint.SPException");
                d.Deleted = scope.Store.NextTime();
                if (_list != null)
                {
                    foreach (var ct in _list.D.ContentTypes) ct.FieldLinks.RemoveAll(l => l.Id == d.Id);
                    foreach (var v in _list.D.Views) v.ViewFields.RemoveAll(n => string.Equals(n, d.InternalName, StringComparison.OrdinalIgnoreCase));
                }
                scope.Changed(scope.Store);
            });
        }

        internal static string SchemaXmlOf(FieldData d)
        {
            var e = new XElement("Field",
                new XAttribute("ID", "{" + d.Id + "}"),
                new XAttribute("Type", Model.TypeAsStringOf(d)),
                new XAttribute("Name", d.InternalName),
                new XAttribute("StaticName", d.StaticName ?? d.InternalName),
                new XAttribute("DisplayName", d.Title ?? d.InternalName));
            if (d.Required) e.Add(new XAttribute("Required", "TRUE"));
            if (d.Hidden) e.Add(new XAttribute("Hidden", "TRUE"));
            if (d.ReadOnly) e.Add(new XAttribute("ReadOnly", "TRUE"));
            if (d.Indexed) e.Add(new XAttribute("Indexed", "TRUE"));
            if (d.EnforceUniqueValues) e.Add(new XAttribute("EnforceUniqueValues", "TRUE"));
            if (d.Group != null) e.Add(new XAttribute("Group", d.Group));
            if (d.Description != null) e.Add(new XAttribute("Description", d.Description));
            if (d.LookupList.HasValue) e.Add(new XAttribute("List", "{" + d.LookupList.Value + "}"), new XAttribute("ShowField", d.LookupField ?? "Title"));
            if (Model.IsMulti(d)) e.Add(new XAttribute("Mult", "TRUE"));
            if (d.OutputType != null) e.Add(new XAttribute("ResultType", d.OutputType));
            if (d.Choices != null && d.Choices.Count > 0) e.Add(new XElement("CHOICES", d.Choices.Select(c => new XElement("CHOICE", c))));
            if (d.DefaultValue != null) e.Add(new XElement("Default", d.DefaultValue));
            if (d.Formula != null) e.Add(new XElement("Formula", d.Formula));
            if (d.ValidationFormula != null) e.Add(new XElement("Validation", d.ValidationMessage == null ? null : new XAttribute("Message", d.ValidationMessage), d.ValidationFormula));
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
        readonly ClientObject _owner;

        /// <param name="owner">the List or Web the fields are added to (null: fields cannot be added)</param>
        internal FieldCollection(ClientRuntimeContext context, Func<object> resolver, Func<ClientObjectCollection<Field>, IEnumerable<Field>> items, ClientObject owner = null)
            : base(context, resolver, items)
        {
            _owner = owner;
        }

        /// <summary>Adds a field made from its schema xml. With AddFieldInternalNameHint the internal name is the Name
        /// attribute, else it is made from the display name; a taken name gets a number, a taken id a new id. A field of a
        /// list goes into its default content type (all content types, none, as the options say) and, when asked, its
        /// default view.</summary>
        public Field AddFieldAsXml(string schemaXml, bool addToDefaultView, AddFieldOptions options)
        {
            var schema = FieldSchema.Parse(schemaXml);
            var data = new FieldData();
            FieldSchema.Apply(data, schema, true);
            string hint = (options & AddFieldOptions.AddFieldInternalNameHint) != 0 ? data.InternalName : null;
            var list = _owner as List;
            var field = Field.Create(Context, data, list);
            Context.AddAction(scope =>
            {
                var store = scope.Store;
                var target = Target();
                var names = list != null ? Model.Fields(list.D, true).Select(f => f.InternalName) : target.Select(f => f.InternalName);
                data.InternalName = UniqueName(hint ?? EncodedName(data.Title ?? data.InternalName ?? "Field"), names);
                if (data.Id == Guid.Empty || target.Any(f => f.Id == data.Id)) data.Id = Guid.NewGuid();
                if (string.IsNullOrEmpty(data.Title)) data.Title = data.InternalName;
                if (string.IsNullOrEmpty(data.Type)) data.Type = "Text";
                data.Created = data.Modified = store.NextTime();
                target.Add(data);
                if (list != null)
                {
                    var l = list.D;
                    if ((options & AddFieldOptions.AddToNoContentType) == 0 && l.ContentTypes.Count > 0)
                    {
                        var contentTypes = (options & AddFieldOptions.AddToAllContentTypes) != 0 ? l.ContentTypes
                            : l.ContentTypes.Where(c => !c.Id.StartsWith("0x0120", StringComparison.OrdinalIgnoreCase)).Take(1).ToList();
                        foreach (var ct in contentTypes) ct.FieldLinks.Add(new FieldLinkData { Id = data.Id, Name = data.InternalName, Hidden = data.Hidden, Required = data.Required });
                    }
                    if ((addToDefaultView || (options & AddFieldOptions.AddFieldToDefaultView) != 0) && l.Views.Count > 0)
                    {
                        var view = Model.Views(l).FirstOrDefault(v => v.DefaultView);
                        if (view != null) view.ViewFields.Add(data.InternalName);
                    }
                }
                scope.Changed(store);
            });
            AddCreated(field);
            return field;
        }

        /// <summary>Adds an existing field (a site column) to the list or web: a copy with the same id and internal name,
        /// which also goes into a list's default content type.</summary>
        public Field Add(Field field)
        {
            if (field == null) throw new ArgumentNullException("field");
            var data = StandInRoot.Clone(field.D);
            data.BuiltIn = false;
            data.Deleted = null;
            var list = _owner as List;
            var added = Field.Create(Context, data, list);
            Context.AddAction(scope =>
            {
                var target = Target();
                var live = list != null ? Model.Fields(list.D) : target.Where(f => !f.IsDeleted).ToList();
                if (live.Any(f => f.Id == data.Id || string.Equals(f.InternalName, data.InternalName, StringComparison.OrdinalIgnoreCase)))
                    throw new ServerException("A duplicate field name \"" + data.InternalName + "\" was found.", -2130575340, "Microsoft.SharePoint.SPException");
                target.RemoveAll(f => f.Id == data.Id);
                data.Created = data.Modified = scope.Store.NextTime();
                target.Add(data);
                var defaultContentType = list == null ? null : list.D.ContentTypes.FirstOrDefault(c => !c.Id.StartsWith("0x0120", StringComparison.OrdinalIgnoreCase));
                if (defaultContentType != null && !defaultContentType.FieldLinks.Any(l => l.Id == data.Id))
                    defaultContentType.FieldLinks.Add(new FieldLinkData { Id = data.Id, Name = data.InternalName, Hidden = data.Hidden, Required = data.Required });
                scope.Changed(scope.Store);
            });
            AddCreated(added);
            return added;
        }

        /// <summary>The stored fields new fields go to.</summary>
        List<FieldData> Target()
        {
            var list = _owner as List;
            if (list != null) return list.D.Fields;
            var web = _owner as Web;
            if (web != null) return web.D.Fields;
            throw new ServerException("Fields cannot be added here.", -2147024809, "System.ArgumentException");
        }

        /// <summary>An internal name made from a display name, as the service makes it (_xHHHH_ for what is not a letter or
        /// digit, 32 characters at most).</summary>
        static string EncodedName(string displayName)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in displayName)
            {
                if (char.IsLetterOrDigit(c) || c == '_') sb.Append(c);
                else sb.Append("_x").Append(((int)c).ToString("x4")).Append('_');
            }
            string name = sb.ToString();
            return name.Length > 32 ? name.Substring(0, 32) : name;
        }

        static string UniqueName(string name, IEnumerable<string> taken)
        {
            var set = new HashSet<string>(taken, StringComparer.OrdinalIgnoreCase);
            if (!set.Contains(name)) return name;
            for (int n = 0; ; n++)
                if (!set.Contains(name + n)) return name + n;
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
        readonly List<FieldLink> _changedLinks = new List<FieldLink>();

        internal ContentType(ClientRuntimeContext context, ContentTypeData node, List list) : base(context, ResolverIn(list, node), node)
        {
            _list = list;
        }

        /// <summary>A content type of a list is found again by its id among the list's content types.</summary>
        static Func<object> ResolverIn(List list, ContentTypeData node)
        {
            if (list == null || node == null) return null;
            return () =>
            {
                var l = list.NodeOrNull as ListData;
                return l == null ? null : Model.ContentTypes(l).FirstOrDefault(c => c.Id == node.Id);
            };
        }

        /// <summary>The content type as the list holds it now (the stored one once the generated ones were stored).</summary>
        ContentTypeData D
        {
            get
            {
                var node = Node<ContentTypeData>();
                if (_list == null || _list.D.ContentTypes.Contains(node)) return node;
                return Model.ContentTypes(_list.D).FirstOrDefault(c => c.Id == node.Id) ?? node;
            }
        }

        /// <summary>The stored content type, for a change (a list's generated content types are stored first).</summary>
        internal ContentTypeData StoredData()
        {
            var d = D;
            if (_list == null) return d;
            return Model.StoredContentTypes(_list.D).FirstOrDefault(c => c.Id == d.Id) ?? throw NotFound();
        }

        internal ContentTypeData CurrentData => D;

        public ContentTypeId Id => new ContentTypeId(D.Id);
        public string StringId => D.Id;
        public string SchemaXml => new XElement("ContentType", new XAttribute("ID", D.Id), new XAttribute("Name", D.Name ?? ""), new XAttribute("Group", D.Group ?? "")).ToString(SaveOptions.DisableFormatting);
        public string SchemaXmlWithResourceTokens => SchemaXml;
        public string NewFormUrl => "";
        public string EditFormUrl => "";
        public string DisplayFormUrl => "";
        public string MobileNewFormUrl => "";
        public string MobileEditFormUrl => "";
        public string MobileDisplayFormUrl => "";
        public string NewFormTemplateName => "ListForm";
        public string EditFormTemplateName => "ListForm";
        public string DisplayFormTemplateName => "ListForm";
        public string DocumentTemplate => "";
        public string DocumentTemplateUrl => "";

        /// <summary>Where the content type is defined: its list's root folder or its web.</summary>
        public string Scope
        {
            get
            {
                if (_list != null) return Model.ListRootUrl(_list.W, _list.D);
                var store = Context.RequireStore();
                var d = D;
                var web = store.AllWebs().FirstOrDefault(w => w.ContentTypes.Contains(d));
                return (web ?? store.Data.RootWeb).ServerRelativeUrl;
            }
        }

        public string Name { get { return Read("Name", () => D.Name); } set { Write("Name", value); } }
        public string Group { get { return Read("Group", () => D.Group ?? ""); } set { Write("Group", value); } }
        public string Description { get { return Read("Description", () => D.Description ?? ""); } set { Write("Description", value); } }
        public bool Hidden { get { return Read("Hidden", () => D.Hidden); } set { Write("Hidden", value); } }
        public bool ReadOnly { get { return Read("ReadOnly", () => D.ReadOnly); } set { Write("ReadOnly", value); } }
        public bool Sealed { get { return Read("Sealed", () => D.Sealed); } set { Write("Sealed", value); } }
        public string JSLink { get { return Read("JSLink", () => D.JSLink ?? ""); } set { Write("JSLink", value); } }

        /// <summary>The content type this one is made from: its id less the last step.</summary>
        public ContentType Parent => Child("Parent", () =>
        {
            string id = D.Id;
            string parentId = id.Length > 34 && id.Substring(id.Length - 34, 2) == "00" ? id.Substring(0, id.Length - 34) : id.Length > 4 ? id.Substring(0, id.Length - 2) : id;
            return new ContentType(Context, new ContentTypeData { Id = parentId, Name = parentId, FieldLinks = new List<FieldLinkData>() }, null);
        });

        public FieldLinkCollection FieldLinks => Child("FieldLinks", () => new FieldLinkCollection(Context, () => NodeOrNull, c => D.FieldLinks.Select(l => new FieldLink(Context, this, l)), this));

        public FieldCollection Fields => Child("Fields", () => new FieldCollection(Context, () => NodeOrNull, c =>
        {
            var all = _list != null ? Model.Fields(_list.D) : Context.RequireStore().AllWebs().SelectMany(w => w.Fields).ToList();
            return D.FieldLinks.Select(l => all.FirstOrDefault(f => f.Id == l.Id) ?? all.FirstOrDefault(f => f.InternalName == l.Name))
                .Where(f => f != null).Select(f => Field.Create(Context, f, _list));
        }));

        internal void LinkChanged(FieldLink link)
        {
            if (!_changedLinks.Contains(link)) _changedLinks.Add(link);
        }

        /// <summary>Writes the properties set on the content type and on its field links when the query is executed (a
        /// list's generated content types are stored from then on).</summary>
        public void Update(bool updateChildren)
        {
            var values = Written();
            var links = _changedLinks.Select(l => Tuple.Create(l, l.Written())).ToList();
            _changedLinks.Clear();
            Context.AddAction(scope =>
            {
                var d = StoredData();
                foreach (var p in values)
                {
                    switch (p.Key)
                    {
                        case "Name": d.Name = (string)p.Value; break;
                        case "Group": d.Group = (string)p.Value; break;
                        case "Description": d.Description = (string)p.Value; break;
                        case "Hidden": d.Hidden = (bool)p.Value; break;
                        case "ReadOnly": d.ReadOnly = (bool)p.Value; break;
                        case "Sealed": d.Sealed = (bool)p.Value; break;
                        case "JSLink": d.JSLink = (string)p.Value; break;
                    }
                }
                foreach (var link in links)
                {
                    var node = link.Item1.NodeOrNull as FieldLinkData;
                    var stored = node == null ? null : d.FieldLinks.FirstOrDefault(l => l.Id == node.Id);
                    if (stored == null) continue;
                    foreach (var p in link.Item2) FieldLink.Apply(stored, p.Key, p.Value);
                    link.Item1.Sent(link.Item2);
                }
                scope.Changed(scope.Store);
                Sent(values);
            });
        }

        /// <summary>Removes the content type from its list (or web).</summary>
        public void DeleteObject()
        {
            Context.AddAction(scope =>
            {
                var d = D;
                if (_list != null) Model.StoredContentTypes(_list.D).RemoveAll(c => c.Id == d.Id);
                else
                {
                    var web = scope.Store.AllWebs().FirstOrDefault(w => w.ContentTypes.Contains(d));
                    if (web == null) throw NotFound();
                    web.ContentTypes.Remove(d);
                }
                scope.Changed(scope.Store);
            });
        }
    }

    public class ContentTypeCollection : ClientObjectCollection<ContentType>
    {
        readonly List _list;

        /// <param name="list">the list whose content types these are (null for a web's)</param>
        internal ContentTypeCollection(ClientRuntimeContext context, Func<object> resolver, Func<ClientObjectCollection<ContentType>, IEnumerable<ContentType>> items, List list = null)
            : base(context, resolver, items)
        {
            _list = list;
        }

        public ContentType GetById(string contentTypeId)
        {
            return Items.FirstOrDefault(c => string.Equals(c.StringId, contentTypeId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Adds a content type of the web (or a parent web) to the list: a child of it (its id, "00" and a new
        /// guid) with its field links; the list gets the site columns it uses. A list that already has the content type
        /// (or one of the same name) refuses it.</summary>
        public ContentType AddExistingContentType(ContentType contentType)
        {
            if (contentType == null) throw new ArgumentNullException("contentType");
            if (_list == null) throw new ServerException("Content types can be added to a list only.", -2147024809, "System.ArgumentException");
            var data = StandInRoot.Clone(contentType.CurrentData);
            string parentId = data.Id;
            data.Id = parentId + "00" + Guid.NewGuid().ToString("N").ToUpperInvariant();
            if (data.FieldLinks == null) data.FieldLinks = new List<FieldLinkData>();
            var list = _list;
            var added = new ContentType(Context, data, list);
            Context.AddAction(scope =>
            {
                var store = scope.Store;
                var l = list.D;
                var stored = Model.StoredContentTypes(l);
                if (stored.Any(c => c.Id.StartsWith(parentId + "00", StringComparison.OrdinalIgnoreCase) || string.Equals(c.Id, parentId, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(c.Name, data.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new ServerException("A duplicate content type \"" + data.Name + "\" was found.", -2146232832, "Microsoft.SharePoint.SPException");
                var webFields = new List<FieldData>();
                for (var w = list.W; w != null; w = store.ParentOf(w)) webFields.AddRange(w.Fields.Where(f => !f.IsDeleted));
                DateTime now = store.NextTime();
                foreach (var link in data.FieldLinks)
                {
                    if (Model.Fields(l).Any(f => f.Id == link.Id || string.Equals(f.InternalName, link.Name, StringComparison.OrdinalIgnoreCase))) continue;
                    var siteColumn = webFields.FirstOrDefault(f => f.Id == link.Id);
                    if (siteColumn == null) continue;
                    var copy = StandInRoot.Clone(siteColumn);
                    copy.Created = copy.Modified = now;
                    l.Fields.Add(copy);
                }
                stored.Add(data);
                scope.Changed(store);
            });
            AddCreated(added);
            return added;
        }
    }

    public sealed class FieldLinkCreationInformation
    {
        public Field Field { get; set; }
    }

    public class FieldLink : ClientObject
    {
        readonly ContentType _owner;

        internal FieldLink(ClientRuntimeContext context, ContentType owner, FieldLinkData node, Func<object> resolver = null)
            : base(context, resolver ?? ResolverIn(owner, node), node)
        {
            _owner = owner;
        }

        /// <summary>A field link is found again by its field's id in its content type as the list holds it now.</summary>
        static Func<object> ResolverIn(ContentType owner, FieldLinkData node)
        {
            if (owner == null || node == null) return null;
            return () =>
            {
                var ct = owner.NodeOrNull == null ? null : owner.CurrentData;
                return ct == null ? null : ct.FieldLinks.FirstOrDefault(l => l.Id == node.Id);
            };
        }

        FieldLinkData D => Node<FieldLinkData>();

        public Guid Id => D.Id;
        public string Name => D.Name;
        public string DisplayName { get { return Read("DisplayName", () => D.DisplayName ?? D.Name); } set { Changed("DisplayName", value); } }
        public bool Required { get { return Read("Required", () => D.Required); } set { Changed("Required", value); } }
        public bool Hidden { get { return Read("Hidden", () => D.Hidden); } set { Changed("Hidden", value); } }
        public bool ReadOnly { get { return Read("ReadOnly", () => D.ReadOnly); } set { Changed("ReadOnly", value); } }
        public bool ShowInDisplayForm { get { return Read("ShowInDisplayForm", () => D.ShowInDisplayForm ?? true); } set { Changed("ShowInDisplayForm", value); } }

        /// <summary>A property set on a field link is sent by its content type's Update.</summary>
        void Changed(string name, object value)
        {
            Write(name, value);
            if (_owner != null) _owner.LinkChanged(this);
        }

        internal static void Apply(FieldLinkData d, string name, object value)
        {
            switch (name)
            {
                case "DisplayName": d.DisplayName = (string)value; break;
                case "Required": d.Required = (bool)value; break;
                case "Hidden": d.Hidden = (bool)value; break;
                case "ReadOnly": d.ReadOnly = (bool)value; break;
                case "ShowInDisplayForm": d.ShowInDisplayForm = (bool)value; break;
            }
        }

        /// <summary>Removes the field from the content type (the list keeps the field).</summary>
        public void DeleteObject()
        {
            Context.AddAction(scope =>
            {
                var id = D.Id;
                _owner.StoredData().FieldLinks.RemoveAll(l => l.Id == id);
                scope.Changed(scope.Store);
            });
        }
    }

    public class FieldLinkCollection : ClientObjectCollection<FieldLink>
    {
        readonly ContentType _owner;

        internal FieldLinkCollection(ClientRuntimeContext context, Func<object> resolver, Func<ClientObjectCollection<FieldLink>, IEnumerable<FieldLink>> items, ContentType owner)
            : base(context, resolver, items)
        {
            _owner = owner;
        }

        /// <summary>The field link of a field (a link the content type does not have is not found when it is used).</summary>
        public FieldLink GetById(Guid id)
        {
            return new FieldLink(Context, _owner, null, () =>
            {
                var ct = _owner.NodeOrNull == null ? null : _owner.CurrentData;
                return ct == null ? null : ct.FieldLinks.FirstOrDefault(l => l.Id == id);
            });
        }

        /// <summary>Adds a field of the list to the content type (a field it already has is left as it is).</summary>
        public FieldLink Add(FieldLinkCreationInformation parameters)
        {
            if (parameters == null || parameters.Field == null) throw new ArgumentNullException("parameters");
            var field = parameters.Field;
            var link = new FieldLink(Context, _owner, null, () =>
            {
                var ct = _owner.NodeOrNull == null ? null : _owner.CurrentData;
                var f = field.NodeOrNull as FieldData;
                return ct == null || f == null ? null : ct.FieldLinks.FirstOrDefault(l => l.Id == f.Id);
            });
            Context.AddAction(scope =>
            {
                var f = field.D;
                var ct = _owner.StoredData();
                if (!ct.FieldLinks.Any(l => l.Id == f.Id))
                    ct.FieldLinks.Add(new FieldLinkData { Id = f.Id, Name = f.InternalName, Hidden = f.Hidden, Required = f.Required });
                scope.Changed(scope.Store);
            });
            AddCreated(link);
            return link;
        }
    }

    // ---------------------------------------------------------------- views

    public class ViewCreationInformation
    {
        public string Title { get; set; }
        public bool Paged { get; set; }
        public bool PersonalView { get; set; }
        public string Query { get; set; }
        public uint RowLimit { get; set; }
        public bool SetAsDefaultView { get; set; }
        public string[] ViewFields { get; set; }
        public ViewType ViewTypeKind { get; set; }
    }

    public class View : ClientObject
    {
        readonly List _list;

        internal View(ClientRuntimeContext context, ViewData node, List list, Func<object> resolver = null) : base(context, resolver ?? ResolverIn(list, node), node)
        {
            _list = list;
        }

        /// <summary>A view is found again by its id among its list's views.</summary>
        static Func<object> ResolverIn(List list, ViewData node)
        {
            if (list == null || node == null) return null;
            return () =>
            {
                var l = list.NodeOrNull as ListData;
                return l == null ? null : Model.Views(l).FirstOrDefault(v => v.Id == node.Id);
            };
        }

        /// <summary>The view as the list holds it now (the stored one once the generated view was stored).</summary>
        ViewData D
        {
            get
            {
                var node = Node<ViewData>();
                if (_list.D.Views.Contains(node)) return node;
                return Model.Views(_list.D).FirstOrDefault(v => v.Id == node.Id) ?? node;
            }
        }

        /// <summary>The stored view, for a change (a list's generated view is stored first).</summary>
        ViewData StoredData()
        {
            var id = D.Id;
            return Model.StoredViews(_list.D).FirstOrDefault(v => v.Id == id && !v.IsDeleted) ?? throw NotFound();
        }

        public Guid Id => D.Id;
        public bool PersonalView => D.PersonalView;
        public bool ReadOnlyView => false;
        public bool OrderedView => false;
        public bool Threaded => false;
        public bool RequiresClientIntegration => false;
        public string BaseViewId => "1";
        public string ImageUrl => "/_layouts/15/images/generic.png";
        public bool ModerationType => false;
        public string StyleId => null;
        public string ToolbarTemplateName => null;
        public string VisualizationInfo => null;
        public ListPageRenderType PageRenderType => ListPageRenderType.Modern;
        public string ViewType => D.ViewType ?? "HTML";
        public string ServerRelativeUrl => Model.ViewUrl(_list.W, _list.D, D);
        public ResourcePath ServerRelativePath => ResourcePath.FromDecodedUrl(ServerRelativeUrl);

        public string Title { get { return Read("Title", () => D.Title); } set { Write("Title", value); } }
        public bool DefaultView { get { return Read("DefaultView", () => D.DefaultView); } set { Write("DefaultView", value); } }
        public bool DefaultViewForContentType { get { return Read("DefaultViewForContentType", () => D.DefaultViewForContentType); } set { Write("DefaultViewForContentType", value); } }
        public bool Hidden { get { return Read("Hidden", () => D.Hidden); } set { Write("Hidden", value); } }
        public bool MobileView { get { return Read("MobileView", () => D.MobileView); } set { Write("MobileView", value); } }
        public bool MobileDefaultView { get { return Read("MobileDefaultView", () => D.MobileDefaultView); } set { Write("MobileDefaultView", value); } }
        public bool EditorModified { get { return Read("EditorModified", () => D.EditorModified); } set { Write("EditorModified", value); } }
        public bool Paged { get { return Read("Paged", () => D.Paged ?? true); } set { Write("Paged", value); } }
        public bool IncludeRootFolder { get { return Read("IncludeRootFolder", () => D.IncludeRootFolder); } set { Write("IncludeRootFolder", value); } }
        public bool TabularView { get { return Read("TabularView", () => D.TabularView ?? true); } set { Write("TabularView", value); } }
        public uint RowLimit { get { return Read("RowLimit", () => (uint)(D.RowLimit ?? 30)); } set { Write("RowLimit", value); } }
        public string ViewQuery { get { return Read("ViewQuery", () => D.ViewQuery ?? ""); } set { Write("ViewQuery", value); } }
        public string ViewProjectedFields { get { return Read("ViewProjectedFields", () => D.ViewProjectedFields); } set { Write("ViewProjectedFields", value); } }
        public string ViewJoins { get { return Read("ViewJoins", () => D.ViewJoins); } set { Write("ViewJoins", value); } }
        public string ViewData { get { return Read("ViewData", () => D.ViewDataXml); } set { Write("ViewData", value); } }
        public string Toolbar { get { return Read("Toolbar", () => D.Toolbar ?? ""); } set { Write("Toolbar", value); } }
        public string Method { get { return Read("Method", () => D.Method); } set { Write("Method", value); } }
        public string Aggregations { get { return Read("Aggregations", () => D.Aggregations); } set { Write("Aggregations", value); } }
        public string AggregationsStatus { get { return Read("AggregationsStatus", () => D.AggregationsStatus); } set { Write("AggregationsStatus", value); } }
        public string Formats { get { return Read("Formats", () => D.Formats); } set { Write("Formats", value); } }
        public string JSLink { get { return Read("JSLink", () => D.JSLink ?? "clienttemplates.js"); } set { Write("JSLink", value); } }
        public ContentTypeId ContentTypeId { get { return Read("ContentTypeId", () => new ContentTypeId(D.ContentTypeId ?? "0x")); } set { Write("ContentTypeId", value); } }

        public ViewScope Scope
        {
            get
            {
                return Read("Scope", () =>
                {
                    ViewScope s;
                    return D.Scope != null && Enum.TryParse(D.Scope, true, out s) ? s : ViewScope.DefaultValue;
                });
            }
            set { Write("Scope", value); }
        }

        public ViewFieldCollection ViewFields => Child("ViewFields", () => new ViewFieldCollection(Context, () => NodeOrNull, this));

        /// <summary>The view's fields, with the changes made by ViewFields.Add/RemoveAll that are not sent yet.</summary>
        internal List<string> FieldNames => Read("ViewFields", () => D.ViewFields);

        internal void SetFieldNames(List<string> names)
        {
            Write("ViewFields", names);
        }

        public string ListViewXml => HtmlSchemaXml;

        public string HtmlSchemaXml
        {
            get
            {
                var d = D;
                var e = new XElement("View",
                    new XAttribute("Name", "{" + d.Id.ToString().ToUpperInvariant() + "}"),
                    new XAttribute("DefaultView", d.DefaultView ? "TRUE" : "FALSE"),
                    new XAttribute("Type", ViewType),
                    new XAttribute("DisplayName", d.Title ?? ""),
                    new XAttribute("Url", ServerRelativeUrl),
                    new XElement("ViewFields", d.ViewFields.Select(f => new XElement("FieldRef", new XAttribute("Name", f)))),
                    new XElement("RowLimit", new XAttribute("Paged", (d.Paged ?? true) ? "TRUE" : "FALSE"), d.RowLimit ?? 30));
                if (!string.IsNullOrEmpty(d.ViewQuery))
                {
                    try { e.Add(XElement.Parse("<Query>" + d.ViewQuery + "</Query>")); }
                    catch (System.Xml.XmlException) { }
                }
                return e.ToString(SaveOptions.DisableFormatting);
            }
        }

        /// <summary>Writes the properties and view fields set on the view when the query is executed; a view made the
        /// default view is the only one.</summary>
        public void Update()
        {
            var values = Written();
            Context.AddAction(scope =>
            {
                var d = StoredData();
                foreach (var p in values)
                {
                    switch (p.Key)
                    {
                        case "Title": d.Title = (string)p.Value; break;
                        case "DefaultView":
                            d.DefaultView = (bool)p.Value;
                            if (d.DefaultView) foreach (var other in _list.D.Views.Where(v => v != d)) other.DefaultView = false;
                            break;
                        case "DefaultViewForContentType": d.DefaultViewForContentType = (bool)p.Value; break;
                        case "Hidden": d.Hidden = (bool)p.Value; break;
                        case "MobileView": d.MobileView = (bool)p.Value; break;
                        case "MobileDefaultView": d.MobileDefaultView = (bool)p.Value; break;
                        case "EditorModified": d.EditorModified = (bool)p.Value; break;
                        case "Paged": d.Paged = (bool)p.Value; break;
                        case "IncludeRootFolder": d.IncludeRootFolder = (bool)p.Value; break;
                        case "TabularView": d.TabularView = (bool)p.Value; break;
                        case "RowLimit": d.RowLimit = (int)(uint)p.Value; break;
                        case "ViewQuery": d.ViewQuery = (string)p.Value; break;
                        case "ViewProjectedFields": d.ViewProjectedFields = (string)p.Value; break;
                        case "ViewJoins": d.ViewJoins = (string)p.Value; break;
                        case "ViewData": d.ViewDataXml = (string)p.Value; break;
                        case "Toolbar": d.Toolbar = (string)p.Value; break;
                        case "Method": d.Method = (string)p.Value; break;
                        case "Aggregations": d.Aggregations = (string)p.Value; break;
                        case "AggregationsStatus": d.AggregationsStatus = (string)p.Value; break;
                        case "Formats": d.Formats = (string)p.Value; break;
                        case "JSLink": d.JSLink = (string)p.Value; break;
                        case "ContentTypeId": d.ContentTypeId = p.Value == null ? null : ((ContentTypeId)p.Value).StringValue; break;
                        case "Scope": d.Scope = (ViewScope)p.Value == ViewScope.DefaultValue ? null : p.Value.ToString(); break;
                        case "ViewFields": d.ViewFields = new List<string>((List<string>)p.Value); break;
                    }
                }
                d.Modified = scope.Store.NextTime();
                scope.Changed(scope.Store);
                Sent(values);
            });
        }

        /// <summary>Deletes the view (kept in the file with its deletion time, for the change log); the default view
        /// cannot be deleted.</summary>
        public void DeleteObject()
        {
            Context.AddAction(scope =>
            {
                var d = StoredData();
                if (d.DefaultView) throw new ServerException("The default view of a list cannot be deleted.", -2146232832, "Microsoft.SharePoint.SPException");
                d.Deleted = scope.Store.NextTime();
                scope.Changed(scope.Store);
            });
        }
    }

    public class ViewCollection : ClientObjectCollection<View>
    {
        readonly List _list;

        internal ViewCollection(ClientRuntimeContext context, Func<object> resolver, Func<ClientObjectCollection<View>, IEnumerable<View>> items, List list)
            : base(context, resolver, items)
        {
            _list = list;
        }

        public View GetById(Guid guidId)
        {
            return Items.FirstOrDefault(v => v.Id == guidId);
        }

        public View GetByTitle(string strTitle)
        {
            return Items.FirstOrDefault(v => string.Equals(v.Title, strTitle, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Adds a view to the list (the list's generated view is stored first, so that it stays).</summary>
        public View Add(ViewCreationInformation parameters)
        {
            if (parameters == null) throw new ArgumentNullException("parameters");
            var data = new ViewData
            {
                Id = Guid.NewGuid(),
                Title = parameters.Title,
                Paged = parameters.Paged,
                PersonalView = parameters.PersonalView,
                ViewQuery = parameters.Query,
                RowLimit = parameters.RowLimit == 0 ? (int?)null : (int)parameters.RowLimit,
                DefaultView = parameters.SetAsDefaultView,
                ViewFields = (parameters.ViewFields ?? new string[0]).ToList(),
                ViewType = Model.ViewTypeName(parameters.ViewTypeKind),
            };
            var list = _list;
            var view = new View(Context, data, list);
            Context.AddAction(scope =>
            {
                if (string.IsNullOrEmpty(data.Title)) throw new ServerException("The view needs a title.", -2147024809, "System.ArgumentException");
                var views = Model.StoredViews(list.D);
                if (data.DefaultView) foreach (var v in views) v.DefaultView = false;
                data.Created = data.Modified = scope.Store.NextTime();
                views.Add(data);
                scope.Changed(scope.Store);
            });
            AddCreated(view);
            return view;
        }
    }

    public class ViewFieldCollection : ClientObject, IEnumerable<string>
    {
        readonly View _view;

        internal ViewFieldCollection(ClientRuntimeContext context, Func<object> resolver, View view) : base(context, resolver)
        {
            _view = view;
        }

        public int Count => _view.FieldNames.Count;

        public string this[int index] => _view.FieldNames[index];

        public string SchemaXml => new XElement("FieldRefs", _view.FieldNames.Select(f => new XElement("FieldRef", new XAttribute("Name", f)))).ToString(SaveOptions.DisableFormatting);

        /// <summary>Takes every field off the view (sent by the view's Update).</summary>
        public void RemoveAll()
        {
            _view.SetFieldNames(new List<string>());
        }

        /// <summary>Adds a field to the end of the view (sent by the view's Update).</summary>
        public void Add(string strField)
        {
            var names = new List<string>(_view.FieldNames);
            if (!names.Contains(strField, StringComparer.OrdinalIgnoreCase)) names.Add(strField);
            _view.SetFieldNames(names);
        }

        public IEnumerator<string> GetEnumerator()
        {
            return _view.FieldNames.ToList().GetEnumerator();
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
    /// <summary>A field's schema xml (FieldCollection.AddFieldAsXml, Field.SchemaXml) read into the field's data: the
    /// attributes and elements Field.SchemaXml writes.</summary>
    internal static class FieldSchema
    {
        public static XElement Parse(string schemaXml)
        {
            try
            {
                var e = XElement.Parse(schemaXml ?? "");
                if (e.Name.LocalName != "Field") throw new System.Xml.XmlException("The root element is not Field.");
                return e;
            }
            catch (System.Xml.XmlException e)
            {
                throw new ServerException("The field schema xml is not valid: " + e.Message, -2147024809, "System.ArgumentException");
            }
        }

        /// <summary>Sets on the field what the schema names (a new field also takes its id and internal name from it).</summary>
        public static void Apply(FieldData f, XElement e, bool creating)
        {
            Func<string, string> attribute = name =>
            {
                var a = e.Attributes().FirstOrDefault(x => string.Equals(x.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
                return a == null ? null : a.Value;
            };
            Func<string, bool?> flag = name =>
            {
                string v = attribute(name);
                if (v == null) return null;
                return string.Equals(v, "TRUE", StringComparison.OrdinalIgnoreCase) || v == "1";
            };
            if (creating)
            {
                Guid id;
                string idText = attribute("ID");
                if (idText != null && Guid.TryParse(idText, out id)) f.Id = id;
                f.InternalName = attribute("Name") ?? attribute("StaticName");
            }
            string type = attribute("Type");
            if (type != null)
            {
                f.Type = type;
                FieldType known;
                f.TypeAsString = Enum.TryParse(type, false, out known) && known.ToString() == type ? null : type;
                if (type.EndsWith("Multi", StringComparison.Ordinal)) f.AllowMultipleValues = true;
            }
            if (attribute("DisplayName") != null) f.Title = attribute("DisplayName");
            if (attribute("StaticName") != null) f.StaticName = attribute("StaticName");
            if (attribute("Group") != null) f.Group = attribute("Group");
            if (attribute("Description") != null) f.Description = attribute("Description");
            if (attribute("Direction") != null) f.Direction = attribute("Direction");
            if (attribute("JSLink") != null) f.JSLink = attribute("JSLink");
            if (attribute("ShowField") != null) f.LookupField = attribute("ShowField");
            if (attribute("ResultType") != null) f.OutputType = attribute("ResultType");
            Guid list;
            if (attribute("List") != null && Guid.TryParse(attribute("List"), out list)) f.LookupList = list;
            f.Required = flag("Required") ?? f.Required;
            f.Hidden = flag("Hidden") ?? f.Hidden;
            f.ReadOnly = flag("ReadOnly") ?? f.ReadOnly;
            f.Indexed = flag("Indexed") ?? f.Indexed;
            f.Sealed = flag("Sealed") ?? f.Sealed;
            f.EnforceUniqueValues = flag("EnforceUniqueValues") ?? f.EnforceUniqueValues;
            f.AllowMultipleValues = flag("Mult") ?? f.AllowMultipleValues;
            var choices = e.Element("CHOICES");
            if (choices != null) f.Choices = choices.Elements("CHOICE").Select(c => c.Value).ToList();
            var defaultValue = e.Element("Default");
            if (defaultValue != null) f.DefaultValue = defaultValue.Value;
            var formula = e.Element("Formula");
            if (formula != null) f.Formula = formula.Value;
            var validation = e.Element("Validation");
            if (validation != null)
            {
                f.ValidationFormula = validation.Value;
                f.ValidationMessage = (string)validation.Attribute("Message");
            }
        }
    }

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
