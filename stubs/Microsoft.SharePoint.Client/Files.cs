// Stand-in for SharePoint Online's client object model (CSOM): folders, files, file versions and attachments, their
// content (File.OpenBinaryStream, FileVersion.OpenBinaryStream, File.OpenBinaryDirect), uploads
// (FileCollection.AddUsingPath, chunked StartUpload/ContinueUpload/FinishUpload), check-out and check-in (which makes
// the file's next major or minor version), new folders, attachments and deletes; and the service's file
// download urls that callers read with WebClient ({web}/_api/web/GetFileByServerRelativePath(decodedurl='...')
// [/versions(id)]/$value, {web}/_vti_history/{id}/{path} and a file's own url), answered from the stand-in tenant's
// files through a WebRequest prefix registered for the tenant's host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.SharePoint.Client.StandIn;

namespace Microsoft.SharePoint.Client
{
    public class Folder : ClientObject
    {
        readonly bool _mayBeNull;

        internal Folder(ClientRuntimeContext context, Func<object> resolver, FolderNode node = null, bool mayBeNull = false) : base(context, resolver, node)
        {
            _mayBeNull = mayBeNull;
        }

        internal override Exception NotFound()
        {
            return ServerException.FileNotFound(null);
        }

        internal override bool MayBeNull => _mayBeNull;

        FolderNode N => Node<FolderNode>();

        SiteStore S => Context.RequireStore();

        public string Name => N.Name;
        public string ServerRelativeUrl => N.Url;
        public ResourcePath ServerRelativePath => ResourcePath.FromDecodedUrl(N.Url);
        public Guid UniqueId => N.UniqueId;
        public bool Exists => NodeOrNull != null;
        public string ProgID => null;
        public string WelcomePage => "";
        public bool IsWOPIEnabled => false;
        public DateTime TimeCreated => Web.Utc(N.Created);
        public DateTime TimeLastModified => Web.Utc(N.Modified);

        public int ItemCount
        {
            get
            {
                var n = N;
                if (n.List == null) return 0;
                return Model.LiveItems(n.List).Count(i => string.Equals(i.Folder, n.Path, StringComparison.OrdinalIgnoreCase));
            }
        }

        public Folder ParentFolder => Child("ParentFolder", () => new Folder(Context, () =>
        {
            var n = NodeOrNull as FolderNode;
            if (n == null) return null;
            if (n.Item != null)
            {
                if (string.IsNullOrEmpty(n.Item.Folder)) return new FolderNode(n.Web, n.List, null);
                var parent = Model.LiveItems(n.List).FirstOrDefault(i => i.IsFolder && string.Equals(Model.FolderPath(i), n.Item.Folder, StringComparison.OrdinalIgnoreCase));
                return parent == null ? null : new FolderNode(n.Web, n.List, parent);
            }
            if (n.List != null) return new FolderNode(n.Web, null, null);
            return null;
        }, null, true));

        public FolderCollection Folders => Child("Folders", () => new FolderCollection(Context, () => NodeOrNull, c =>
        {
            var n = N;
            if (n.List == null) return Model.LiveLists(n.Web).Select(l => new Folder(Context, null, new FolderNode(n.Web, l, null)));
            return Model.LiveItems(n.List).Where(i => i.IsFolder && string.Equals(i.Folder, n.Path, StringComparison.OrdinalIgnoreCase))
                .Select(i => new Folder(Context, null, new FolderNode(n.Web, n.List, i)));
        }, this));

        /// <summary>The order of the content types offered in the folder: its own (or its list's) order when one was set,
        /// else the list's visible content types but Folder.</summary>
        public IList<ContentTypeId> ContentTypeOrder
        {
            get
            {
                var n = N;
                if (n.List == null) return new List<ContentTypeId>();
                var order = (n.Item != null ? n.Item.ContentTypeOrder : null) ?? n.List.ContentTypeOrder;
                if (order != null) return order.Select(id => new ContentTypeId(id)).ToList();
                return Model.ContentTypes(n.List).Where(c => !c.Hidden && !c.Id.StartsWith("0x0120", StringComparison.OrdinalIgnoreCase)).Select(c => new ContentTypeId(c.Id)).ToList();
            }
        }

