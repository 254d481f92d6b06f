using CTraceLog;
using MonadMgrDlls;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Backend.Tests.MonadMgr
{
    // The jobs of MonadMgrDll (017) through MWInvoke, against the stand-in on-premises Exchange
    // (stubs/standin/exchange-onprem.json: EXCH07 runs Exchange 2007, EXCH10 Exchange 2010).
    [Collection("MonadMgr")]
    public class MWInvokeJobsTests
    {
        private const string AliceGuid = "c3a1f7e2-9d4b-4c8a-a1e5-2f3b4c5d6a01";
        private const string Backup = @"D:\Backup\RSG\Mailbox Database.edb";
        private const string Rdb = "Mailbox Database RSG";
        private readonly ExchangeStandIn exchange;
        private readonly MWInvoke e2007;
        private readonly MWInvoke e2010;

        public MWInvokeJobsTests(ExchangeStandIn exchange)
        {
            this.exchange = exchange;
            e2007 = exchange.Exchange2007;
            e2010 = exchange.Exchange2010;
        }

        private static string[] Subjects(Newtonsoft.Json.Linq.JObject mailbox, string folder) =>
            mailbox["folders"].Single(f => (string)f["name"] == folder)["items"].Select(i => (string)i["subject"]).ToArray();

        [Fact]
        public void Init_Exchange2007_AddsTheAdminSnapIn()
        {
            Assert.Equal(0, exchange.Init2007);
            Assert.Equal(0, e2007.GetExchangeServerInfo("EXCH07", out CExchangeServerInfo info));
            Assert.Equal("lab.local", info.sDomain);
            Assert.Equal(1, e2007.GetExchangeServerInfo("EXCH99", out info));
        }

        [Fact]
        public void Init_Exchange2010_AddsTheE2010SnapIn()
        {
            Assert.Equal(0, exchange.Init2010);
            Assert.Equal(0, e2010.GetExchangeServerInfo("exch10.lab.local", out CExchangeServerInfo info));
            Assert.Equal("lab.local", info.sDomain);
        }

        [Fact]
        public void Init_WrongVersion_LeavesItUninitialized_AndAMissingSnapInFails()
        {
            MWInvoke invoke = new MWInvoke();
            try
            {
                Assert.Equal(0, invoke.Init((int)eApplicationVersion.EAV_EXCHANGE_2K3, TraceLog.LEVEL_DEBUG));
                Assert.Equal(0, invoke.Init((int)eApplicationVersion.EAV_EXCHANGE_2016, TraceLog.LEVEL_DEBUG));
                Assert.Equal(0, invoke.GetDatabaseStatus("DB01", false, out DatabaseStatus status));
                Assert.True(status.Mounted);
            }
            finally
            {
                invoke.DisPose();
            }

            // A server with only the Exchange 2010 shell: the 2007 snap-in is not there.
            string only2010 = Path.Combine(exchange.Root, "only2010");
            Directory.CreateDirectory(Path.Combine(only2010, ExchangeStandIn.E2010));
            try
            {
                Environment.SetEnvironmentVariable("O365_STANDIN_MODULES", only2010);
                Assert.Equal((int)CM_Error_Codes.CM_MONAD_INIT_FAIL, new MWInvoke().Init((int)eApplicationVersion.EAV_EXCHANGE_2K7, TraceLog.LEVEL_DEBUG));
            }
            finally
            {
                Environment.SetEnvironmentVariable("O365_STANDIN_MODULES", exchange.Modules);
            }
        }

        [Fact]
        public void DatabaseStatus_AndAllDatabasesOfAServer()
        {
            Assert.Equal(0, e2007.GetDatabaseStatus("Mailbox Database", false, out DatabaseStatus status));
            Assert.True(status.Mounted);
            Assert.False(status.BackupInProgress);
            Assert.Equal(new DateTime(2024, 5, 1, 22, 0, 0).ToFileTime(), status.LastFullBackupTime);
            Assert.Equal(new DateTime(2024, 5, 2, 22, 0, 0).ToFileTime(), status.LastIncrBackupTime);

            Assert.Equal(0, e2007.GetAllDatabaseInfo("EXCH07", out DatabaseInfoArray all));
            DatabaseInfo[] dbs = all.DBInfo_Array.Take(all.DBCount).ToArray();
            DatabaseInfo first = dbs.Single(d => d.sDisplayName == "Mailbox Database");
            Assert.Equal("First Storage Group", first.sSGName);
            Assert.Equal("5d6f2a10-7b3c-4e21-9a4f-0c1d2e3f4a01", first.sSGGuid);
            Assert.True(dbs.Single(d => d.sDisplayName == "Public Folder Database").bIsPublicFolderDatabase);

            Assert.Equal(0, e2010.GetAllDatabaseInfo("EXCH10", out all));
            Assert.Equal(new[] { "DB01", "Rooms", "PF01" }, all.DBInfo_Array.Take(all.DBCount).Select(d => d.sDisplayName));
            Assert.All(all.DBInfo_Array.Take(all.DBCount), d => Assert.Equal("Server", d.strMasterType));

            Assert.Equal(1, e2007.GetDatabaseStatus("No Such Database", false, out status));
            Assert.Equal((int)CM_Error_Codes.CM_GETDBINFO_FAIL, e2007.GetAllDatabaseInfo("EXCH10", out all));
        }

        [Fact]
        public void Dismount_EnableOverwrite_Mount()
        {
            Assert.Equal(0, e2007.DismountDatabase("Archive Database", 60));
            Assert.Equal(0, e2007.GetDatabaseStatus("Archive Database", false, out DatabaseStatus status));
            Assert.False(status.Mounted);
            Assert.Equal(0, e2007.EnableDBOverwrittenForRestore("Archive Database", false, 60));
            Assert.True((bool)exchange.State["databases"].Single(d => (string)d["name"] == "Archive Database")["allowFileRestore"]);
            Assert.Equal(0, e2007.MountDatabase("Archive Database", 60));
            Assert.Equal(0, e2007.GetDatabaseStatus("Archive Database", false, out status));
            Assert.True(status.Mounted);

            Assert.Equal(1, e2007.MountDatabase("No Such Database", 60));
            Assert.Equal(1, e2007.DismountDatabase("No Such Database", 60));
        }

        [Fact]
        public void RecoveryStorageGroup_CreateWithDatabase_CopyStatus_Remove()
        {
            Assert.Equal(0, e2007.CreateRSGGroup("RSG", "EXCH07", @"D:\Backup\RSG", @"D:\Backup\RSG", 60));
            Assert.Equal(13, e2007.CreateRSGDB("Bad", "No Such Database", "RSG", "", 60));
            Assert.Equal(0, e2007.CreateRSGDB(Rdb, "Mailbox Database", "RSG", Backup, 60));
            Assert.Equal(1, e2007.GetStorageGroupCopyStatus("RSG", 60));
            Assert.Equal(0, e2007.GetStorageGroupCopyStatus("First Storage Group", 60));
            Assert.Equal(1, e2007.RemoveRSGGroup("RSG"));
            Assert.Equal(0, e2007.RemoveDatabase(Rdb, 60));
            Assert.Equal(0, e2007.RemoveRSGGroup("RSG"));
            Assert.DoesNotContain(exchange.State["storageGroups"], g => (string)g["name"] == "RSG");
        }

        [Fact]
        public void MailboxTable_PageByPage()
        {
            Assert.Equal((int)CM_Error_Codes.CM_MOREMAILBOXES, e2010.GetMailboxTable("Rooms", out CMMailboxList page, 60));
            Assert.Equal(1000, page.imbItemCount);
            Assert.Equal("Meeting Room 0001", page.cmmbItem[0].sDisplayName);
            Assert.Equal(3072, page.cmmbItem[0].ExtendedSize);
            Assert.Equal(0, e2010.GetMailboxTable("", out page, 60));
            Assert.Equal(40, page.imbItemCount);
            Assert.Equal("Meeting Room 1040", page.cmmbItem[39].sDisplayName);

            Assert.Equal((int)CM_Error_Codes.CM_GETMAILBOXTABLE_FAIL, e2010.GetMailboxTable("No Such Database", out page, 60));
        }

        [Fact]
        public void RestoreMailbox_WithFolderAndMessageFilters_AndCancelOne()
        {
            Assert.Equal(0, e2007.CreateRSGGroup("RSG", "EXCH07", @"D:\Backup\RSG", @"D:\Backup\RSG", 60));
            try
            {
                Assert.Equal(0, e2007.CreateRSGDB(Rdb, "Mailbox Database", "RSG", Backup, 60));
                Assert.Equal((int)CM_Error_Codes.CM_MONAD_RESTOREMAILBOX_FAIL, e2007.RestoreMailbox(AliceGuid, Rdb, 60));
                Assert.Equal(0, e2007.MountDatabase(Rdb, 60));
                Assert.Equal(0, e2007.GetMailboxTable(Rdb, out CMMailboxList backedUp, 60));
                Assert.Equal(new[] { "Alice Archer", "Bob Baker" }, backedUp.cmmbItem.Take(backedUp.imbItemCount).Select(m => m.sDisplayName));

                // validate only, with dates set under a day-first locale
                MWInvoke check = new MWInvoke();
                CultureInfo culture = Thread.CurrentThread.CurrentCulture;
                try
                {
                    Assert.Equal(0, check.Init((int)eApplicationVersion.EAV_EXCHANGE_2K7, TraceLog.LEVEL_DEBUG));
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
                    check.SetMessageFilters(null, null, null, new DateTime(2024, 1, 13).ToFileTime(), new DateTime(2024, 12, 31).ToFileTime());
                    check.SetBasicInfo(null, null, null, 0, 0, true);
                    Assert.Equal(0, check.RestoreMailbox(AliceGuid, Rdb, 60));
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = culture;
                    check.DisPose();
                }

                e2007.SetFolderFilters(true, new[] { @"\Inbox" });
                e2007.SetMessageFilters(new[] { "budget" }, null, null, new DateTime(2024, 1, 1).ToFileTime(), new DateTime(2024, 12, 31).ToFileTime());
                Assert.Equal(0, e2007.RestoreMailbox(AliceGuid, Rdb, 60));
                Assert.Equal(new[] { "Lunch on Friday", "Budget 2024" }, Subjects(exchange.Mailbox("Alice Archer", "Mailbox Database"), "Inbox"));
                // the next restore on the object runs with the filters set for it alone
                e2007.SetFolderFilters(true, new[] { @"\Inbox" });
                e2007.SetMessageFilters(new[] { "lunch" }, null, null, new DateTime(2024, 1, 1).ToFileTime(), new DateTime(2024, 12, 31).ToFileTime());
                Assert.Equal(0, e2007.RestoreMailbox(AliceGuid, Rdb, 60));
                Assert.Equal((int)CM_Error_Codes.CM_MONAD_RESTOREMAILBOX_FAIL, e2007.RestoreMailbox("alice", "Archive Database", 60));

                // Bob's "Budget questions" would take 10 s to copy; the restore is cancelled after 1.5 s and copies nothing.
                exchange.SetState("restoreMillisecondsPerItem", 10000);
                var watch = Stopwatch.StartNew();
                int cancelled = 0;
                Thread restore = new Thread(() => cancelled = e2007.RestoreMailbox("bob", Rdb, 60));
                restore.Start();
                Thread.Sleep(1500);
                e2007.CancelRestoreMailbox();
                Assert.True(restore.Join(20000));
                Assert.Equal((int)CM_Error_Codes.CM_MONAD_RESTOREMAILBOX_FAIL, cancelled);
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(8), "took " + watch.Elapsed);
                Assert.Equal(new[] { "Team meeting notes" }, Subjects(exchange.Mailbox("Bob Baker", "Mailbox Database"), "Inbox"));
            }
            finally
            {
                exchange.SetState("restoreMillisecondsPerItem", 100);
                e2007.DismountDatabase(Rdb, 60);
                e2007.RemoveDatabase(Rdb, 60);
                e2007.RemoveRSGGroup("RSG");
            }
        }

        [Fact]
        public void CreateMailbox_CreateMailUser_EnableMailbox()
        {
            Assert.Equal(0, e2010.CreateMailbox("Henry Hill", "DB01", "lab.local/Users", "Passw0rd!", "henry@lab.local", "henry",
                "Henry Hill", "Hill", "Henry", "H", false, "henry"));
            Assert.Equal("UserMailbox", (string)exchange.User("Henry Hill")["recipientType"]);
            Assert.Equal("henry", (string)exchange.Mailbox("Henry Hill", "DB01")["alias"]);

            Assert.Equal(0, e2010.CreateMailUser("Ivy Irwin", "Ivy", "Passw0rd!", "ivy@partner.example", "ivy@lab.local", "lab.local/Users", "ivy"));
            Assert.Equal("MailUser", (string)exchange.User("Ivy Irwin")["recipientType"]);
            Assert.Equal(0, e2010.EnableMailbox("DB01", "ivy@lab.local", "Ivy Irwin", "ivy"));
            Assert.Equal("UserMailbox", (string)exchange.User("Ivy Irwin")["recipientType"]);
            Assert.Equal("ivy", (string)exchange.Mailbox("Ivy", "DB01")["alias"]);

            Assert.Equal((int)CM_Error_Codes.CM_MONAD_CREATEMAILBOX_FAIL, e2010.CreateMailbox("Jo Jay", "No Such Database", "lab.local/Users", "Passw0rd!", "jo@lab.local", "", "", "", "", "", false, ""));
            Assert.Equal((int)CM_Error_Codes.CM_MONAD_ENABLEMAILBOX_FAIL, e2010.EnableMailbox("No Such Database", "frank@lab.local", "Frank Fox", ""));
        }
    }
}
