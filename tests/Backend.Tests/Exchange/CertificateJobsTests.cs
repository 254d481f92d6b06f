using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Backend.Tests.SignIn;
using Newtonsoft.Json.Linq;
using Pellara.Office365.Exchange.Data.Mail;
using Pellara.Office365.Exchange.EwsApi.Impl.Common;
using Pellara.Office365.Exchange.EwsApi.Interface;
using Pellara.Office365.Exchange.Util.Setting;
using Xunit;

namespace Backend.Tests.Exchange
{
    // The jobs of part 003 that sign the application in with its certificate: Graph through MSAL and Azure.Identity
    // (CreateConnection and what calls it, the API permissions of EwsServiceExtension), and the certificate sign-in of
    // the Exchange Online module, all through the sign-in stand-in.
    [Collection("Office365")]
    public class CertificateJobsTests : IDisposable
    {
        private const string TenantId = "b7f5c3d2-0000-4000-8000-000000000001";
        private const string Admin = Office365StandIn.Admin;
        private const string AppId = SignInServiceProcess.AppId;
        private const string Password = SignInServiceProcess.CertificatePassword;
        private readonly Office365StandIn standIn;
        private readonly SignInServiceProcess signIn;
        private readonly string oldTenant = CloudConfig.Instance.TenantName;

        public CertificateJobsTests(Office365StandIn standIn)
        {
            this.standIn = standIn;
            signIn = new SignInServiceProcess(standIn.Root);
        }

        private string Certificate => signIn.CertificateData;

        public void Dispose()
        {
            CloudConfig.Instance.TenantName = oldTenant;
            signIn.Dispose();
        }

        [Fact]
        public void GraphGivesTheTenantItsGroupsAndMembersAndRestoresADeletedGroup()
        {
            const string deletedId = "0c7e4a91-58d2-4f3b-8e64-0000000000c9";
            ChangeTenant(t => ((JArray)t["groups"]).Add(new JObject
            {
                ["id"] = deletedId, ["displayName"] = "Old Sales", ["groupTypes"] = new JArray("Unified"), ["securityEnabled"] = false,
                ["mailEnabled"] = true, ["mail"] = "oldsales@contoso.com", ["members"] = new JArray(), ["deleted"] = true,
            }));

            Assert.Equal(TenantId, EwsServiceExtension.GetTenantName(Admin, AppId, Certificate, Password));

            CloudConfig.Instance.TenantName = TenantId;
            AzureGroupExtension.Open(Admin, AppId, signIn.CertificateFile, Password);
            try
            {
                Assert.Equal("https://contoso-admin.sharepoint.com", AzureGroupExtension.GetAzureAdDomainWithGraph());
                Assert.Equal("0c7e4a91-58d2-4f3b-8e64-0000000000b2", AzureGroupExtension.GetGroupIdByNameWithGraph("Engineering"));
                Assert.Equal(new[] { Admin, "alice@contoso.onmicrosoft.com", "carol@contoso.onmicrosoft.com" }, AzureGroupExtension.GetSharepointUserListFromGraphApi().OrderBy(u => u).ToArray());
                Assert.Equal(string.Empty, AzureGroupExtension.GetGroupIdByNameWithGraph("No Such Group"));

                List<Mailbox> groups = AzureGroupExtension.GetAllGroupsFromGraph();
                Assert.Contains("Sales", groups.Select(g => g.DisplayName));
                Assert.DoesNotContain("Old Sales", groups.Select(g => g.DisplayName));
                List<string> others;
                List<Mailbox> members = AzureGroupExtension.GetAllMembersFromGroupsSingleThreadFromGraph(new List<string> { "product team", "info@contoso.com" }, out others);
                Assert.Equal(new[] { "Alice Wood", "Bob Kelly", "Dave Hill" }, members.Select(m => m.DisplayName).OrderBy(n => n).ToArray());
                Assert.Equal(new[] { "info@contoso.com" }, others.ToArray());

                Assert.Equal("Pellara Backup", AzureGroupExtension.GetServicePrincipalByAppId(AppId).DisplayName);
                Assert.Contains(AzureGroupExtension.GetAllServicePrincipalList(), p => p.DisplayName == "Office 365 SharePoint Online" && p.AppRoles.Any(r => r.Value == "Sites.FullControl.All"));

                AzureGroupExtension.RestoreGroupByIdWithGraph(deletedId);
                for (int i = 0; i < 50 && (bool)Group(deletedId)["deleted"]; i++) System.Threading.Thread.Sleep(100);
                Assert.False((bool)Group(deletedId)["deleted"]);
            }
            finally
            {
                AzureGroupExtension.Close();
            }
        }