        /// <summary>The content type order set on this folder (null when it has none of its own); written by the folder's
        /// Update, or by its list's Update for a list's root folder.</summary>
        public IList<ContentTypeId> UniqueContentTypeOrder
        {
            get
            {
                return Read<IList<ContentTypeId>>("UniqueContentTypeOrder", () =>
                {
                    var n = N;
                    var order = n.Item != null ? n.Item.ContentTypeOrder : n.List != null ? n.List.ContentTypeOrder : null;
                    return order == null ? null : order.Select(id => new ContentTypeId(id)).ToList();
                });
            }
            set { Write("UniqueContentTypeOrder", value); }
        }

        internal static void Apply(FolderNode n, string name, object value)
        {
            if (name != "UniqueContentTypeOrder" || n.List == null) return;
            var ids = value == null ? null : ((IEnumerable<ContentTypeId>)value).Select(c => c.StringValue).ToList();
            if (n.Item != null) n.Item.ContentTypeOrder = ids;
            else n.List.ContentTypeOrder = ids;
        }

        /// <summary>Writes the properties set on the folder when the query is executed.</summary>
        public void Update()
        {
            var values = Written();
            Context.AddAction(scope =>
            {
                var n = N;
                if (values.Count == 0) return;
                foreach (var p in values) Apply(n, p.Key, p.Value);
                if (n.Item != null) n.Item.Modified = scope.Store.NextTime();
                scope.Changed(scope.Store);
                Sent(values);
            });
        }

        public FileCollection Files => Child("Files", () => new FileCollection(Context, this, () => NodeOrNull, c =>
        {
            var n = N;
            if (n.List == null) return Enumerable.Empty<File>();
            return Model.LiveItems(n.List).Where(i => i.IsFile && string.Equals(i.Folder, n.Path, StringComparison.OrdinalIgnoreCase))
                .Select(i => { var id = i.Id; var list = n.List; return new File(Context, () => FileNode.OfItem(S, list, id), new FileNode(n.Web, n.List, i, null)); });
        }));

        /// <summary>The folder's list item (found when it is used, so that a folder still to be created has one).</summary>
        public ListItem ListItemAllFields => Child("ListItemAllFields", () =>
        {
            var list = new List(Context, () => { var n = NodeOrNull as FolderNode; return n == null ? null : n.List; });
            return new ListItem(Context, list, () =>
            {
                var n = NodeOrNull as FolderNode;
                return n == null || n.Item == null ? null : n.List.Items.FirstOrDefault(i => i.Id == n.Item.Id && !i.IsDeleted);
            });
        });

        public PropertyValues Properties => Child("Properties", () => new PropertyValues(Context, () => NodeOrNull, () => new Dictionary<string, object>
        {
            { "vti_folderitemcount", ItemCount },
            { "vti_timecreated", TimeCreated },
            { "vti_timelastmodified", TimeLastModified },
        }));

        internal FolderNode FolderNode => N;
    }

    public class FolderCollection : ClientObjectCollection<Folder>
    {
        readonly Folder _parent;

        /// <param name="parent">the folder whose sub-folders these are (null: folders cannot be added)</param>
        internal FolderCollection(ClientRuntimeContext context, Func<object> resolver, Func<ClientObjectCollection<Folder>, IEnumerable<Folder>> items, Folder parent = null)
            : base(context, resolver, items)
        {
            _parent = parent;
        }

        /// <summary>Adds a folder (a name in this folder, or a server-relative url) to a list or library; a folder that
        /// exists already is the folder returned.</summary>
        public Folder Add(string url)
        {
            if (string.IsNullOrEmpty(url)) throw new ArgumentNullException("url");
            string target = null;
            var folder = new Folder(Context, () => target == null ? null : Model.ResolveUrl(Context.RequireStore(), target) as FolderNode);
            Context.AddAction(scope =>
            {
                var store = scope.Store;
                if (_parent == null) throw new ServerException("Folders cannot be added here.", -2147024809, "System.ArgumentException");
                var n = _parent.FolderNode;
                if (n.List == null) throw new ServerException("Access denied.", -2147024891, "System.UnauthorizedAccessException");
                string full = "/" + (url.StartsWith("/") ? url : UrlUtil.Combine(n.Url, url)).Trim('/');
                string parentUrl = full.Substring(0, full.LastIndexOf('/'));
                string name = full.Substring(full.LastIndexOf('/') + 1);
                var parent = Model.ResolveUrl(store, parentUrl) as FolderNode;
                if (parent == null || parent.List == null) throw ServerException.FileNotFound(full);
                var existing = Model.LiveItems(parent.List).FirstOrDefault(i => (i.IsFolder || i.IsFile) && string.Equals(i.Folder, parent.Path, StringComparison.OrdinalIgnoreCase) && string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
                if (existing != null && existing.IsFile)
                    throw new ServerException("A file or folder with the name " + full.TrimStart('/') + " already exists.", -2130575257, "Microsoft.SharePoint.SPException");
                if (existing == null)
                {
                    var user = Context.CurrentSiteUser(store);
                    DateTime now = store.NextTime();
                    parent.List.Items.Add(new ItemData
                    {
                        Id = parent.List.Items.Select(i => i.Id).DefaultIfEmpty(0).Max() + 1,
                        Type = "Folder",
                        Folder = parent.Path,
                        Name = name,
                        UniqueId = Guid.NewGuid(),
                        Created = now,
                        Modified = now,
                        Author = user.Id,
                        Editor = user.Id,
                        Values = new Dictionary<string, Newtonsoft.Json.Linq.JToken>(),
                        Attachments = new List<AttachmentData>(),
                    });
                    scope.Changed(store);
                }
                target = full;
            });
            AddCreated(folder);
            return folder;
        }
    }

