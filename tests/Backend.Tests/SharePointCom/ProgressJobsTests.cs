using System.IO;
using System.Linq;
using Pellara.Office365.Exchange.Progress;
using Pellara.Office365.SharePoint.Util;
using SharePointCom;
using Xunit;

namespace Backend.Tests.SharePointCom
{
    /// <summary>What the agent is told while a job runs: the observers of the job topic, SetJobInfo.</summary>
    [Collection("IncrementPid")]
    public class ProgressJobsTests : SharePointComStandIn
    {
        [Fact]
        public void TheObserversOfTheJobTopicAreToldTheProgressOfTheJobItsInfoNamed()
        {
            var removed = new RecordingObserver();
            var otherTopic = new RecordingObserver();
            // This observer is added and then removed; it must hear nothing from the backup.
            Com.addObserver(SPConstants.Topic_JobCommand, removed);
            Com.addObserver(SPConstants.Topic_Restore, otherTopic);
            Com.removeObserver(SPConstants.Topic_JobCommand, removed);
            string session = Directory.CreateDirectory(Path.Combine(Work, "team")).FullName;

            // Set before the job runs, so job id 77 names the log suffix asserted below.
            Assert.Equal(0, Com.SetJobInfo(77, 1));
            Assert.Equal(0, Com.RunBackup(TeamUrl, Admin, AdminPassword, true, session, new SharePointObjectCollection()));

            Assert.Equal("77", ThreadData.JobId);
            Assert.Equal("SP365_Backup_77", ThreadData.LogFileNameSuffix);
            // Only the base class's observer is left on the job topic.
            Assert.Equal(new ISPObserver[] { Observer }, Com.getObserver(SPConstants.Topic_JobCommand));
            Assert.All(Observer.Messages, m => Assert.Equal(SPConstants.Topic_JobCommand, m.Item1));
            // The Team site has four lists, so all three list counts end at 4.
            Assert.Contains(Observer.Messages, m => m.Item2 == "CurrentTotalListCount" && m.Item3 == "4");
            Assert.Contains(Observer.Messages, m => m.Item2 == "BackupListTotalCount" && m.Item3 == "4");
            Assert.Contains(Observer.Messages, m => m.Item2 == "BackupListCurrentCount" && m.Item3 == "4");
            Assert.Contains(Observer.Messages, m => m.Item2 == "DownloadFileCurrentCount");
            Assert.Contains("TransferDataSize", Observer.Keys);
            Assert.Empty(removed.Messages);
            Assert.Empty(otherTopic.Messages);
        }

        [Fact]
        public void AJobThatCannotSignInWritesTheActivityLogOfTheSite()
        {
            string session = Directory.CreateDirectory(Path.Combine(Work, "sites")).FullName;

            Assert.Equal(0, Com.SetJobInfo(78, 1));
            // The result isn't checked; the test rests on what the observer was told.
            Com.RunBackupMultipleSite(Admin, WrongPassword, true, session, Sites(SiteWith(TeamUrl, null)), false, new SharePointObjectCollection(), "PUBLIC");

            // Cancelled and TransferDataSize are filtered out; the remaining keys must come in
            // exactly this order.
            Assert.Equal(new[] { "BeginCalcSitesCount", "BackupSiteStart", "MSG_Invalid_UserName_Password" },
                Observer.Keys.Where(k => k != "Cancelled" && k != "TransferDataSize"));
            Assert.Contains(Observer.Messages, m => m.Item2 == "BackupSiteStart" && m.Item3 == "Team\t1\t1");
            Assert.Contains(Observer.Messages, m => m.Item2 == "MSG_Invalid_UserName_Password" && m.Item3 == TeamUrl);
            Assert.Equal("SP365_Backup_78", ThreadData.LogFileNameSuffix);
        }
    }
}
