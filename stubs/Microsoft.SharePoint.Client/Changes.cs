// Stand-in for SharePoint Online's change log as the client object model reads it (Site/Web/List.GetChanges,
// CurrentChangeToken). The log is computed from the created, modified and deleted times of the stand-in tenant's
// files: each time is an add, update or delete event of a web, list, view, field or item. Events are ordered by time
// and numbered within the site collection; a change token "1;<scope>;<id>;<ticks>;<n>" (scope 1 site, 2 web, 3 list)
// stands for the n-th event, and GetChanges returns the events after its start token.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.SharePoint.Client.StandIn;

namespace Microsoft.SharePoint.Client
{
    public class ChangeToken : ClientValueObject
    {
        public ChangeToken()
        {
        }

        public string StringValue { get; set; }

        public override string ToString()
        {
            return StringValue;
        }
    }

    public class ChangeQuery
    {
        public ChangeQuery()
        {
        }

        public ChangeQuery(bool allChangeObjectTypes, bool allChangeTypes)
        {
            if (allChangeObjectTypes)
            {
                Item = List = Web = View = Field = File = Folder = ContentType = Site = User = Group = true;
            }
            if (allChangeTypes)
            {
                Add = Update = DeleteObject = Rename = Move = Restore = SystemUpdate = true;
            }
        }

        public bool Add { get; set; }
        public bool Update { get; set; }
        public bool DeleteObject { get; set; }
        public bool Rename { get; set; }
        public bool Move { get; set; }
        public bool Restore { get; set; }
        public bool SystemUpdate { get; set; }
        public bool Item { get; set; }
        public bool List { get; set; }
        public bool Web { get; set; }
        public bool View { get; set; }
        public bool Field { get; set; }
        public bool File { get; set; }
        public bool Folder { get; set; }
        public bool ContentType { get; set; }
        public bool Site { get; set; }
        public bool User { get; set; }
        public bool Group { get; set; }
        public bool RecursiveAll { get; set; }
        public bool LatestFirst { get; set; }
        public long FetchLimit { get; set; }
        public ChangeToken ChangeTokenStart { get; set; }
        public ChangeToken ChangeTokenEnd { get; set; }
    }

    public class Change : ClientObject
    {
        internal Change(ClientRuntimeContext context, ChangeEvent e, string token, Guid siteId) : base(context, null, e)
        {
            ChangeType = e.Type;
            Time = e.Time;
            ChangeToken = new ChangeToken { StringValue = token };
            SiteId = siteId;
        }

        public ChangeType ChangeType { get; private set; }
        public ChangeToken ChangeToken { get; private set; }
        public DateTime Time { get; private set; }
        public Guid SiteId { get; private set; }
    }

    public class ChangeWeb : Change
    {
        internal ChangeWeb(ClientRuntimeContext context, ChangeEvent e, string token, Guid siteId) : base(context, e, token, siteId)
        {
            WebId = e.WebId;
        }

        public Guid WebId { get; private set; }
    }

    public class ChangeList : Change
    {
        internal ChangeList(ClientRuntimeContext context, ChangeEvent e, string token, Guid siteId) : base(context, e, token, siteId)
        {
            WebId = e.WebId;
            ListId = e.ListId;
            Title = e.Title;
            BaseTemplate = e.BaseTemplate;
            Hidden = e.Hidden;
            RootFolderUrl = e.Url;
        }

        public Guid WebId { get; private set; }
        public Guid ListId { get; private set; }
        public string Title { get; private set; }
        public int BaseTemplate { get; private set; }
        public bool Hidden { get; private set; }
        public string RootFolderUrl { get; private set; }
    }

    public class ChangeView : Change
    {
        internal ChangeView(ClientRuntimeContext context, ChangeEvent e, string token, Guid siteId) : base(context, e, token, siteId)
        {
            WebId = e.WebId;
            ListId = e.ListId;
            ViewId = e.ObjectId;
        }

        public Guid WebId { get; private set; }
        public Guid ListId { get; private set; }
        public Guid ViewId { get; private set; }
    }

    public class ChangeField : Change
    {
        internal ChangeField(ClientRuntimeContext context, ChangeEvent e, string token, Guid siteId) : base(context, e, token, siteId)
        {
            WebId = e.WebId;
            FieldId = e.ObjectId;
        }

        public Guid WebId { get; private set; }
        public Guid FieldId { get; private set; }
    }

    public class ChangeItem : Change
    {
        internal ChangeItem(ClientRuntimeContext context, ChangeEvent e, string token, Guid siteId) : base(context, e, token, siteId)
        {
            WebId = e.WebId;
            ListId = e.ListId;
            ItemId = e.ItemId;
            UniqueId = e.ObjectId;
            ServerRelativeUrl = e.Url;
            FileSystemObjectType = e.IsFolder ? FileSystemObjectType.Folder : e.IsFile ? FileSystemObjectType.File : FileSystemObjectType.Invalid;
        }

