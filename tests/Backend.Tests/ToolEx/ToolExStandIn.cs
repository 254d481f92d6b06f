using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Backend.Tests.Programs;
using Newtonsoft.Json.Linq;

namespace Backend.Tests.ToolEx
{
    /// <summary>
    /// Runs the ToolEx program on its own copy of the sample stand-in tenant (tenant.json and the stand-in modules) and
    /// parses the result XML it prints.
    /// </summary>
    public sealed class ToolExStandIn : IDisposable
    {
        public const string Admin = "admin@contoso.onmicrosoft.com";
        /// <summary>
        /// The tool path is resolved once for the whole test process.
        /// </summary>
        private static readonly string Tool = ProgramRunner.Beside("Pellara.Office365.Exchange.DataProtect.ToolEx.exe");

        public ToolExStandIn()
        {
            // A new temp folder per instance, so tests can change the tenant and modules without
            // touching the checkout.
            Root = ProgramRunner.NewTempFolder();
            string source = Path.Combine(StandInFolders.RepoFolder(), "stubs", "standin");
            File.Copy(Path.Combine(source, "tenant.json"), TenantFile);
            File.Copy(Path.Combine(source, "sample-app.pfx"), CertificateFile);
            // Only these three modules are copied. ModulesWithout builds its folder from this set.
            foreach (string module in new[] { "AzureAD", "ExchangeOnlineManagement", "PowerShellGet" })
            {
                StandInFolders.CopyFolder(Path.Combine(source, "modules", module), Path.Combine(Root, "modules", module));
            }
        }

        public string Root { get; }

        public string TenantFile => Path.Combine(Root, "tenant.json");

        /// <summary>The sample application's certificate with its key (password SignInServiceProcess.CertificatePassword).</summary>
        public string CertificateFile => Path.Combine(Root, "sample-app.pfx");

        public JObject Tenant
        {
            // Every get re-reads the file and returns a new object, so edits take effect only
            // through set.
            get { return JObject.Parse(File.ReadAllText(TenantFile)); }
            set { File.WriteAllText(TenantFile, value.ToString()); }
        }

        /// <summary>
        /// Runs the tool with -JobType:jobType and the arguments (the stand-in's https_proxy of this process goes with it);
        /// the modules folder can be replaced.
        /// </summary>
        public int Run(string jobType, string arguments, out XElement result, string modulesFolder = null)
        {
            // These variables point the tool at this instance's tenant file and modules folder.
            var environment = new Dictionary<string, string>
            {
                { "O365_STANDIN_ROOT", Root },
                { "O365_STANDIN_MODULES", modulesFolder ?? Path.Combine(Root, "modules") },
            };
            int exitCode = ProgramRunner.Run(Tool, "-JobType:" + jobType + " " + arguments, out string output, environment);
            // XElement.Parse throws if the tool printed anything other than one XML element,
            // including nothing at all.
            result = XElement.Parse(output);
            return exitCode;
        }

        /// <summary>A modules folder without the module named.</summary>
        public string ModulesWithout(string module)
        {
            // The folder lies under Root, so Dispose removes it. Asking twice for the same module
            // throws, because File.Copy does not overwrite.
            string folder = Path.Combine(Root, "without-" + module);
            foreach (string dir in Directory.GetDirectories(Path.Combine(Root, "modules")).Where(d => Path.GetFileName(d) != module))
            {
                StandInFolders.CopyFolder(dir, Path.Combine(folder, Path.GetFileName(dir)));
            }
            return folder;
        }

        /// <summary>The certificates of the user's My store with this thumbprint (they are removed when remove is set).</summary>
        public static X509Certificate2Collection FindInStore(string thumbprint, bool remove = false)
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                // validOnly is false, so expired or untrusted certificates are found as well.
                // ReadWrite is needed for the removal.
                X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                // The returned collection still lists the certificates that were removed.
                if (remove) store.RemoveRange(found);
                return found;
            }
            finally
            {
                store.Close();
            }
        }

        public void Dispose()
        {
            // A delete that fails with IOException leaves the folder behind instead of failing the
            // test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