    public class File : ClientObject
    {
        readonly string _requestedUrl;
        readonly bool _mayBeNull;

        internal File(ClientRuntimeContext context, Func<object> resolver, FileNode node = null, string requestedUrl = null, bool mayBeNull = false) : base(context, resolver, node)
        {
            _requestedUrl = requestedUrl;
            _mayBeNull = mayBeNull;
        }

        internal override Exception NotFound()
        {
            return ServerException.FileNotFound(_requestedUrl);
        }

        internal override bool MayBeNull => _mayBeNull;

        internal FileNode N => Node<FileNode>();

        SiteStore S => Context.RequireStore();

        public string Name => N.Name;
        public string Title => N.Attachment != null ? null : (N.Item.File.Title ?? TitleValue());
        public string ServerRelativeUrl => N.Url;
        public ResourcePath ServerRelativePath => ResourcePath.FromDecodedUrl(N.Url);
        public string LinkingUri => null;
        public string LinkingUrl => "";
        public Guid UniqueId => N.UniqueId;
        public Guid ListId => N.List.Id;
        public bool Exists => NodeOrNull != null;
        public long Length => S.ContentLength(N.Content);
        public DateTime TimeCreated => Web.Utc(N.Attachment != null ? N.Attachment.Created ?? N.Item.Created : N.Item.Created);
        public DateTime TimeLastModified => Web.Utc(N.Attachment != null ? N.Attachment.Created ?? N.Item.Modified : N.Item.Modified);
        public string UIVersionLabel => N.Attachment != null ? "1.0" : N.Item.File.UiVersionLabel;
        public int UIVersion => SiteStore.VersionId(UIVersionLabel);
        public int MajorVersion => UIVersion / 512;
        public int MinorVersion => UIVersion % 512;
        public string CheckInComment => N.Attachment != null ? "" : N.Item.File.CheckInComment ?? "";
        public CheckOutType CheckOutType => N.Attachment == null && N.Item.File.CheckedOutBy != 0 ? CheckOutType.Online : CheckOutType.None;
        public Guid SiteId => S.Data.Id;
        public bool IrmEnabled => false;
        public CustomizedPageStatus CustomizedPageStatus => CustomizedPageStatus.None;
        public ListPageRenderType PageRenderType => ListPageRenderType.Undefined;

        /// <summary>Published, Draft (a minor version) or Checkout.</summary>
        public FileLevel Level
        {
            get
            {
                if (CheckOutType != CheckOutType.None) return FileLevel.Checkout;
                return MinorVersion != 0 ? FileLevel.Draft : FileLevel.Published;
            }
        }

        /// <summary>"{unique id},{n}": n counts the file's versions (changes with every new version).</summary>
        public string ETag => "\"{" + UniqueId.ToString().ToUpperInvariant() + "}," + Revision + "\"";

        /// <summary>"{unique id},{n},{n}", the content's tag (changes with the content).</summary>
        public string ContentTag => "{" + UniqueId.ToString().ToUpperInvariant() + "}," + Revision + "," + Revision;

        int Revision => N.Attachment != null ? 1 : N.Item.File.Versions.Count + 1;

