using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Backend.Tests.SignIn;
using Newtonsoft.Json.Linq;
using Pellara.Office365.SharePoint.Ex;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.Network.Utils.File;
using Pellara.Office365.SharePoint.Protect.Backup;
using Pellara.Office365.Util;
using SharePointCom;
using Xunit;

namespace Backend.Tests.SharePointCom
{
    /// <summary>
    /// The certificate (MFA) variants of the agent's jobs through PellaraSharePoint: the sample application signs in with
    /// its certificate through the sign-in stand-in, and each job ends as its password variant does.
    /// </summary>
    [Collection("IncrementPid")]
    public class CertificateJobsTests : SharePointComStandIn, IDisposable
    {
        private readonly SignInServiceProcess _signIn;

        public CertificateJobsTests()
        {
            // the prerequisite check of the multi-site jobs looks for the Exchange Online module
            foreach (string module in new[] { "ExchangeOnlineManagement", "PowerShellGet" })
            {
                CopyModule(module);
            }
            _signIn = new SignInServiceProcess(Root);
            // tokens are kept per process for their application and host; each test signs in anew
            SharePointContextPool.AccessTokenList = null;
        }

        private string AppId => SignInServiceProcess.AppId;

        private string Certificate => _signIn.CertificateData;

        private string CertificatePassword => SignInServiceProcess.CertificatePassword;

        public new void Dispose()
        {
            _signIn.Dispose();
            base.Dispose();
        }

        [Fact]
        public void CertificateBrowsesFindWhatThePasswordBrowsesFind()
        {
            int result;
            var byPassword = BrowseForBackup(TeamUrl, out result);
            SharePointObject root;
            Assert.Equal(0, Com.BeginBrowseForBackupMFA(TeamUrl, Admin, AppId, Certificate, CertificatePassword, out root, Environment.UserName, "", "."));
            ISharePointObjectCollection children;
            Assert.Equal(0, Com.BrowseChildrenForBackup(root.Url, out children));
            Assert.Equal("Team", root.Title);
            var generationA = new PellaraSharePoint();
            generationA.SetDbVersion(0);
            SharePointObject rootA;
            Assert.Equal(0, generationA.BeginBrowseForBackupMFA(TeamUrl, Admin, AppId, Certificate, CertificatePassword, out rootA, Environment.UserName, "", "."));
            Assert.Equal("Team", rootA.Title);
            Assert.Equal(byPassword.Keys.Where(k => k.Count(c => c == '/') == TeamUrl.Count(c => c == '/') + 1).Select(k => k.Substring(TeamUrl.Length + 1)).OrderBy(t => t),
                Items(children).Select(c => c.Title).OrderBy(t => t));

            ISharePointObjectCollection sitesByPassword, sites, autoByPassword, auto, pageByPassword, page;
            Assert.Equal(0, Com.BeginBrowseForBackupMultipleSite(Admin, AdminPassword, out sitesByPassword, "ALL"));
            Assert.Equal(0, Com.BeginBrowseForBackupMultipleSiteMFA(Admin, AppId, Certificate, CertificatePassword, out sites, "ALL", Environment.UserName, "", "."));
            Assert.Equal(Urls(sitesByPassword), Urls(sites));
            Assert.Equal(3, Items(sites).Count);

            var excluded = Collection(new[] { new SharePointObject { Url = ProjectUrl, SiteUrlType = "ALL" } });
            Assert.Equal(0, Com.AutoProtectBrowseForBackupMultipleSite(Admin, AdminPassword, "ALL", out autoByPassword, excluded));
            Assert.Equal(0, Com.AutoProtectBrowseForBackupMultipleSiteMFA(Admin, AppId, Certificate, CertificatePassword, "ALL", out auto, excluded));
            Assert.Equal(new[] { AliceUrl, TeamUrl }, Urls(auto));
            Assert.Equal(Urls(autoByPassword), Urls(auto));

            var checkedSites = Collection(Items(sites).Where(s => s.Url != AliceUrl));
            Assert.Equal(0, Com.CheckMultipleSiteUserAccess(Admin, AdminPassword, checkedSites, 0, 5, out pageByPassword));
            Assert.Equal(0, Com.CheckMultipleSiteUserAccessMFA(Admin, AppId, Certificate, CertificatePassword, checkedSites, 0, 5, out page));
            Assert.Equal(new[] { "Project", "Team" }, Items(page).Select(s => s.Title).OrderBy(t => t));
            Assert.Equal(Items(pageByPassword).Select(s => s.Url).OrderBy(u => u), Items(page).Select(s => s.Url).OrderBy(u => u));
        }