        public Guid WebId { get; private set; }
        public Guid ListId { get; private set; }
        public int ItemId { get; private set; }
        public Guid UniqueId { get; private set; }
        public string ServerRelativeUrl { get; private set; }
        public FileSystemObjectType FileSystemObjectType { get; private set; }
    }

    public class ChangeFile : Change
    {
        internal ChangeFile(ClientRuntimeContext context, ChangeEvent e, string token, Guid siteId) : base(context, e, token, siteId)
        {
            WebId = e.WebId;
            UniqueId = e.ObjectId;
        }

        public Guid WebId { get; private set; }
        public Guid UniqueId { get; private set; }
    }

    public class ChangeFolder : Change
    {
        internal ChangeFolder(ClientRuntimeContext context, ChangeEvent e, string token, Guid siteId) : base(context, e, token, siteId)
        {
            WebId = e.WebId;
            UniqueId = e.ObjectId;
        }

        public Guid WebId { get; private set; }
        public Guid UniqueId { get; private set; }
    }

    public class ChangeCollection : ClientObjectCollection<Change>
    {
        internal ChangeCollection(ClientRuntimeContext context, Func<object> resolver, Func<ClientObjectCollection<Change>, IEnumerable<Change>> items)
            : base(context, resolver, items)
        {
        }
    }
}

namespace Microsoft.SharePoint.Client.StandIn
{
    internal enum ChangeKind
    {
        Web = 0,
        List = 1,
        Field = 2,
        View = 3,
        Item = 4,
    }

    internal class ChangeEvent
    {
        public DateTime Time;
        public ChangeType Type;
        public ChangeKind Kind;
        public Guid WebId;
        public Guid ListId;
        public int ItemId;
        public Guid ObjectId;
        public bool IsFile;
        public bool IsFolder;
        public string Title;
        public string Url;
        public int BaseTemplate;
        public bool Hidden;
        public long Number;
    }

    internal class ParsedToken
    {
        public int Scope;
        public Guid Id;
        public long Ticks;
        public long Number;

        /// <summary>Whether an event comes after this token.</summary>
        public bool IsBefore(ChangeEvent e)
        {
            return e.Time.Ticks > Ticks || (e.Time.Ticks == Ticks && e.Number > Number);
        }
    }

    internal static class ChangeLog
    {
        public const int SiteScope = 1;
        public const int WebScope = 2;
        public const int ListScope = 3;

        /// <summary>Every event of the site collection, in order and numbered from 1.</summary>
        public static List<ChangeEvent> Events(SiteStore store)
        {
            var events = new List<ChangeEvent>();
            foreach (var web in store.AllWebs(true))
            {
                Add(events, web, new ChangeEvent { Kind = ChangeKind.Web, WebId = web.Id, Title = web.Title, Url = web.ServerRelativeUrl });
                foreach (var f in web.Fields)
                    Add(events, f, new ChangeEvent { Kind = ChangeKind.Field, WebId = web.Id, ObjectId = f.Id, Title = f.InternalName });
                foreach (var list in web.Lists)
                {
                    Add(events, list, new ChangeEvent { Kind = ChangeKind.List, WebId = web.Id, ListId = list.Id, Title = list.Title, BaseTemplate = list.BaseTemplate, Hidden = list.Hidden, Url = Model.ListRootUrl(web, list) });
                    foreach (var f in list.Fields)
                        Add(events, f, new ChangeEvent { Kind = ChangeKind.Field, WebId = web.Id, ListId = list.Id, ObjectId = f.Id, Title = f.InternalName });
                    foreach (var v in list.Views)
                        Add(events, v, new ChangeEvent { Kind = ChangeKind.View, WebId = web.Id, ListId = list.Id, ObjectId = v.Id, Title = v.Title });
                    foreach (var item in list.Items)
                        Add(events, item, new ChangeEvent { Kind = ChangeKind.Item, WebId = web.Id, ListId = list.Id, ItemId = item.Id, ObjectId = item.UniqueId, IsFile = item.IsFile, IsFolder = item.IsFolder, Url = Model.ItemUrl(web, list, item) });
                }
            }
            var ordered = events.OrderBy(e => e.Time).ThenBy(e => e.Type).ThenBy(e => e.Kind).ThenBy(e => e.WebId).ThenBy(e => e.ListId).ThenBy(e => e.ItemId).ThenBy(e => e.ObjectId).ToList();
            for (int i = 0; i < ordered.Count; i++) ordered[i].Number = i + 1;
            return ordered;
        }

        static void Add(List<ChangeEvent> events, TimedData data, ChangeEvent template)
        {
            if (data.Created.HasValue) events.Add(Copy(template, data.Created.Value, ChangeType.Add));
            if (data.Modified.HasValue && (!data.Created.HasValue || data.Modified.Value > data.Created.Value)) events.Add(Copy(template, data.Modified.Value, ChangeType.Update));
            if (data.Deleted.HasValue) events.Add(Copy(template, data.Deleted.Value, ChangeType.DeleteObject));
        }