        /// <summary>Checks the file out to the signed-in user; a file checked out already is refused.</summary>
        public void CheckOut()
        {
            Context.AddAction(scope =>
            {
                var n = N;
                if (n.Attachment != null) throw new ServerException("An attachment cannot be checked out.", -2147024809, "System.ArgumentException");
                var store = scope.Store;
                var file = n.Item.File;
                var user = Context.CurrentSiteUser(store);
                if (file.CheckedOutBy != 0)
                {
                    var by = store.FindUser(file.CheckedOutBy);
                    throw new ServerException("The file \"" + n.Url.TrimStart('/') + "\" is checked out for editing by " + (by == null ? "another user" : by.LoginName) + ".",
                        -2130575306, "Microsoft.SharePoint.SPFileCheckOutException");
                }
                file.CheckedOutBy = user.Id;
                file.CheckedOutFrom = new VersionData
                {
                    Label = file.UiVersionLabel,
                    Created = n.Item.Modified,
                    CreatedBy = n.Item.Editor,
                    CheckInComment = file.CheckInComment,
                    Content = file.Content,
                    ContentPath = file.ContentPath,
                };
                scope.Changed(store);
            });
        }

        /// <summary>Checks the file in: the content written while it was checked out becomes a new major or minor version
        /// (the version it was checked out from is kept when the list keeps versions), or replaces the current version
        /// (OverwriteCheckIn). A file that is not checked out is refused.</summary>
        public void CheckIn(string comment, CheckinType checkInType)
        {
            Context.AddAction(scope =>
            {
                var n = N;
                var file = n.Attachment == null ? n.Item.File : null;
                if (file == null || file.CheckedOutBy == 0)
                    throw new ServerException("The file \"" + n.Url.TrimStart('/') + "\" is not checked out.", -2130575305, "Microsoft.SharePoint.SPFileCheckOutException");
                var from = file.CheckedOutFrom;
                int fromId = from == null ? 0 : SiteStore.VersionId(from.Label);
                bool minor = checkInType == CheckinType.MinorCheckIn && n.List.EnableMinorVersions;
                string label;
                if (!n.List.EnableVersioning) label = from == null ? "1.0" : from.Label;
                else if (checkInType == CheckinType.OverwriteCheckIn) label = from == null ? "1.0" : from.Label;
                else if (minor) label = (fromId / 512) + "." + (fromId % 512 + 1);
                else label = (fromId / 512 + 1) + ".0";
                if (n.List.EnableVersioning && checkInType != CheckinType.OverwriteCheckIn && from != null) file.Versions.Add(from);
                file.UiVersionLabel = label;
                file.CheckInComment = string.IsNullOrEmpty(comment) ? null : comment;
                file.CheckedOutBy = 0;
                file.CheckedOutFrom = null;
                scope.Changed(scope.Store);
            });
        }

        public User Author => Child("Author", () => { var id = N.Item.Author; return new User(Context, () => S.FindUser(id)); });
        public User ModifiedBy => Child("ModifiedBy", () => { var id = N.Item.Editor; return new User(Context, () => S.FindUser(id)); });

        /// <summary>The file's list item (found when it is used, so that a file still to be uploaded has one).</summary>
        public ListItem ListItemAllFields => Child("ListItemAllFields", () =>
        {
            var list = new List(Context, () => { var n = NodeOrNull as FileNode; return n == null ? null : n.List; });
            return new ListItem(Context, list, () =>
            {
                var n = NodeOrNull as FileNode;
                return n == null || n.Attachment != null ? null : n.List.Items.FirstOrDefault(i => i.Id == n.Item.Id && !i.IsDeleted);
            });
        });

        public FileVersionCollection Versions => Child("Versions", () => new FileVersionCollection(Context, () => NodeOrNull, c =>
        {
            var n = N;
            if (n.Attachment != null) return Enumerable.Empty<FileVersion>();
            return n.Item.File.Versions.Select(v => new FileVersion(Context, n, v));
        }));

        public FileVersionEventCollection VersionEvents => Child("VersionEvents", () => new FileVersionEventCollection(Context, () => NodeOrNull, c => Enumerable.Empty<FileVersionEvent>()));

        string TitleValue()
        {
            Newtonsoft.Json.Linq.JToken t;
            return N.Item.Values.TryGetValue("Title", out t) && t.Type != Newtonsoft.Json.Linq.JTokenType.Null ? t.ToString() : null;
        }