        [Fact]
        public void CertificateBackupsWriteWhatThePasswordBackupsWrite()
        {
            string byPassword = Directory.CreateDirectory(Path.Combine(Work, "team-password")).FullName;
            string session = Directory.CreateDirectory(Path.Combine(Work, "team")).FullName;
            Assert.Equal(0, Com.RunBackup(TeamUrl, Admin, AdminPassword, true, byPassword, new SharePointObjectCollection()));

            Assert.Equal(0, Com.RunBackupMFA(TeamUrl, Admin, AppId, Certificate, CertificatePassword, true, session, new SharePointObjectCollection()));
            Assert.Equal(Files(byPassword), Files(session));
            Assert.Contains("sites/Team/Lists/Tasks/Attachments/1/notes.txt", Files(session));

            // a file changes: the incremental backup adds its new version
            JObject team = Site("Team");
            JObject readme = (JObject)Documents(team).First(i => (string)i["name"] == "readme.txt");
            readme["file"] = new JObject
            {
                ["uiVersionLabel"] = "2.0",
                ["content"] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Read me again")),
                ["versions"] = new JArray(new JObject { ["label"] = "1.0", ["created"] = readme["created"], ["createdBy"] = 7, ["contentPath"] = readme["file"]["contentPath"] }),
            };
            readme["modified"] = DateTime.UtcNow.AddSeconds(1).ToString("yyyy-MM-ddTHH:mm:ssZ");
            SaveSite("Team", team);
            Assert.Equal(0, Com.RunBackupMFA(TeamUrl, Admin, AppId, Certificate, CertificatePassword, false, session, new SharePointObjectCollection()));
            Assert.Equal("Read me again", File.ReadAllText(Path.Combine(session, "sites", "Team", "Shared Documents", "readme_2.0.txt")));

            string sitesByPassword = Directory.CreateDirectory(Path.Combine(Work, "sites-password")).FullName;
            string sites = Directory.CreateDirectory(Path.Combine(Work, "sites")).FullName;
            Assert.Equal(0, Com.RunBackupMultipleSite(Admin, AdminPassword, true, sitesByPassword, Sites(SiteWith(TeamUrl, null), SiteWith(ProjectUrl, null)), false, new SharePointObjectCollection(), "PUBLIC"));
            Assert.Equal(0, Com.RunBackupMultipleSiteMFA(Admin, AppId, Certificate, CertificatePassword, true, sites, Sites(SiteWith(TeamUrl, null), SiteWith(ProjectUrl, null)), false, new SharePointObjectCollection(), "PUBLIC"));
            Assert.Contains("sites/Project/Shared Documents/charter_1.0.txt", Files(sites));
            Assert.Equal(Files(sitesByPassword), Files(sites));
        }

        [Fact]
        public void AFileVersionNoMoreOnTheServerFailsItsCertificateDownload()
        {
            SharePointObject root;
            Assert.Equal(0, Com.BeginBrowseForBackupMFA(TeamUrl, Admin, AppId, Certificate, CertificatePassword, out root, Environment.UserName, "", "."));
            var gone = new DefaultFileInfo { ServerUrl = "_vti_history/1536/Shared Documents/Plans/budget.txt", ServerVersionId = 1536, LocalFilePath = "budget_3.0.txt", ServerFileName = "budget.txt" };

            SharePointContextPool.GetInstance(new UriEx(TeamUrl)).ExcuteQueryForFileDownloadAndUpload(TeamUrl, context =>
                Assert.Throws<SharePointDownloadFileVersionException>(() => FileUploadAndDownloadService.DownloadFile_OneVersion(context, gone, Work, "Documents", Guid.Empty, Guid.Empty, 2)), "Download [{0}]", gone.ServerUrl);
            Assert.False(File.Exists(Path.Combine(Work, "budget_3.0.txt")));
        }