        static ChangeEvent Copy(ChangeEvent t, DateTime time, ChangeType type)
        {
            return new ChangeEvent
            {
                Time = DateTime.SpecifyKind(time, DateTimeKind.Utc), Type = type, Kind = t.Kind, WebId = t.WebId, ListId = t.ListId, ItemId = t.ItemId,
                ObjectId = t.ObjectId, IsFile = t.IsFile, IsFolder = t.IsFolder, Title = t.Title, Url = t.Url, BaseTemplate = t.BaseTemplate, Hidden = t.Hidden,
            };
        }

        public static string Token(int scope, Guid id, long ticks, long number)
        {
            return string.Format(CultureInfo.InvariantCulture, "1;{0};{1};{2};{3}", scope, id.ToString("D"), ticks, number);
        }

        /// <summary>The token of the latest event of the site collection, for an object of the scope.</summary>
        public static ChangeToken Current(SiteStore store, int scope, Guid id)
        {
            lock (store.Sync)
            {
                var events = Events(store);
                var last = events.LastOrDefault();
                long ticks = last != null ? last.Time.Ticks : (store.Data.Created ?? DateTime.MinValue).Ticks;
                return new ChangeToken { StringValue = Token(scope, id, ticks, last != null ? last.Number : 0) };
            }
        }

        public static ParsedToken Parse(string token, int scope, Guid id, SiteStore store)
        {
            if (string.IsNullOrEmpty(token)) return null;
            var parts = token.Split(';');
            var parsed = new ParsedToken();
            int version;
            if (parts.Length != 5 || !int.TryParse(parts[0], out version) || !int.TryParse(parts[1], out parsed.Scope)
                || !Guid.TryParse(parts[2], out parsed.Id) || !long.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed.Ticks)
                || !long.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed.Number))
                throw new ServerException("Invalid changeToken '" + token + "'.", -2147024809, "System.ArgumentException");
            if (parsed.Scope != scope || parsed.Id != id)
                throw new ServerException("The changeToken '" + token + "' does not belong to this object.", -2147024809, "System.ArgumentException");
            var start = store.Data.ChangeLogStart;
            if (start.HasValue && parsed.Ticks < start.Value.Ticks)
                throw new ServerException("The changeToken refers to a time before the start of the current change log.", -2146232832, "Microsoft.SharePoint.SPException");
            return parsed;
        }

        /// <summary>The changes of the query within a scope (site, web or list).</summary>
        public static IEnumerable<Change> Query(ClientRuntimeContext context, SiteStore store, ChangeQuery query, int scope, Guid scopeId)
        {
            if (query == null) query = new ChangeQuery(true, true);
            List<ChangeEvent> events;
            ParsedToken start, end;
            lock (store.Sync)
            {
                events = Events(store);
                start = Parse(query.ChangeTokenStart == null ? null : query.ChangeTokenStart.StringValue, scope, scopeId, store);
                end = Parse(query.ChangeTokenEnd == null ? null : query.ChangeTokenEnd.StringValue, scope, scopeId, store);
            }
            var result = new List<Change>();
            var selected = events.Where(e => InScope(e, scope, scopeId) && (start == null || start.IsBefore(e)) && (end == null || !end.IsBefore(e))
                && ((e.Type == ChangeType.Add && query.Add) || (e.Type == ChangeType.Update && query.Update) || (e.Type == ChangeType.DeleteObject && query.DeleteObject)));
            if (query.LatestFirst) selected = selected.Reverse();
            foreach (var e in selected)
            {
                string token = Token(scope, scopeId, e.Time.Ticks, e.Number);
                Guid siteId = store.Data.Id;
                switch (e.Kind)
                {
                    case ChangeKind.Web:
                        if (query.Web) result.Add(new ChangeWeb(context, e, token, siteId));
                        break;
                    case ChangeKind.List:
                        if (query.List) result.Add(new ChangeList(context, e, token, siteId));
                        break;
                    case ChangeKind.View:
                        if (query.View) result.Add(new ChangeView(context, e, token, siteId));
                        break;
                    case ChangeKind.Field:
                        if (query.Field) result.Add(new ChangeField(context, e, token, siteId));
                        break;
                    case ChangeKind.Item:
                        if (query.Item) result.Add(new ChangeItem(context, e, token, siteId));
                        if (query.File && e.IsFile) result.Add(new ChangeFile(context, e, token, siteId));
                        if (query.Folder && e.IsFolder) result.Add(new ChangeFolder(context, e, token, siteId));
                        break;
                }
                if (query.FetchLimit > 0 && result.Count >= query.FetchLimit) break;
            }
            return result;
        }

        static bool InScope(ChangeEvent e, int scope, Guid id)
        {
            switch (scope)
            {
                case WebScope: return e.WebId == id;
                case ListScope: return e.ListId == id;
                default: return true;
            }
        }
    }
}
