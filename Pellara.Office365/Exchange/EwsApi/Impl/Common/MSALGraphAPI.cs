/*
 * Wraps Microsoft Graph directory queries that run on a GraphServiceClient the caller has already
 * built. They cover domains, groups and their members, restoring deleted items, the organization,
 * subscribed SKUs, per-user licenses and service principals. Most methods block on the SDK task
 * with .Result and follow NextPageRequest until it is null, so every page is gathered into one
 * list before a result is picked or counted. The class keeps no state, so the methods can be
 * called in any order. Each method catches every exception, reports its stack trace, and falls
 * back to an empty string, zero, null, false or whatever it had collected so far.
 */
using System;
using System.Collections.Generic;
using Pellara.Office365.Log;
using Pellara.Office365.Exchange.Util.Setting;
using Microsoft.Graph;
using Azure.Identity;
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.EwsApi;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Threading.Tasks;

namespace Pellara.Office365.Exchange.EwsApi.Impl.Common
{
    class MSALGraphAPI
    {
        /// <summary>
        /// Returns the Id of the first domain whose IsInitial flag is true; for a Graph domain that
        /// Id is the domain name. Comparing with true also skips domains where the flag is null.
        /// Returns an empty string when no domain is flagged or the request fails.
        /// </summary>
        public string GetDomainName(GraphServiceClient graphClient)
        {
            try
            {
                // .Result blocks until the request completes and wraps any failure in an
                // AggregateException, which the catch below still handles.
                var domains = graphClient.Domains

               .Request()

               .GetAsync().Result;

                var allDomains = new List<Domain>();

                allDomains.AddRange(domains);

                // NextPageRequest is null on the last page. Each pass fetches the following page
                // and appends it, so allDomains holds every domain before the search starts.
                while (domains.NextPageRequest != null)

                {

                    domains = domains.NextPageRequest.GetAsync().Result;

                    allDomains.AddRange(domains);

                }



                foreach (var domain in allDomains)

                {

                    if (domain.IsInitial == true)

                    {

                        return domain.Id;

                    }

                }
            }
            catch (Exception e)
            {
                // Only the stack trace fills the {0} slot; the exception message itself is not
                // written.
                LogFactory.LogInstance.WriteLog(LogLevel.Error, "Failed to get the original domain name {0}", e.StackTrace.ToString());
            }

            return "";
        }

        /// <summary>
        /// Counts a group's members by pulling every page of the Members collection and counting
        /// the gathered objects, so nested groups and other directory objects listed there count
        /// too. Returns 0 both for an empty group and when any page request throws, for example on
        /// an unknown groupObjectID.
        /// </summary>
        public int GetGroupMembersCount(GraphServiceClient graphClient, string groupObjectID)
        {           
            try
            {
                var members = graphClient.Groups[groupObjectID].Members
                .Request()
               .GetAsync().Result;

                var allmembers = new List<DirectoryObject>();

                allmembers.AddRange(members);

                while (members.NextPageRequest != null)

                {

                    members = members.NextPageRequest.GetAsync().Result;

                    allmembers.AddRange(members);

                }

                return allmembers.Count();
            }
            catch (Exception e)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Error, "Failed to get the number of members in the group {0}", e.StackTrace.ToString());
            }