        [Fact]
        public void ApiPermissionsAreCheckedThenAssignedThroughGraph()
        {
            ChangeTenant(t => App(t)["consentGranted"] = false);
            try
            {
                // as ToolEx's ConfigureApiPermissions joins them: the tenant first, then the checks and assignments
                CloudConfig.Instance.TenantName = EwsServiceExtension.GetTenantName(Admin, AppId, Certificate, Password);
                string thumbprint = (string)App(standIn.Tenant)["certificates"][0]["thumbprint"];
                Assert.Equal(-1, EwsServiceExtension.CheckApiPermissionsForOffice365(Admin, AppId, Certificate, Password, thumbprint, 1));

                EwsServiceExtension.AddApiPermissionsForOffice365(Admin, AppId, Certificate, Password, thumbprint, 1);

                Assert.Equal(0, EwsServiceExtension.CheckApiPermissionsForOffice365(Admin, AppId, Certificate, Password, thumbprint, 1));
                Assert.Equal(0, EwsServiceExtension.CheckApiPermissionsForOffice365(Admin, AppId, Certificate, Password, thumbprint, 0));
                var granted = App(standIn.Tenant)["servicePrincipal"]["appRoleAssignments"].Select(a => (string)a["appRoleId"]).ToList();
                Assert.Contains("678536fe-1083-478a-9c59-b99265e6b0d3", granted); // SharePoint Sites.FullControl.All
                Assert.Contains("dc890d15-9560-4a4c-9b7f-a736ec74ec40", granted); // Exchange full_access_as_app
                Assert.Contains("a82116e5-55eb-4c41-a434-62fe8a61c773", granted); // Graph Sites.FullControl.All
            }
            finally
            {
                ChangeTenant(t =>
                {
                    App(t)["consentGranted"] = true;
                    App(t)["servicePrincipal"]["appRoleAssignments"] = new JArray();
                });
            }
        }

        [Fact]
        public void ApiPermissionsAreAssignedWhenTheFirstIsThereAlready()
        {
            ChangeTenant(t =>
            {
                App(t)["consentGranted"] = false;
                App(t)["servicePrincipal"]["appRoleAssignments"] = new JArray(new JObject
                {
                    ["id"] = Guid.NewGuid().ToString(), ["appRoleId"] = "678536fe-1083-478a-9c59-b99265e6b0d3", // SharePoint Sites.FullControl.All
                    ["resourceId"] = "5e8f2a17-4c3b-4d6e-9f10-0000000000e2", ["createdDateTime"] = DateTime.UtcNow.ToString("o"),
                });
            });
            try
            {
                CloudConfig.Instance.TenantName = EwsServiceExtension.GetTenantName(Admin, AppId, Certificate, Password);
                string thumbprint = (string)App(standIn.Tenant)["certificates"][0]["thumbprint"];
                EwsServiceExtension.AddApiPermissionsForOffice365(Admin, AppId, Certificate, Password, thumbprint, 1);

                var granted = App(standIn.Tenant)["servicePrincipal"]["appRoleAssignments"].Select(a => (string)a["appRoleId"]).ToList();
                Assert.Contains("741f803b-c850-494e-b5df-cde7c675a1ca", granted); // SharePoint User.ReadWrite.All
            }
            finally
            {
                ChangeTenant(t =>
                {
                    App(t)["consentGranted"] = true;
                    App(t)["servicePrincipal"]["appRoleAssignments"] = new JArray();
                });
            }
        }

        [Fact]
        public void ExchangeAccessRolesAreCheckedAndAddedWithTheExchangeOnlineCertificateSignIn()
        {
            EwsServiceExtension.CheckOffice365Prerequisites(false, true);
            CloudConfig.Instance.TenantName = EwsServiceExtension.GetTenantName(Admin, AppId, Certificate, Password);

            Assert.False(EwsServiceExtension.CheckExchangeAccessRoles(Admin, AppId, Certificate, Password));
            Assert.Equal(0, EwsServiceExtension.AddExchangeAccessRoles(Admin, AppId, Certificate, Password));
            Assert.True(EwsServiceExtension.CheckExchangeAccessRoles(Admin, AppId, Certificate, Password));
            Assert.Contains(standIn.Tenant["roleAssignments"], a => (string)a["name"] == "impersonationAssignment_admin" && (string)a["role"] == "ApplicationImpersonation");
        }

        [Fact]
        public void AnUnknownApplicationAnUnregisteredCertificateAndAWrongPasswordAreRefused()
        {
            var unknown = Assert.ThrowsAny<Exception>(() => EwsServiceExtension.CheckExchangeAccessRoles(Admin, "00000000-1111-2222-3333-444444444444", Certificate, Password));
            Assert.Contains("AADSTS700016", unknown.Message);
            Assert.Equal(string.Empty, EwsServiceExtension.GetTenantName(Admin, "00000000-1111-2222-3333-444444444444", Certificate, Password));

            Assert.ThrowsAny<Exception>(() => EwsServiceExtension.CheckApiPermissionsForOffice365(Admin, AppId, Certificate, "not-the-password", null, 1));

            JToken certificates = App(standIn.Tenant)["certificates"];
            ChangeTenant(t => App(t)["certificates"] = new JArray());
            try
            {
                var unregistered = Assert.ThrowsAny<Exception>(() => EwsServiceExtension.CheckExchangeAccessRoles(Admin, AppId, Certificate, Password));
                Assert.Contains("AADSTS700027", unregistered.Message);
            }
            finally
            {
                ChangeTenant(t => App(t)["certificates"] = certificates);
            }
        }

        private JToken Group(string id)
        {
            return standIn.Tenant["groups"].Single(g => (string)g["id"] == id);
        }

        private static JToken App(JObject tenant)
        {
            return tenant["applications"].Single(a => (string)a["appId"] == AppId);
        }

        private void ChangeTenant(Action<JObject> change)
        {
            JObject tenant = standIn.Tenant;
            change(tenant);
            File.WriteAllText(standIn.TenantFile, tenant.ToString());
        }
    }
}
