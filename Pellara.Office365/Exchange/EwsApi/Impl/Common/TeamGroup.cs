/*
 * Lists groups and group members from Microsoft Graph, following NextPageRequest until every page
 * has been read, with each request blocking on .Result. Unlike MSALGraphAPI, failures are written
 * to the console and then rethrown, so callers receive the exception instead of a partial list.
 */
using System;
using System.Collections.Generic;
using Pellara.Office365.Log;
using Pellara.Office365.Exchange.Util.Setting;
using Microsoft.Graph;
using Azure.Identity;
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.EwsApi;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.Linq;

namespace Pellara.Office365.Exchange.EwsApi.Impl.Common
{
    class TeamGroup
    {
        public IEnumerable<Group> GetAllGroups(GraphServiceClient graphClient)
        {

            var allGroups = new List<Group>();



            try
            {
                // Without a filter this loads every group in the tenant, one blocking request per
                // page.
                var groups = graphClient.Groups

               .Request()

               .GetAsync().Result;
                allGroups.AddRange(groups);

                int count = 0;

                while (true)

                {
                    count++;

                    if (groups.NextPageRequest != null)
                    {
                        groups = groups.NextPageRequest.GetAsync().Result;

                        allGroups.AddRange(groups);

                    }

                    else
                    {
                        break;
                    }
                }




            }
            catch (Exception e)
            {
                System.Console.WriteLine("Get all groups Failed {0}", e.StackTrace);
                // throw; rethrows the same exception with its original stack trace, so nothing
                // gathered so far is returned.
                throw;
            }

            return allGroups;


        }

        public List<User> GetAllGroupsMembers(GraphServiceClient graphClient, string groupId)
        {
            //Create a empty User List
            var allMembersInsideGroup = new List<User>();


            try
            {
                var members = graphClient.Groups[groupId].Members

               .Request()

               .GetAsync().Result;

               

                // OfType<User> keeps only user members of each page; nested groups, devices and
                // other objects are dropped without being expanded, so users reached only through
                // a nested group are not listed.
                allMembersInsideGroup.AddRange(members.CurrentPage.OfType<User>());

                int count = 0;

                while (true)

                {
                    count++;

                    if (members.NextPageRequest != null)
                    {
                        members = members.NextPageRequest.GetAsync().Result;

                        allMembersInsideGroup.AddRange(members.CurrentPage.OfType<User>());

                    }

                    else
                    {
                        break;
                    }
                }




            }
            catch (Exception e)
            {
                // Printed to the console and then rethrown, as in GetAllGroups.
                System.Console.WriteLine("Get all groups Failed {0}", e.StackTrace);
                throw;
            }



            return allMembersInsideGroup;
        }
    }
}