        public ClientResult<Stream> OpenBinaryStream()
        {
            var result = new ClientResult<Stream>();
            Context.AddAction(scope =>
            {
                EnsureExists();
                result.Value = new MemoryStream(S.ReadContent(N.Content), false);
            });
            return result;
        }

        /// <summary>Downloads a file by its server-relative url, as a GET of that url with the context's sign-in.</summary>
        public static FileInformation OpenBinaryDirect(ClientContext context, string serverRelativeUrl)
        {
            if (context == null) throw new ArgumentNullException("context");
            if (context.HasPendingRequest) throw new ClientRequestException("The context has requests that were not executed; execute them before opening a file directly.");
            byte[] bytes = null;
            string decoded = Uri.UnescapeDataString(serverRelativeUrl ?? "");
            context.AddAction(scope =>
            {
                var node = Model.ResolveUrl(scope.Store, decoded);
                if (node is VersionNode) bytes = scope.Store.ReadContent(((VersionNode)node).Version);
                else if (node is FileNode) bytes = scope.Store.ReadContent(((FileNode)node).Content);
                else throw ClientRuntimeContext.WebError(HttpStatusCode.NotFound, "Not Found");
            });
            context.ExecuteQuery();
            return new FileInformation(new MemoryStream(bytes, false));
        }

        /// <summary>Starts a chunked upload to this file: the first chunk.</summary>
        public ClientResult<long> StartUpload(Guid uploadId, Stream stream)
        {
            byte[] chunk = ReadAll(stream);
            var result = new ClientResult<long>();
            Context.AddAction(scope =>
            {
                var n = N;
                lock (scope.Store.Sync)
                {
                    var session = new UploadSession { FileUniqueId = n.UniqueId, ReplaceCurrent = scope.Store.ContentLength(n.Content) == 0 };
                    session.Bytes.Write(chunk, 0, chunk.Length);
                    scope.Store.Uploads[uploadId] = session;
                    result.Value = session.Bytes.Length;
                }
            });
            return result;
        }

        public ClientResult<long> ContinueUpload(Guid uploadId, long fileOffset, Stream stream)
        {
            byte[] chunk = ReadAll(stream);
            var result = new ClientResult<long>();
            Context.AddAction(scope =>
            {
                var session = Session(scope.Store, uploadId, fileOffset);
                session.Bytes.Write(chunk, 0, chunk.Length);
                result.Value = session.Bytes.Length;
            });
            return result;
        }

        /// <summary>Ends a chunked upload: the last chunk; the file gets the uploaded content.</summary>
        public File FinishUpload(Guid uploadId, long fileOffset, Stream stream)
        {
            byte[] chunk = ReadAll(stream);
            Context.AddAction(scope =>
            {
                var store = scope.Store;
                var session = Session(store, uploadId, fileOffset);
                session.Bytes.Write(chunk, 0, chunk.Length);
                lock (store.Sync)
                {
                    store.Uploads.Remove(uploadId);
                    var n = N;
                    var user = Context.CurrentSiteUser(store);
                    Uploads.SetContent(store, n.List, n.Item, session.Bytes.ToArray(), user.Id, !session.ReplaceCurrent);
                    scope.Changed(store);
                }
            });
            return this;
        }

        static UploadSession Session(SiteStore store, Guid uploadId, long offset)
        {
            UploadSession session;
            lock (store.Sync)
            {
                if (!store.Uploads.TryGetValue(uploadId, out session))
                    throw new ServerException("The upload session was not found.", -2147024809, "System.ArgumentException");
            }
            if (session.Bytes.Length != offset)
                throw new ServerException("The file offset " + offset + " does not match the uploaded length " + session.Bytes.Length + ".", -2147024809, "System.ArgumentException");
            return session;
        }

        /// <summary>Deletes the file (its item is kept in the file with the deletion time, for the change log).</summary>
        public void DeleteObject()
        {
            Context.AddAction(scope =>
            {
                var n = N;
                if (n.Attachment != null) n.Item.Attachments.Remove(n.Attachment);
                else n.Item.Deleted = scope.Store.NextTime();
                if (n.Attachment != null) n.Item.Modified = scope.Store.NextTime();
                scope.Changed(scope.Store);
            });
        }

        internal static byte[] ReadAll(Stream stream)
        {
            if (stream == null) return new byte[0];
            var ms = new MemoryStream();
            if (stream.CanSeek) stream.Position = Math.Min(stream.Position, stream.Length);
            stream.CopyTo(ms);
            return ms.ToArray();
        }
    }

