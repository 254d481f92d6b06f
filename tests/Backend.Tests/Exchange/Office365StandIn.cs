using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests.Exchange
{
    /// <summary>The Exchange Online and Azure AD tests run alone: they point the process's O365_STANDIN_* variables at their own copy.</summary>
    [CollectionDefinition("Office365", DisableParallelization = true)]
    public class Office365Collection : ICollectionFixture<Office365StandIn>
    {
    }

    /// <summary>
    /// A copy of the stand-in tenant (stubs/standin: tenant.json, the AzureAD, ExchangeOnlineManagement and PowerShellGet
    /// modules, the SharePoint sites) in a temp folder, shared by the tests. The copy adds an administrator whose user
    /// principal name is on the tenant's custom domain (so that the tenant name is told apart from it) and a deleted
    /// group that one test restores.
    /// </summary>
    public sealed class Office365StandIn : IDisposable
    {
        public const string Admin = "admin@contoso.onmicrosoft.com";
        public const string AdminPassword = "Passw0rd!";
        public const string CustomDomainAdmin = "erin@contoso.com";
        public const string CustomDomainAdminPassword = "Erin#2024";
        public const string DeletedGroupId = "0c7e4a91-58d2-4f3b-8e64-0000000000b9";
        private static readonly string[] Modules = { "AzureAD", "ExchangeOnlineManagement", "PowerShellGet" };
        /// <summary>
        /// The earlier values are kept so that Dispose can put them back; a null value removes the
        /// variable again.
        /// </summary>
        private readonly string oldRoot = Environment.GetEnvironmentVariable("O365_STANDIN_ROOT");
        private readonly string oldModules = Environment.GetEnvironmentVariable("O365_STANDIN_MODULES");

        public Office365StandIn()
        {
            // A unique folder per fixture, because the tests write to their copy of tenant.json.
            Root = Path.Combine(Path.GetTempPath(), "office365-tests-" + Guid.NewGuid().ToString("N"));
            string source = Path.Combine(StandInFolders.RepoFolder(), "stubs", "standin");
            StandInFolders.CopyFolder(Path.Combine(source, "sharepoint"), Path.Combine(Root, "sharepoint"));
            foreach (string module in Modules)
            {
                StandInFolders.CopyFolder(Path.Combine(source, "modules", module), Path.Combine(ModulesFolder, module));
            }
            // The source tenant.json is only read; the added user and group go into the copy.
            JObject tenant = JObject.Parse(File.ReadAllText(Path.Combine(source, "tenant.json")));
            ((JArray)tenant["users"]).Add(new JObject
            {
                ["id"] = "6a1d0f52-3c4e-4b7a-9d21-0000000000a9", ["userPrincipalName"] = CustomDomainAdmin, ["displayName"] = "Erin Admin",
                ["mail"] = CustomDomainAdmin, ["password"] = CustomDomainAdminPassword, ["isAdmin"] = true, ["licenses"] = new JArray(), ["enabled"] = true,
            });
            ((JArray)tenant["groups"]).Add(new JObject
            {
                ["id"] = DeletedGroupId, ["displayName"] = "Old Project", ["mail"] = null, ["groupTypes"] = new JArray(),
                ["securityEnabled"] = true, ["mailEnabled"] = false, ["members"] = new JArray("6a1d0f52-3c4e-4b7a-9d21-0000000000a3"), ["deleted"] = true,
            });
            File.WriteAllText(TenantFile, tenant.ToString());
            // The variables are set only after the copy is complete, so nothing sees a half-built
            // tenant.
            Environment.SetEnvironmentVariable("O365_STANDIN_ROOT", Root);
            Environment.SetEnvironmentVariable("O365_STANDIN_MODULES", ModulesFolder);
        }

        public string Root { get; }

        public string ModulesFolder => Path.Combine(Root, "modules");

        public string TenantFile => Path.Combine(Root, "tenant.json");

        /// <summary>
        /// The file is parsed again on each read, so changes written by the code under test show
        /// up.
        /// </summary>
        public JObject Tenant => JObject.Parse(File.ReadAllText(TenantFile));

        /// <summary>A module folder holding the stand-in modules but the one named (as if it were not installed).</summary>
        public string ModulesWithout(string module)
        {
            // The folder is built once per module name; later calls reuse it without copying
            // again.
            string folder = Path.Combine(Root, "without-" + module);
            if (!Directory.Exists(folder))
            {
                foreach (string name in Modules.Where(m => m != module))
                {
                    StandInFolders.CopyFolder(Path.Combine(ModulesFolder, name), Path.Combine(folder, name));
                }
            }
            return folder;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("O365_STANDIN_ROOT", oldRoot);
            Environment.SetEnvironmentVariable("O365_STANDIN_MODULES", oldModules);
            // An IOException is ignored so that a file still in use does not fail the run; the
            // temp folder may then remain.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
