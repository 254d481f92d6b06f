// Stand-in for the Microsoft Graph .NET client 4.x: the directory objects the project reads (groups, users,
// domains, the organization, subscribed SKUs and their service plans, licence details, service principals and
// their application roles), with the properties it reads, typed as the real model types them.
using System;
using System.Collections.Generic;

namespace Microsoft.Graph
{
    public class Entity
    {
        public string Id { get; set; }

        public IDictionary<string, object> AdditionalData { get; set; }
    }

    public class DirectoryObject : Entity
    {
        public DateTimeOffset? DeletedDateTime { get; set; }
    }

    public class Group : DirectoryObject
    {
        public string DisplayName { get; set; }

        public string Mail { get; set; }

        public IEnumerable<string> GroupTypes { get; set; }

        public bool? SecurityEnabled { get; set; }

        public bool? MailEnabled { get; set; }
    }

    public class User : DirectoryObject
    {
        public string DisplayName { get; set; }

        public string Mail { get; set; }

        public string UserPrincipalName { get; set; }
    }

    public class Domain : Entity
    {
        public bool? IsDefault { get; set; }

        public bool? IsInitial { get; set; }

        public bool? IsVerified { get; set; }
    }

    public class Organization : DirectoryObject
    {
        public string DisplayName { get; set; }
    }

    public class ServicePlanInfo
    {
        public Guid? ServicePlanId { get; set; }

        public string ServicePlanName { get; set; }
    }

    public class SubscribedSku : Entity
    {
        public Guid? SkuId { get; set; }

        public string SkuPartNumber { get; set; }

        public IEnumerable<ServicePlanInfo> ServicePlans { get; set; }
    }

    public class LicenseDetails : Entity
    {
        public Guid? SkuId { get; set; }

        public string SkuPartNumber { get; set; }

        public IEnumerable<ServicePlanInfo> ServicePlans { get; set; }
    }

    public class AppRole
    {
        public IEnumerable<string> AllowedMemberTypes { get; set; }

        public string Description { get; set; }

        public string DisplayName { get; set; }

        public Guid? Id { get; set; }

        public bool? IsEnabled { get; set; }

        public string Value { get; set; }
    }

    public class ServicePrincipal : DirectoryObject
    {
        public string AppId { get; set; }

        public string DisplayName { get; set; }

        public IEnumerable<AppRole> AppRoles { get; set; }
    }
}