        [Fact]
        public void CertificateRestoresBringBackWhatThePasswordRestoresBringBack()
        {
            string session = Directory.CreateDirectory(Path.Combine(Work, "sites")).FullName;
            Assert.Equal(0, Com.RunBackupMultipleSiteMFA(Admin, AppId, Certificate, CertificatePassword, true, session, Sites(SiteWith(TeamUrl, null), SiteWith(ProjectUrl, null)), false, new SharePointObjectCollection(), "PUBLIC"));
            var tree = BrowseForRestore(session);

            DeleteReadme();
            Assert.Equal(0, Com.RunRestoreToOriginalMFA(TeamUrl, Admin, AppId, Certificate, CertificatePassword, session, Options, Pick(tree, TeamUrl + "/Documents/readme.txt")));
            Assert.Contains(Documents(Site("Team")), i => (string)i["name"] == "readme.txt" && IsLive(i));

            File.Delete(Path.Combine(Root, "sharepoint", "Project.json"));
            Assert.Equal(0, Com.RunRestoreToOriginalMultiSiteMFA(Admin, AppId, Certificate, CertificatePassword, session, Options, Sites(SiteWith(ProjectUrl, Pick(tree, ProjectUrl + "/Documents")))));
            Assert.Contains(Documents(Site("Project")), i => (string)i["name"] == "charter.txt");

            File.Delete(Path.Combine(Root, "sharepoint", "Project.json"));
            Assert.Equal(0, Com.RunRestoreToNewSiteMFA(ProjectUrl, Admin, AppId, _signIn.CertificateFile, CertificatePassword, session, Options, Pick(tree, ProjectUrl + "/Documents"), "ClientCertificate"));
            JObject project = Site("Project");
            Assert.Equal("Project", (string)project["rootWeb"]["title"]);
            Assert.Equal(Admin, (string)project["owner"]);
        }

        [Fact]
        public void AWrongCertificatePasswordAnUnknownApplicationAndAnUnregisteredCertificateAreRefused()
        {
            SharePointObject root;
            string session = Directory.CreateDirectory(Path.Combine(Work, "team")).FullName;

            Assert.Equal(-1, Com.BeginBrowseForBackupMFA(TeamUrl, Admin, AppId, Certificate, "not-the-password", out root, Environment.UserName, "", "."));
            Assert.Equal(-1, Com.BeginBrowseForBackupMFA(TeamUrl, Admin, "00000000-1111-2222-3333-444444444444", Certificate, CertificatePassword, out root, Environment.UserName, "", "."));
            Assert.Equal(-1, Com.RunBackupMFA(TeamUrl, Admin, "00000000-1111-2222-3333-444444444444", Certificate, CertificatePassword, true, session, new SharePointObjectCollection()));
            Assert.Empty(Directory.GetFiles(session, "*_Catalog.sqlite"));

            JObject tenant = JObject.Parse(File.ReadAllText(Path.Combine(Root, "tenant.json")));
            tenant["applications"].First(a => (string)a["appId"] == AppId)["certificates"] = new JArray();
            File.WriteAllText(Path.Combine(Root, "tenant.json"), tenant.ToString());
            Assert.Equal(-1, Com.BeginBrowseForBackupMFA(TeamUrl, Admin, AppId, Certificate, CertificatePassword, out root, Environment.UserName, "", "."));
        }

        private static List<string> Urls(ISharePointObjectCollection sites)
        {
            return Items(sites).Select(s => s.Url).OrderBy(u => u, StringComparer.Ordinal).ToList();
        }

        /// <summary>The backup's files but its catalogs, as paths below the session with '/'.</summary>
        private static List<string> Files(string session)
        {
            return Directory.GetFiles(Path.Combine(session, "sites"), "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(session.Length + 1).Replace('\\', '/')).OrderBy(f => f, StringComparer.Ordinal).ToList();
        }
    }
}