    public class FileCollection : ClientObjectCollection<File>
    {
        readonly Folder _folder;

        internal FileCollection(ClientRuntimeContext context, Folder folder, Func<object> resolver, Func<ClientObjectCollection<File>, IEnumerable<File>> items)
            : base(context, resolver, items)
        {
            _folder = folder;
        }

        /// <summary>Adds a file to the folder (a name in it, or a server-relative url), or overwrites it.</summary>
        public File AddUsingPath(ResourcePath path, FileCollectionAddParameters parameters, Stream contentStream)
        {
            if (path == null) throw new ArgumentNullException("path");
            byte[] bytes = File.ReadAll(contentStream);
            bool overwrite = parameters != null && parameters.Overwrite;
            FileNode created = null;
            var file = new File(Context, () => created, null, path.DecodedUrl);
            Context.AddAction(scope =>
            {
                var store = scope.Store;
                lock (store.Sync)
                {
                    var folder = _folder.FolderNode;
                    if (folder.List == null) throw new ServerException("Access denied.", -2147024891, "System.UnauthorizedAccessException");
                    string url = path.DecodedUrl.StartsWith("/") ? path.DecodedUrl : UrlUtil.Combine(folder.Url, path.DecodedUrl);
                    string parentUrl = url.Substring(0, url.LastIndexOf('/'));
                    string name = url.Substring(url.LastIndexOf('/') + 1);
                    var parent = Model.ResolveUrl(store, parentUrl) as FolderNode;
                    if (parent == null || parent.List == null) throw ServerException.FileNotFound(url);
                    var user = Context.CurrentSiteUser(store);
                    var existing = Model.LiveItems(parent.List).FirstOrDefault(i => i.IsFile && string.Equals(i.Folder, parent.Path, StringComparison.OrdinalIgnoreCase) && string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (existing != null)
                    {
                        if (!overwrite)
                            throw new ServerException("A file with the name " + url.TrimStart('/') + " already exists. It was last modified by " + user.LoginName + ".", -2130575257, "Microsoft.SharePoint.SPException");
                        Uploads.SetContent(store, parent.List, existing, bytes, user.Id, true);
                        created = new FileNode(parent.Web, parent.List, existing, null);
                    }
                    else
                    {
                        DateTime now = store.NextTime();
                        var item = new ItemData
                        {
                            Id = parent.List.Items.Select(i => i.Id).DefaultIfEmpty(0).Max() + 1,
                            Type = "File",
                            Folder = parent.Path,
                            Name = name,
                            UniqueId = Guid.NewGuid(),
                            Created = now,
                            Modified = now,
                            Author = user.Id,
                            Editor = user.Id,
                            Values = new Dictionary<string, Newtonsoft.Json.Linq.JToken>(),
                            Attachments = new List<AttachmentData>(),
                            File = new FileData { UiVersionLabel = "1.0", Versions = new List<VersionData>() },
                        };
                        if (parent.List.ForceCheckout == true)
                        {
                            // a library that forces check-out keeps a new file checked out to its author until its first check-in
                            item.File.UiVersionLabel = "0.1";
                            item.File.CheckedOutBy = user.Id;
                        }
                        store.WriteContent(item.File, bytes);
                        parent.List.Items.Add(item);
                        created = new FileNode(parent.Web, parent.List, item, null);
                    }
                    scope.Changed(store);
                }
            });
            AddCreated(file);
            return file;
        }

        public File GetByUrl(string url)
        {
            return Items.FirstOrDefault(f => string.Equals(f.Name, url, StringComparison.OrdinalIgnoreCase) || string.Equals(f.ServerRelativeUrl, url, StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class FileCollectionAddParameters
    {
        public bool Overwrite { get; set; }

        public bool AutoCheckoutOnInvalidData { get; set; }
    }

    public class FileVersion : ClientObject
    {
        readonly FileNode _file;

        internal FileVersion(ClientRuntimeContext context, FileNode file, VersionData node) : base(context, null, node)
        {
            _file = file;
        }

        VersionData D => Node<VersionData>();

        SiteStore S => Context.RequireStore();

        public string VersionLabel => D.Label;
        public int ID => D.VersionId;
        public string CheckInComment => D.CheckInComment ?? "";
        public DateTime Created => Web.Utc(D.Created);
        public bool IsCurrentVersion => false;
        public long Length => S.ContentLength(D);
        public int Size => (int)Length;

        /// <summary>The version's url, relative to the web: _vti_history/{id}/{file url in the web}.</summary>
        public string Url => "_vti_history/" + D.VersionId + "/" + _file.Url.Substring(_file.Web.ServerRelativeUrl.TrimEnd('/').Length + 1);

        public User CreatedBy => Child("CreatedBy", () => { var id = D.CreatedBy; return new User(Context, () => S.FindUser(id)); });

        public ClientResult<Stream> OpenBinaryStream()
        {
            var result = new ClientResult<Stream>();
            Context.AddAction(scope => result.Value = new MemoryStream(S.ReadContent(D), false));
            return result;
        }
    }

    public class FileVersionCollection : ClientObjectCollection<FileVersion>
    {
        internal FileVersionCollection(ClientRuntimeContext context, Func<object> resolver, Func<ClientObjectCollection<FileVersion>, IEnumerable<FileVersion>> items)
            : base(context, resolver, items)
        {
        }

        public FileVersion GetById(int versionId)
        {
            return Items.FirstOrDefault(v => v.ID == versionId);
        }
    }

    public class FileVersionEvent : ClientObject
    {
        internal FileVersionEvent(ClientRuntimeContext context) : base(context, null)
        {
        }
    }

    public class FileVersionEventCollection : ClientObjectCollection<FileVersionEvent>
    {
        internal FileVersionEventCollection(ClientRuntimeContext context, Func<object> resolver, Func<ClientObjectCollection<FileVersionEvent>, IEnumerable<FileVersionEvent>> items)
            : base(context, resolver, items)
        {
        }
    }

    public class Attachment : ClientObject
    {
        internal Attachment(ClientRuntimeContext context, FileNode node) : base(context, null, node)
        {
        }

        internal Attachment(ClientRuntimeContext context, Func<object> resolver) : base(context, resolver)
        {
        }

        FileNode N => Node<FileNode>();

        public string FileName => N.Attachment.FileName;
        public ResourcePath FileNameAsPath => ResourcePath.FromDecodedUrl(N.Attachment.FileName);
        public string ServerRelativeUrl => N.Url;
        public ResourcePath ServerRelativePath => ResourcePath.FromDecodedUrl(N.Url);
    }

    public sealed class AttachmentCreationInformation
    {
        public string FileName { get; set; }

        public Stream ContentStream { get; set; }
    }

    public class AttachmentCollection : ClientObjectCollection<Attachment>
    {
        readonly ListItem _item;

        internal AttachmentCollection(ClientRuntimeContext context, Func<object> resolver, Func<ClientObjectCollection<Attachment>, IEnumerable<Attachment>> items, ListItem item = null)
            : base(context, resolver, items)
        {
            _item = item;
        }

        /// <summary>Attaches a file to the list item (the stream is read now); a name the item has already is refused,
        /// and so are items of libraries.</summary>
        public Attachment Add(AttachmentCreationInformation attachmentCreationInfo)
        {
            if (attachmentCreationInfo == null || string.IsNullOrEmpty(attachmentCreationInfo.FileName)) throw new ArgumentNullException("attachmentCreationInfo");
            string name = attachmentCreationInfo.FileName;
            byte[] bytes = File.ReadAll(attachmentCreationInfo.ContentStream);
            var item = _item;
            var attachment = new Attachment(Context, () =>
            {
                var d = item.NodeOrNull as ItemData;
                var a = d == null ? null : d.Attachments.FirstOrDefault(x => string.Equals(x.FileName, name, StringComparison.OrdinalIgnoreCase));
                return a == null ? null : new FileNode(item.ParentList.W, item.ParentList.D, d, a);
            });
            Context.AddAction(scope =>
            {
                var store = scope.Store;
                var d = item.D;
                var list = item.ParentList.D;
                if (Model.IsLibrary(list)) throw new ServerException("Attachments are not supported in a document library.", -2147024809, "System.ArgumentException");
                if (d.Attachments.Any(a => string.Equals(a.FileName, name, StringComparison.OrdinalIgnoreCase)))
                    throw new ServerException("The specified name is already in use.", -2130575257, "Microsoft.SharePoint.SPException");
                DateTime now = store.NextTime();
                var data = new AttachmentData { FileName = name, Created = now };
                store.WriteContent(data, bytes);
                d.Attachments.Add(data);
                d.Modified = now;
                d.Editor = Context.CurrentSiteUser(store).Id;
                scope.Changed(store);
            });
            AddCreated(attachment);
            return attachment;
        }
    }

    /// <summary>The content of a file read by File.OpenBinaryDirect.</summary>
    public sealed class FileInformation : IDisposable
    {
        internal FileInformation(Stream stream)
        {
            Stream = stream;
        }

        public Stream Stream { get; private set; }

        public string ETag => null;

        public void Dispose()
        {
            if (Stream != null) Stream.Dispose();
        }
    }

    public class ClientRequestException : Exception
    {
        public ClientRequestException(string message) : base(message)
        {
        }
    }
}

namespace Microsoft.SharePoint.Client.StandIn
{
    /// <summary>A folder: a web's root (List and Item null), a list's root folder (Item null) or a folder item.</summary>
    internal class FolderNode
    {
        public readonly WebData Web;
        public readonly ListData List;
        public readonly ItemData Item;

        public FolderNode(WebData web, ListData list, ItemData item)
        {
            Web = web;
            List = list;
            Item = item;
        }

        /// <summary>The folder's path under its list's root folder ("" for the root).</summary>
        public string Path => Item == null ? "" : Model.FolderPath(Item);

        public string Url => List == null ? Web.ServerRelativeUrl : Model.FolderUrl(Web, List, Path);

        public string Name
        {
            get
            {
                if (Item != null) return Item.Name;
                string url = Url.TrimEnd('/');
                return url.Substring(url.LastIndexOf('/') + 1);
            }
        }

        public Guid UniqueId => Item != null ? Item.UniqueId : List != null ? StandInRoot.NameGuid("rootfolder:" + List.Id) : StandInRoot.NameGuid("rootfolder:" + Web.Id);

        public DateTime? Created => Item != null ? Item.Created : List != null ? List.Created : Web.Created;

        public DateTime? Modified => Item != null ? Item.Modified : List != null ? List.Modified : Web.Modified;
    }

    /// <summary>A file: a library item's file, or an attachment of a list item.</summary>
    internal class FileNode
    {
        public readonly WebData Web;
        public readonly ListData List;
        public readonly ItemData Item;
        public readonly AttachmentData Attachment;

        public FileNode(WebData web, ListData list, ItemData item, AttachmentData attachment)
        {
            Web = web;
            List = list;
            Item = item;
            Attachment = attachment;
        }

        public static FileNode OfItem(SiteStore store, ListData list, int id)
        {
            var item = list.Items.FirstOrDefault(i => i.Id == id && !i.IsDeleted && i.IsFile);
            return item == null ? null : new FileNode(store.WebOfList(list), list, item, null);
        }

        public string Name => Attachment != null ? Attachment.FileName : Item.Name;

        public string Url => Attachment != null ? Model.AttachmentFolderUrl(Web, List, Item) + "/" + Attachment.FileName : Model.ItemUrl(Web, List, Item);

        public ContentRef Content => Attachment != null ? (ContentRef)Attachment : Item.File;

        public Guid UniqueId => Attachment != null ? StandInRoot.NameGuid("attachment:" + Item.UniqueId + ":" + Attachment.FileName) : Item.UniqueId;
    }

    /// <summary>An earlier version of a file (_vti_history/{id}/...).</summary>
    internal class VersionNode
    {
        public FileNode File;
        public VersionData Version;
    }

    internal static class Uploads
    {
        /// <summary>Gives a file new content: a new version when the list keeps versions (or replaces the current one); a
        /// checked-out file gets the content of its check-in to come.</summary>
        public static void SetContent(SiteStore store, ListData list, ItemData item, byte[] bytes, int userId, bool newVersion)
        {
            DateTime now = store.NextTime();
            var file = item.File ?? (item.File = new FileData { UiVersionLabel = "1.0", Versions = new List<VersionData>() });
            if (newVersion && list.EnableVersioning && file.CheckedOutBy == 0)
            {
                var old = new VersionData
                {
                    Label = file.UiVersionLabel,
                    Created = item.Modified,
                    CreatedBy = item.Editor,
                    CheckInComment = file.CheckInComment,
                    Content = file.Content,
                    ContentPath = file.ContentPath,
                };
                file.Versions.Add(old);
                int id = SiteStore.VersionId(file.UiVersionLabel);
                file.UiVersionLabel = (id / 512 + 1) + ".0";
                file.CheckInComment = null;
            }
            store.WriteContent(file, bytes);
            item.Modified = now;
            item.Editor = userId;
        }
    }
}
