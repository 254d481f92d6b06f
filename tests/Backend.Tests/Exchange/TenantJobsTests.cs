using System;
using System.Collections.Generic;
using System.Linq;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Data.Mail;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.EwsApi.Impl.Common;
using Pellara.Office365.Exchange.EwsApi.Interface;
using Pellara.Office365.Exchange.Resource;
using Pellara.Office365.Exchange.Util.Setting;
using Xunit;

namespace Backend.Tests.Exchange
{
    // The tenant jobs of part 003 (EwsServiceExtension, AzureGroupExtension) against the stand-in tenant: Exchange Online
    // and Azure AD PowerShell run in the PowerShell 7 host on the stand-in modules.
    [Collection("Office365")]
    public class TenantJobsTests
    {
        private const string EngineeringId = "0c7e4a91-58d2-4f3b-8e64-0000000000b2";
        private readonly Office365StandIn standIn;

        public TenantJobsTests(Office365StandIn standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public void CheckOffice365Prerequisites_PassesWithTheModulesInstalled()
        {
            EwsServiceExtension.CheckOffice365Prerequisites();
        }

        [Theory]
        [InlineData("ExchangeOnlineManagement")]
        [InlineData("AzureAD")]
        public void CheckOffice365Prerequisites_FailsWhenARequiredModuleIsMissing(string module)
        {
            try
            {
                Environment.SetEnvironmentVariable("O365_STANDIN_MODULES", standIn.ModulesWithout(module));
                var e = Assert.Throws<Exception>(() => EwsServiceExtension.CheckOffice365Prerequisites());
                Assert.Equal(module == "AzureAD" ? Message.AzureAd_Module_Not_Installed : Message.Exchange_Online_Module_Missing, e.Message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("O365_STANDIN_MODULES", standIn.ModulesFolder);
            }
        }

        [Fact]
        public void GetTenantName_SetsTheInitialDomain_AndFallsBackToTheUserDomainWhenSignInFails()
        {
            string oldTenant = CloudConfig.Instance.TenantName;
            try
            {
                AssertTenantName();
            }
            finally
            {
                CloudConfig.Instance.TenantName = oldTenant;
            }
        }

        private static void AssertTenantName()
        {
            Assert.Equal("contoso.onmicrosoft.com", EwsServiceExtension.GetTenantName(Office365StandIn.CustomDomainAdmin, Office365StandIn.CustomDomainAdminPassword));
            Assert.Equal("contoso.onmicrosoft.com", CloudConfig.Instance.TenantName);

            Assert.Equal("contoso.com", EwsServiceExtension.GetTenantName(Office365StandIn.CustomDomainAdmin, "wrong"));
            Assert.Equal("contoso.com", CloudConfig.Instance.TenantName);
        }

        [Fact]
        public void CreateMailbox_GivesTheNewUserAPasswordOfItsOwn()
        {
            EwsServiceExtension.CreateMailbox("frank@contoso.com", Office365StandIn.Admin, Office365StandIn.AdminPassword);

            string password = (string)standIn.Tenant["users"].Single(u => (string)u["userPrincipalName"] == "frank@contoso.com")["password"];
            Assert.False(string.IsNullOrEmpty(password));
            Assert.NotEqual(Office365StandIn.AdminPassword, password);
        }

        [Fact]
        public void AzureGroupExtension_OpenGivesTheSharePointAdminUrlAndGroupIds_ThenCloses()
        {
            AzureGroupExtension.Open(Office365StandIn.Admin, Office365StandIn.AdminPassword);
            try
            {
                Assert.Equal("https://contoso-admin.sharepoint.com", AzureGroupExtension.GetAzureAdDomain());
                Assert.Equal(EngineeringId, AzureGroupExtension.GetGroupIdByName("Engineering"));
                Assert.Equal(string.Empty, AzureGroupExtension.GetGroupIdByName("No Such Group"));
            }
            finally
            {
                AzureGroupExtension.Close();
            }
            Assert.Throws<NullReferenceException>(() => AzureGroupExtension.GetAzureAdDomain());
        }

        [Fact]
        public void AzureGroupExtension_GetAllGroups_ListsTheGroupsThatAreNotDeleted()
        {
            List<Mailbox> groups = WithAzure(() => AzureGroupExtension.GetAllGroups());

            Assert.Contains("Sales", groups.Select(g => g.DisplayName));
            Assert.Contains("Engineering", groups.Select(g => g.DisplayName));
            Assert.DoesNotContain("Marketing", groups.Select(g => g.DisplayName));
            Mailbox sales = groups.Single(g => g.DisplayName == "Sales");
            Assert.Equal("0c7e4a91-58d2-4f3b-8e64-0000000000b1", sales.Id);
            Assert.Equal(Office365MailboxType.Office365Group.GetOffice365MailboxTypeStr(), sales.MailboxType);

            List<Mailbox> security = WithAzure(() => AzureGroupExtension.GetAllGroups("SECURITY"));
            Assert.Contains("Engineering", security.Select(g => g.DisplayName));
            Assert.DoesNotContain("Product Team", security.Select(g => g.DisplayName)); // mail-enabled security group
            Assert.DoesNotContain("Sales", security.Select(g => g.DisplayName));
        }

        [Fact]
        public void AzureGroupExtension_GetAllMembersFromGroupsSingleThread_ExpandsNestedGroups()
        {
            List<string> others = null;
            List<Mailbox> members = WithAzure(() => AzureGroupExtension.GetAllMembersFromGroupsSingleThread(
                new List<string> { "product team", "info@contoso.com" }, out others));

            // Product Team: Alice, and the group Engineering (Bob; Dave has no mail address and is skipped).
            Assert.Equal(new[] { "Alice Wood", "Bob Kelly" }, members.Select(m => m.DisplayName).ToArray());
            Assert.Equal(new[] { "info@contoso.com" }, others.ToArray());
        }

        [Fact]
        public void AzureGroupExtension_RestoreGroupById_BringsTheDeletedGroupBack()
        {
            WithAzure(() => { AzureGroupExtension.RestoreGroupById(Office365StandIn.DeletedGroupId); return 0; });

            Assert.False((bool)standIn.Tenant["groups"].Single(g => (string)g["id"] == Office365StandIn.DeletedGroupId)["deleted"]);
            Assert.Contains("Old Project", WithAzure(() => AzureGroupExtension.GetAllGroups()).Select(g => g.DisplayName));
            Assert.ThrowsAny<Exception>(() => WithAzure(() => { AzureGroupExtension.RestoreGroupById("0c7e4a91-58d2-4f3b-8e64-0000000000ff"); return 0; }));
        }

        [Fact]
        public void GetAllMailboxForExchange_ListsTheMailboxesPublicFoldersAndGroupMailboxes()
        {
            var adapter = EwsFactory.Instance.NewEwsAdapter();
            List<Mailbox> mailboxes = EwsServiceExtension.GetAllMailboxForExchange(Office365StandIn.Admin, Office365StandIn.AdminPassword, null, adapter, true, false, false);

            string[] addresses = mailboxes.Select(m => m.MailAddress).ToArray();
            foreach (string address in new[] { "admin@contoso.com", "alice@contoso.com", "bob@contoso.com", "info@contoso.com", "boardroom@contoso.com", "projector@contoso.com", "sales@contoso.com" })
            {
                Assert.Contains(address, addresses);
            }
            Assert.Equal(addresses.OrderBy(a => a, StringComparer.Ordinal), addresses);

            Mailbox publicFolders = mailboxes.Single(m => m.MailboxType == Office365MailboxType.Public.GetOffice365MailboxTypeStr());
            Assert.Equal("pfmailbox1@contoso.onmicrosoft.com", publicFolders.MailAddress);
            // The root public folder's entry id was turned into its EWS id, which now names that mailbox.
            string folderId = PublicFolderUtil.EntryIdOfFolderContainingAssociatedMailbox(publicFolders.MailAddress).Single();
            Assert.Equal("AAEu", folderId.Substring(0, 4));

            var excludeShared = EwsServiceExtension.GetAllMailboxForExchange(Office365StandIn.Admin, Office365StandIn.AdminPassword, new[] { "alice@contoso.com" }, adapter, false, true, false);
            Assert.Equal(new[] { "alice@contoso.com" }, excludeShared.Select(m => m.MailAddress).ToArray());
        }

        [Fact]
        public void GetGroupsAndMailboxes_ListsGroupsAndMailboxesByName_AndAWrongPasswordIsRefused()
        {
            var adapter = EwsFactory.Instance.NewEwsAdapter();
            List<Mailbox> all = EwsServiceExtension.GetGroupsAndMailboxes(Office365StandIn.Admin, Office365StandIn.AdminPassword, adapter, false, false, false);

            string[] names = all.Select(m => m.DisplayName).ToArray();
            Assert.Equal(names.OrderBy(n => n, StringComparer.Ordinal), names);
            Assert.Contains("Engineering", names);
            Assert.Contains("Alice Wood", names);
            Assert.Contains("Board Room", names);

            var refused = Assert.Throws<AccountErrorException>(() =>
                EwsServiceExtension.GetGroupsAndMailboxes(Office365StandIn.Admin, "wrong", adapter, false, false, false));
            Assert.Equal(AccountError.InvalidAdminCred, refused.AccountError);
        }

        /// <summary>AzureGroupExtension keeps its connection per thread: open, run and close on this one.</summary>
        private static T WithAzure<T>(Func<T> action)
        {
            AzureGroupExtension.Open(Office365StandIn.Admin, Office365StandIn.AdminPassword);
            try
            {
                return action();
            }
            finally
            {
                AzureGroupExtension.Close();
            }
        }
    }
}
