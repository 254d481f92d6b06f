// Stand-in for SharePoint Online's tenant administration (Microsoft.Online.SharePoint.TenantAdministration): the
// tenant's site collections (by filter and template, paged), one site by url, the deleted sites (the tenant's recycle
// bin) and their restore, site creation (a new site file with its owner, groups and Documents library) and removal.
// Site collections are the stand-in tenant's sharepoint/*.json files (see Store.cs); a site with a "deleted" time is in
// the recycle bin. Used on the tenant admin site's context (https://<tenant>-admin.sharepoint.com), whose user must be
// a tenant admin.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.StandIn;

namespace Microsoft.Online.SharePoint.TenantAdministration
{
    public class Tenant : ClientObject
    {
        const int PageSize = 300;

        public Tenant(ClientRuntimeContext context) : base(context, () => new object())
        {
        }

        /// <summary>The active site collections, a page of them from startIndex.</summary>
        public SPOSitePropertiesEnumerable GetSitePropertiesFromSharePoint(string startIndex, bool includeDetail)
        {
            return GetSitePropertiesFromSharePointByFilters(new SPOSitePropertiesEnumerableFilter { StartIndex = startIndex, IncludeDetail = includeDetail });
        }

        public SPOSitePropertiesEnumerable GetSitePropertiesFromSharePointByFilters(SPOSitePropertiesEnumerableFilter speFilter)
        {
            var filter = speFilter ?? new SPOSitePropertiesEnumerableFilter();
            string template = filter.Template;
            string text = filter.Filter;
            var personal = filter.IncludePersonalSite;
            string startIndex = filter.StartIndex;
            SPOSitePropertiesEnumerable result = null;
            result = new SPOSitePropertiesEnumerable(Context, c =>
            {
                var sites = SiteStore.All().Where(s => !s.Data.Deleted.HasValue).Select(s => s.Data).Where(d =>
                {
                    bool isPersonal = (d.Template ?? "").StartsWith("SPSPERS", StringComparison.OrdinalIgnoreCase) || d.Url.IndexOf("/personal/", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (isPersonal && personal != PersonalSiteFilter.Include) return false;
                    if (!string.IsNullOrEmpty(template) && !string.Equals(d.Template ?? "STS#3", template, StringComparison.OrdinalIgnoreCase)) return false;
                    if (!string.IsNullOrEmpty(text) && d.Url.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0 && (d.RootWeb.Title ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0) return false;
                    return true;
                }).OrderBy(d => d.Url, StringComparer.OrdinalIgnoreCase).ToList();
                int start = 0;
                if (!string.IsNullOrEmpty(startIndex)) int.TryParse(startIndex, NumberStyles.Integer, CultureInfo.InvariantCulture, out start);
                var page = sites.Skip(start).Take(PageSize).ToList();
                int next = start + page.Count;
                result.NextStartIndexFromSharePoint = next < sites.Count ? next.ToString(CultureInfo.InvariantCulture) : null;
                return page.Select(d => new SiteProperties(Context, d));
            });
            return result;
        }

        public SiteProperties GetSitePropertiesByUrl(string url, bool includeDetail)
        {
            return new SiteProperties(Context, () =>
            {
                var store = SiteStore.Find(url);
                if (store == null || UrlUtil.Normalize(store.Data.Url) != UrlUtil.Normalize(url))
                    throw new ServerException("Cannot get site " + url + ".", -2147024809, "Microsoft.Online.SharePoint.Common.SpoNoSiteException");
                return store.Data;
            });
        }

        public SPODeletedSitePropertiesEnumerable GetDeletedSitePropertiesFromSharePoint(string startIndex)
        {
            return new SPODeletedSitePropertiesEnumerable(Context, c =>
            {
                int start = 0;
                if (!string.IsNullOrEmpty(startIndex)) int.TryParse(startIndex, out start);
                return SiteStore.All().Where(s => s.Data.Deleted.HasValue).Select(s => s.Data).OrderBy(d => d.Url, StringComparer.OrdinalIgnoreCase)
                    .Skip(start).Take(PageSize).Select(d => new DeletedSiteProperties(Context, d)).ToList();
            });
        }

        public SpoOperation RestoreDeletedSite(string siteUrl)
        {
            var op = new SpoOperation(Context);
            Context.AddAction(scope =>
            {
                var store = SiteStore.All().FirstOrDefault(s => s.Data.Deleted.HasValue && UrlUtil.Normalize(s.Data.Url) == UrlUtil.Normalize(siteUrl));
                if (store == null) throw new ServerException("Cannot find a deleted site " + siteUrl + ".", -2147024809, "Microsoft.Online.SharePoint.Common.SpoNoSiteException");
                if (SiteStore.Find(siteUrl) != null && UrlUtil.Normalize(SiteStore.Find(siteUrl).Data.Url) == UrlUtil.Normalize(siteUrl))
                    throw new ServerException("A site already exists at url " + siteUrl + ".", -2147024713, "Microsoft.SharePoint.SPException");
                lock (store.Sync)
                {
                    store.Data.Deleted = null;
                    scope.Changed(store);
                }
                op.Complete();
            });
            return op;
        }

        public SpoOperation RemoveSite(string siteUrl)
        {
            var op = new SpoOperation(Context);
            Context.AddAction(scope =>
            {
                var store = SiteStore.Find(siteUrl);
                if (store == null || UrlUtil.Normalize(store.Data.Url) != UrlUtil.Normalize(siteUrl))
                    throw new ServerException("Cannot get site " + siteUrl + ".", -2147024809, "Microsoft.Online.SharePoint.Common.SpoNoSiteException");
                lock (store.Sync)
                {
                    store.Data.Deleted = store.NextTime();
                    scope.Changed(store);
                }
                op.Complete();
            });
            return op;
        }

        /// <summary>Creates a site collection: a new file with a root web of the template.</summary>
        public SpoOperation CreateSite(SiteCreationProperties siteCreationProperties)
        {
            var p = siteCreationProperties;
            var op = new SpoOperation(Context);
            Context.AddAction(scope =>
            {
                if (p == null || string.IsNullOrEmpty(p.Url)) throw new ServerException("The site url is missing.", -2147024809, "System.ArgumentException");
                var existing = SiteStore.All().FirstOrDefault(s => UrlUtil.Normalize(s.Data.Url) == UrlUtil.Normalize(p.Url));
                if (existing != null)
                    throw new ServerException("A site already exists at url " + p.Url + ".", -2147024713, "Microsoft.SharePoint.SPException");
                var owner = TenantDirectory.FindUser(p.Owner);
                DateTime now = DateTime.UtcNow;
                string template = string.IsNullOrEmpty(p.Template) ? "STS#3" : p.Template;
                var data = new SiteData
                {
                    Id = Guid.NewGuid(),
                    Url = p.Url.TrimEnd('/'),
                    Template = template,
                    Owner = p.Owner,
                    Created = now,
                    CompatibilityLevel = p.CompatibilityLevel == 0 ? (int?)null : p.CompatibilityLevel,
                    StorageMaximumLevel = p.StorageMaximumLevel == 0 ? (long?)null : p.StorageMaximumLevel,
                    StorageWarningLevel = p.StorageWarningLevel == 0 ? (long?)null : p.StorageWarningLevel,
                    UserCodeMaximumLevel = p.UserCodeMaximumLevel == 0 ? (double?)null : p.UserCodeMaximumLevel,
                    UserCodeWarningLevel = p.UserCodeWarningLevel == 0 ? (double?)null : p.UserCodeWarningLevel,
                    Users = new List<UserData>(),
                    Groups = new List<GroupData>(),
                    RootWeb = new WebData
                    {
                        Id = Guid.NewGuid(),
                        Title = p.Title ?? "",
                        ServerRelativeUrl = UrlUtil.ServerRelative(p.Url),
                        WebTemplate = template.Split('#')[0],
                        Configuration = template.Contains("#") ? int.Parse(template.Split('#')[1], CultureInfo.InvariantCulture) : 0,
                        Language = (int)(p.Lcid == 0 ? 1033 : p.Lcid),
                        Created = now,
                        Modified = now,
                        HasUniqueRoleAssignments = true,
                        // a new site has its Documents library, as the service makes it
                        Lists = new List<ListData> { new ListData { Title = "Documents", Url = "Shared Documents", BaseTemplate = 101, EnableVersioning = true, Created = now, Modified = now } },
                    },
                };
                if (owner != null)
                {
                    data.Users.Add(new UserData { Id = 7, LoginName = "i:0#.f|membership|" + owner.UserPrincipalName.ToLowerInvariant(), Title = owner.DisplayName ?? owner.UserPrincipalName, Email = owner.Mail ?? "", IsSiteAdmin = true, PrincipalType = "User" });
                    string title = string.IsNullOrEmpty(p.Title) ? "Site" : p.Title;
                    data.Groups.Add(new GroupData { Id = 3, Title = title + " Owners", OwnerTitle = title + " Owners", Members = new List<int> { 7 } });
                    data.Groups.Add(new GroupData { Id = 4, Title = title + " Visitors", OwnerTitle = title + " Owners", Members = new List<int>() });
                    data.Groups.Add(new GroupData { Id = 5, Title = title + " Members", OwnerTitle = title + " Owners", Members = new List<int>() });
                    data.RootWeb.RoleAssignments = new List<RoleAssignmentData>
                    {
                        new RoleAssignmentData { PrincipalId = 3, RoleDefinitionIds = new List<int> { 1073741829 } },
                        new RoleAssignmentData { PrincipalId = 4, RoleDefinitionIds = new List<int> { 1073741826 } },
                        new RoleAssignmentData { PrincipalId = 5, RoleDefinitionIds = new List<int> { 1073741830 } },
                    };
                }
                SiteStore.Create(data);
                op.Complete();
            });
            return op;
        }
    }

    public class SiteProperties : ClientObject
    {
        internal SiteProperties(ClientRuntimeContext context, SiteData node) : base(context, null, node)
        {
        }

        internal SiteProperties(ClientRuntimeContext context, Func<object> resolver) : base(context, resolver)
        {
        }

        internal override Exception NotFound()
        {
            return new ServerException("Cannot get site.", -2147024809, "Microsoft.Online.SharePoint.Common.SpoNoSiteException");
        }

        SiteData D => Node<SiteData>();

        public string Url => D.Url;
        public string Title => D.RootWeb.Title ?? "";
        public string Template => D.Template ?? "STS#3";
        public string Owner => D.Owner ?? "";
        public string Status => "Active";
        public string LockState => D.LockState ?? "Unlock";
        public int CompatibilityLevel => D.CompatibilityLevel ?? 15;
        public long StorageMaximumLevel => D.StorageMaximumLevel ?? 26214400;
        public long StorageWarningLevel => D.StorageWarningLevel ?? 25574400;
        public double UserCodeMaximumLevel => D.UserCodeMaximumLevel ?? 300;
        public double UserCodeWarningLevel => D.UserCodeWarningLevel ?? 200;
        public long StorageUsage => 1;
        public uint Lcid => (uint)(D.RootWeb.Language ?? 1033);
        public int TimeZoneId => 13;
        public int WebsCount => CountWebs(D.RootWeb);
        public DateTime LastContentModifiedDate => DateTime.SpecifyKind(D.RootWeb.Modified ?? D.Created ?? DateTime.MinValue, DateTimeKind.Utc);

        static int CountWebs(WebData web)
        {
            return 1 + web.Webs.Where(w => !w.IsDeleted).Sum(w => CountWebs(w));
        }
    }

    public class SPOSitePropertiesEnumerable : ClientObjectCollection<SiteProperties>
    {
        string _next;

        internal SPOSitePropertiesEnumerable(ClientRuntimeContext context, Func<ClientObjectCollection<SiteProperties>, IEnumerable<SiteProperties>> items)
            : base(context, () => new object(), items)
        {
        }

        /// <summary>Where the next page starts; null after the last page.</summary>
        public string NextStartIndexFromSharePoint
        {
            get
            {
                var unused = Items;
                return _next;
            }
            internal set { _next = value; }
        }

        public int NextStartIndex => NextStartIndexFromSharePoint == null ? -1 : int.Parse(NextStartIndexFromSharePoint, CultureInfo.InvariantCulture);
    }

    public enum PersonalSiteFilter
    {
        UseServerDefault = 0,
        Include = 1,
        Exclude = 2,
    }

    public class SPOSitePropertiesEnumerableFilter
    {
        public PersonalSiteFilter IncludePersonalSite { get; set; }
        public bool IncludeDetail { get; set; }
        public string Template { get; set; }
        public string StartIndex { get; set; }
        public string Filter { get; set; }
    }

    public class DeletedSiteProperties : ClientObject
    {
        internal DeletedSiteProperties(ClientRuntimeContext context, SiteData node) : base(context, null, node)
        {
        }

        SiteData D => Node<SiteData>();

        public string Url => D.Url;
        public Guid SiteId => D.Id;
        public string Status => "Recycled";
        public DateTime DeletionTime => DateTime.SpecifyKind(D.Deleted ?? DateTime.MinValue, DateTimeKind.Utc);
        public int DaysRemaining => Math.Max(0, 93 - (int)(DateTime.UtcNow - DeletionTime).TotalDays);
        public long StorageMaximumLevel => D.StorageMaximumLevel ?? 26214400;
    }

    public class SPODeletedSitePropertiesEnumerable : ClientObjectCollection<DeletedSiteProperties>
    {
        internal SPODeletedSitePropertiesEnumerable(ClientRuntimeContext context, Func<ClientObjectCollection<DeletedSiteProperties>, IEnumerable<DeletedSiteProperties>> items)
            : base(context, () => new object(), items)
        {
        }
    }

    public class SpoOperation : ClientObject
    {
        bool _complete;

        internal SpoOperation(ClientRuntimeContext context) : base(context, () => new object())
        {
        }

        internal void Complete()
        {
            _complete = true;
        }

        public bool IsComplete => _complete;
        public bool HasTimedout => false;
        public int PollingInterval => 1000;
    }

    public class SiteCreationProperties
    {
        public string Url { get; set; }
        public string Title { get; set; }
        public string Owner { get; set; }
        public string Template { get; set; }
        public int CompatibilityLevel { get; set; }
        public long StorageMaximumLevel { get; set; }
        public long StorageWarningLevel { get; set; }
        public double UserCodeMaximumLevel { get; set; }
        public double UserCodeWarningLevel { get; set; }
        public uint Lcid { get; set; }
        public int TimeZoneId { get; set; }
    }
}