            return 0;
        }


        /// <summary>
        /// Looks up a group by exact display name through an OData filter and returns the Id of the
        /// first group in the result. When several groups share the name, the order Graph returns
        /// decides which one wins. An empty string means no match or a failed request.
        /// </summary>
        public string GetGroupIdByName(GraphServiceClient graphClient, string groupName)
        {
           
            try
            {
                // Single quotes in the name are doubled, which is the OData escape for a quote
                // inside a string literal, so O'Neil becomes 'O''Neil' in the filter. A null
                // groupName produces the filter displayName eq ''.
                var groups = graphClient.Groups

               .Request().Filter("displayName eq '" + groupName?.Replace("'", "''") + "'")

               .GetAsync().Result;


                var allGroups = new List<Group>();



                allGroups.AddRange(groups);

                while (groups.NextPageRequest != null)

                {

                    groups = groups.NextPageRequest.GetAsync().Result;

                    allGroups.AddRange(groups);

                }


                // The loop returns on its first element and only runs at all when the filter
                // matched something.
                foreach (var group in allGroups)
                {

                    return group.Id;
                }
            }
            catch (Exception e)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Error, "Failed to get the Group ID by groupName {0}", e.StackTrace.ToString());
            }
            return "";
        }

        /// <summary>
        /// Asynchronously restores a soft-deleted directory object by id through DeletedItems
        /// Restore. Unlike RestoreDeletedGroupifExists it does not check that the item exists
        /// first, and it tells the caller nothing about success, since failures are only logged.
        /// </summary>
        public async Task RestoreDeletedGroup(GraphServiceClient graphClient, string groupObjectID)
        {           
            try
            {
                var restoregroupResponse = graphClient.Directory.DeletedItems[groupObjectID].Restore()

                                          .Request().PostAsync();
                // Awaiting here, inside the try, makes a failed restore surface as an exception
                // that the catch below logs instead of passing it to the caller.
                await restoregroupResponse;
            }
            catch (Exception e)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Error, "Failed to get the RestoreDeletedGroup {0}", e.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Returns the Id of the first organization object, which Graph uses as the tenant id.
        /// Returns an empty string on failure or when no organization comes back.
        /// </summary>
        public string GetTenantID(GraphServiceClient graphClient)
        {
            try
            {
                var tenants = graphClient.Organization
              .Request()
              .GetAsync().Result;

                var allOrganizations = new List<Organization>();



                allOrganizations.AddRange(tenants);

                while (tenants.NextPageRequest != null)

                {

                    tenants = tenants.NextPageRequest.GetAsync().Result;

                    allOrganizations.AddRange(tenants);

                }



                foreach (var tenant in allOrganizations)

                {

                    return tenant.Id;

                }
            }
            catch (Exception e)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Error, "Failed to get the tenant name {0}", e.StackTrace.ToString());
            }

            return "";
        }

        /// <summary>
        /// Works in two steps: it first fetches the deleted item to confirm it is among the deleted
        /// items, then posts a restore and waits for it. Returns true only when the restore call
        /// completed without throwing.
        /// </summary>
        public bool RestoreDeletedGroupifExists(GraphServiceClient graphClient, string groupObjectID)
        {
            var isRestored = false;
            var isExists = false;
            try
            {
                // An id that is not among the deleted items makes this request fail. The catch
                // then leaves isExists false, and the restore step is skipped.
                DirectoryObject getgroupdetailsResponce = graphClient.Directory.DeletedItems[groupObjectID].Request().GetAsync().Result;
                if (getgroupdetailsResponce != null)
                {
                    isExists = true;
                }
            }
            catch (Exception e)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Error, "Exception occurred while fetching the deleted list items {0}", e.StackTrace.ToString());
            }
            if (isExists)

            {

                try

                {
                    Task tr = graphClient.Directory.DeletedItems[groupObjectID].Restore().Request().PostAsync();
                    // Wait blocks until the restore finishes and rethrows a failure as an
                    // AggregateException, so isRestored is set only after a completed restore.
                    tr.Wait();
                    isRestored = true;
                }

                catch (Exception e)

                {
                    LogFactory.LogInstance.WriteLog(LogLevel.Error, "Exception occurred while restoring the deleted group item  {0}", e.StackTrace.ToString());

                }

            }

            return isRestored;
        }

        /// <summary>
        /// Builds O365SubscriptionInfo from every subscribed SKU in the tenant. Each SKU's Id and
        /// part number go into subscriptionList. The Id of any SKU that has a service plan whose
        /// name contains featureName goes into subscriptionFeatureFromPlanList.
        /// </summary>
        public O365SubscriptionInfo GetSubscriptionList(GraphServiceClient graphClient, string featureName)
        {

            var subscriptionInfoObj = new O365SubscriptionInfo();
            var subscriptionsList = new List<O365Subscription>();

            // A HashSet holds each SKU Id at most once in the feature set.
            var enabledSubscriptionsList = new HashSet<string>();

            try
            {
                var subscribedSkus = graphClient.SubscribedSkus

                .Request()

                .GetAsync().Result;


                var allSubscribedSkus = new List<SubscribedSku>();



                allSubscribedSkus.AddRange(subscribedSkus);

                while (subscribedSkus.NextPageRequest != null)

                {

                    subscribedSkus = subscribedSkus.NextPageRequest.GetAsync().Result;

                    allSubscribedSkus.AddRange(subscribedSkus);

                }


                foreach (var subSku in allSubscribedSkus)
                {
                    var subscriptionObj = new O365Subscription();

                    subscriptionObj.ObjectId = subSku.Id;
                    
                    subscriptionObj.SkuPartNumber = subSku.SkuPartNumber;

                    subscriptionsList.Add(subscriptionObj);

                    bool featureFound = false;

                    // Contains is a case-sensitive substring test, so featureName ABC matches plan
                    // names ABC_PLAN and XABC but not abc. The break stops after the first
                    // matching plan, because one match is enough to mark the SKU.
                    foreach (var skuPlan in subSku.ServicePlans)
                    {
                        if (skuPlan.ServicePlanName.Contains(featureName))
                        {
                            featureFound = true;
                            break;
                        }
                    }
                    if (featureFound)
                    {

                        enabledSubscriptionsList.Add(subSku.Id);

                    }
                }
            }
            catch (Exception e)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Error, "Exception occurred while fetching the subscriptionSkus {0}", e.StackTrace.ToString());

            }
            // These assignments come after the catch, so a failure part-way through still returns
            // the SKUs processed before it rather than null lists.
            subscriptionInfoObj.subscriptionList = subscriptionsList;
            subscriptionInfoObj.subscriptionFeatureFromPlanList = enabledSubscriptionsList;
            return subscriptionInfoObj;
        }



        /// <summary>
        /// Maps each user's UserPrincipalName to the SkuId strings from that user's license
        /// details. After paging through all users it makes one more paged request per user, so the
        /// number of requests grows with the number of users.
        /// </summary>
        public Dictionary<string, List<string>> GetUsersListwithSkus(GraphServiceClient graphClient)
        {
            Dictionary<string, List<string>> userList = new Dictionary<string, List<string>>();
            try
            {
                var users = graphClient.Users

               .Request()
               .GetAsync().Result;

                var allUsers = new List<User>();

                allUsers.AddRange(users);

                while (users.NextPageRequest != null)
                {
                    users = users.NextPageRequest.GetAsync().Result;

                    allUsers.AddRange(users);
                }


                foreach (var u in allUsers)
                {
                    List<String> skusToEnable = new List<String>();
                    var licenseDetails = graphClient.Users[u.Id].LicenseDetails

                                        .Request().GetAsync().Result;

                    var licenseDetailsList = new List<LicenseDetails>();



                    licenseDetailsList.AddRange(licenseDetails);



                    while (licenseDetails.NextPageRequest != null)

                    {

                        licenseDetails = licenseDetails.NextPageRequest.GetAsync().Result;

                        licenseDetailsList.AddRange(licenseDetails);

                    }




                    foreach (var license in licenseDetailsList)

                    {

                        skusToEnable.Add(license.SkuId.ToString());

                    }
                    // Dictionary.Add throws on a null key or on a key already present, such as a
                    // repeated principal name. Like any other failure, that ends the whole loop in
                    // the catch, and users not yet reached are missing from the returned map.
                    userList.Add(u.UserPrincipalName, skusToEnable);
                }
            }
            catch (Exception e)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Error, "Exception occurred while fetching the Userslist {0}", e.StackTrace.ToString());
            }

            return userList;
        }


        /// <summary>
        /// Finds the service principal for an application id through an OData filter, doubling
        /// single quotes as GetGroupIdByName does. Returns the first principal gathered, or null
        /// when none matches or the request fails.
        /// </summary>
        public ServicePrincipal GetServicPrincipalByID(GraphServiceClient graphClient, string appID)
        {
            var servicePrincipalsList = new List<ServicePrincipal>();
            try
            {
                var servicePrincipals = graphClient.ServicePrincipals
                                    .Request().Filter("appId eq '" + appID?.Replace("'", "''") + "'")
                                    .GetAsync().Result;
                servicePrincipalsList.AddRange(servicePrincipals);

                int count = 0;

                // Keeps fetching while NextPageRequest is set and breaks on the last page, so
                // every matching principal is collected before the first is returned.
                while (true)

                {
                    count++;
                    if (servicePrincipals.NextPageRequest != null)
                    {
                        servicePrincipals = servicePrincipals.NextPageRequest.GetAsync().Result;

                        servicePrincipalsList.AddRange(servicePrincipals);
                    }
                    else
                    {
                        break;
                    }
                }
                foreach (var sp in servicePrincipalsList)
                {
                    return sp;
                }
            }
            catch (Exception e)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Error, "Exception occurred while fetching the GetServicPrincipalByID {0}", e.StackTrace.ToString());
            }
            return null;
        }

        /// <summary>
        /// Collects every service principal in the tenant across all pages. If a page fails, the
        /// principals from earlier pages are still returned.
        /// </summary>
        public List<ServicePrincipal> GetServicPrincipal(GraphServiceClient graphClient)
        {
            var servicePrincipalsList = new List<ServicePrincipal>();
            try
            {
                var servicePrincipals = graphClient.ServicePrincipals
                                    .Request()
                                    .GetAsync().Result;
                servicePrincipalsList.AddRange(servicePrincipals);

                int count = 0;

                while (true)

                {
                    count++;
                    if (servicePrincipals.NextPageRequest != null)
                    {
                        servicePrincipals = servicePrincipals.NextPageRequest.GetAsync().Result;

                        servicePrincipalsList.AddRange(servicePrincipals);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Error, "Exception occurred while fetching the ServicePrincipalList {0}", e.StackTrace.ToString());
            }
            return servicePrincipalsList;
        }

        /// <summary>
        /// Returns the groups that are direct members of groupId, gathered across all member pages.
        /// OfType&lt;Group&gt; drops any member that is not a Group, such as a user, from each
        /// page.
        /// </summary>
        public List<Group> GetAllGroupsInsideGroup(GraphServiceClient graphClient, string groupId)
        {
            var allGroupsInsideGroup = new List<Group>();


            try
            {
                var members = graphClient.Groups[groupId].Members

               .Request()

               .GetAsync().Result;



                allGroupsInsideGroup.AddRange(members.CurrentPage.OfType<Group>());

                int count = 0;

                while (true)

                {
                    count++;

                    if (members.NextPageRequest != null)
                    {
                        members = members.NextPageRequest.GetAsync().Result;

                        allGroupsInsideGroup.AddRange(members.CurrentPage.OfType<Group>());

                    }

                    else
                    {
                        break;
                    }
                }




            }
            catch (Exception e)
            {
                // Failures here are written to the console with the stack trace rather than to
                // LogFactory, and the groups found before the failure are still returned.
                System.Console.WriteLine("Get all groups Failed {0}", e.StackTrace);

            }



            return allGroupsInsideGroup;
        }
    }
}
