using CTraceLog;
using MonadMgrDlls;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Backend.Tests.MonadMgr
{
    /// <summary>The MonadMgr tests run alone: they point the process's O365_STANDIN_* variables at their own copy.</summary>
    [CollectionDefinition("MonadMgr", DisableParallelization = true)]
    public class MonadMgrCollection : ICollectionFixture<ExchangeStandIn>
    {
    }

    /// <summary>
    /// A copy of the stand-in on-premises Exchange (stubs/standin: exchange-onprem.json and the two snap-in modules)
    /// in a temp folder, and one MWInvoke initialized for Exchange 2007 and one for Exchange 2010, shared by the tests.
    /// </summary>
    public sealed class ExchangeStandIn : IDisposable
    {
        public const string Admin = "Microsoft.Exchange.Management.PowerShell.Admin";
        public const string E2010 = "Microsoft.Exchange.Management.PowerShell.E2010";
        /// <summary>
        /// These are read when the fixture is built, before the constructor points the variables at
        /// the copy; Dispose puts them back.
        /// </summary>
        private readonly string oldRoot = Environment.GetEnvironmentVariable("O365_STANDIN_ROOT");
        private readonly string oldModules = Environment.GetEnvironmentVariable("O365_STANDIN_MODULES");

        public ExchangeStandIn()
        {
            Root = Path.Combine(Path.GetTempPath(), "monadmgr-tests-" + Guid.NewGuid().ToString("N"));
            string source = Path.Combine(RepoFolder(), "stubs", "standin");
            // Only these files are copied: the on-premises state and one .psm1 per snap-in, each
            // in a folder of its own name.
            foreach (string file in new[] { "exchange-onprem.json", "modules/ExchangeOnPrem.ps1", "modules/" + Admin + "/" + Admin + ".psm1", "modules/" + E2010 + "/" + E2010 + ".psm1" })
            {
                string target = Path.Combine(Root, file);
                // File.Copy does not create folders, so each target's folder is made first.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(Path.Combine(source, file), target);
            }
            Environment.SetEnvironmentVariable("O365_STANDIN_ROOT", Root);
            Environment.SetEnvironmentVariable("O365_STANDIN_MODULES", Modules);
            // Init runs after the variables point at the copy. Its results are kept for the tests
            // to check, so a failing Init does not stop the fixture.
            Init2007 = Exchange2007.Init((int)eApplicationVersion.EAV_EXCHANGE_2K7, TraceLog.LEVEL_DEBUG);
            Init2010 = Exchange2010.Init((int)eApplicationVersion.EAV_EXCHANGE_E14, TraceLog.LEVEL_DEBUG);
        }

        public string Root { get; }

        public string Modules => Path.Combine(Root, "modules");

        /// <summary>
        /// Property initializers run before the constructor body, so both instances exist when Init
        /// is called.
        /// </summary>
        public MWInvoke Exchange2007 { get; } = new MWInvoke();

        public MWInvoke Exchange2010 { get; } = new MWInvoke();

        public int Init2007 { get; }

        public int Init2010 { get; }

        public string StateFile => Path.Combine(Root, "exchange-onprem.json");

        /// <summary>
        /// This is read from disk on each access, so it shows what the cmdlets last wrote. SetState
        /// rewrites the whole file.
        /// </summary>
        public JObject State => JObject.Parse(File.ReadAllText(StateFile));

        /// <summary>
        /// Single throws when no user, or more than one, has the name.
        /// </summary>
        public JObject User(string name) => State["users"].Cast<JObject>().Single(u => (string)u["name"] == name);

        public JObject Mailbox(string displayName, string database) =>
            State["mailboxes"].Cast<JObject>().Single(m => (string)m["displayName"] == displayName && (string)m["database"] == database);

        public void SetState(string name, JToken value)
        {
            JObject state = State;
            state[name] = value;
            File.WriteAllText(StateFile, state.ToString());
        }

        private static string RepoFolder()
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, "stubs", "standin", "exchange-onprem.json"))) return dir.FullName;
            }
            throw new DirectoryNotFoundException("stubs/standin not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }

        public void Dispose()
        {
            // Both instances are disposed before the variables are put back and the copy is
            // deleted.
            Exchange2007.DisPose();
            Exchange2010.DisPose();
            Environment.SetEnvironmentVariable("O365_STANDIN_ROOT", oldRoot);
            Environment.SetEnvironmentVariable("O365_STANDIN_MODULES", oldModules);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
