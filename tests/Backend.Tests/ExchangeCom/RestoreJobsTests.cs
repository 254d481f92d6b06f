using System;
using System.IO;
using System.Linq;
using Backend.Tests.SignIn;
using Pellara.Office365.Exchange.Com;
using Pellara.Office365.Exchange.Com.Impl;
using Pellara.Office365.Exchange.StorageAccess.MountSession.Restore;
using Xunit;

namespace Backend.Tests.ExchangeCom
{
    /// <summary>The Exchange restore jobs, each started at a COM class as the agent starts it, on the sample session and the stand-in mailboxes.</summary>
    [Collection("IncrementPid")]
    public class RestoreJobsTests : ExchangeRestoreStandIn
    {
        /// <summary>
        /// These are ids of Alice's folders and items in the sample session, in the form Item packs
        /// them.
        /// </summary>
        private const long AliceInbox = 1000000001, AliceProjects = 1000000002, AliceSent = 1000000004;
        private const long AliceWelcome = 10000000000001, AliceLunch = 10000000000002, AliceReBudget = 10000000000006;

        [Fact]
        public void RestoreToOriginal_BringsBackAMailboxAFolderTreeAndChosenItems()
        {
            var com = new RestoreForCom();
            // Bob's whole mailbox plus chosen parts of Alice's count as two mailboxes.
            var listener = Restore(com, Session, Session, BasicXml(AdminPassword, "original_server", "", "1",
                MailboxItem(Bob), FolderItem(Alice, AliceProjects), MailItem(Alice, AliceInbox, AliceLunch), MailItem(Alice, AliceSent, AliceReBudget)));

            Assert.Equal((byte)RestoreResult.Success, com.CompleteStatus);
            Assert.Equal(new uint[] { 2, 6, 7, 0, 0 }, new[] { com.TotalMailboxCount, com.TotalFolderCount, com.TotalItemCount, com.TotalSkipItemCount, (uint)com.TotalFailedCount });
            // The bytes reported to the listener add up to the total item size.
            Assert.Equal(listener.TransferredBytes, (long)com.TotalItemSize);
            var alice = Subjects("alice@contoso.com");
            Assert.Equal("Lunch on Friday|Welcome", alice["Inbox"]);
            Assert.Equal("Budget draft|Project kickoff", alice["Inbox/Projects"]);
            Assert.Equal("Q1 numbers", alice["Inbox/Projects/Q1"]);
            Assert.Equal("Re: Budget draft", alice["Sent Items"]);
            // The Teams root folder of the backup is not brought back.
            Assert.False(alice.ContainsKey("TeamsMessagesData"));
            var bob = MailboxItems("bob@contoso.com");
            // the invoice was backed up as it is, the meeting in base64: both come back as the MIME text they were
            Assert.EndsWith("Invoice 42: 1,250.00 EUR, due on 15 February.", (string)bob["Inbox"].Single()["mimeContent"]);
            Assert.Equal("IPM.Appointment", (string)bob["Calendar"].Single()["itemClass"]);
            Assert.Contains("Subject: Team meeting", (string)bob["Calendar"].Single()["mimeContent"]);
        }

        [Fact]
        public void RestoreToAlternate_PutsTheFoldersUnderTheBackedUpMailboxInTheOtherOne()
        {
            var com = new RestoreForCom();
            // The target is given as address;mailbox id. Alice's Inbox tree lands in Bob's mailbox
            // under a folder named after her address.
            Restore(com, Session, Session, BasicXml(AdminPassword, "alternate_server", "bob@contoso.com;" + Bob, "0", FolderItem(Alice, AliceInbox)));

            Assert.Equal((byte)RestoreResult.Success, com.CompleteStatus);
            Assert.Equal(new uint[] { 1, 3, 5 }, new[] { com.TotalMailboxCount, com.TotalFolderCount, com.TotalItemCount });
            var bob = Subjects("bob@contoso.com");
            Assert.Equal("Lunch on Friday|Welcome", bob["alice@contoso.com/Inbox"]);
            Assert.Equal("Budget draft|Project kickoff", bob["alice@contoso.com/Inbox/Projects"]);
            Assert.Equal("Q1 numbers", bob["alice@contoso.com/Inbox/Projects/Q1"]);
            // Bob's own Inbox stays empty, and the source mailbox keeps only Welcome in its Inbox.
            Assert.Equal("", bob["Inbox"]);
            Assert.Equal("Welcome", Subjects("alice@contoso.com")["Inbox"]);
        }

        [Fact]
        public void ExistingItem_IsKeptWithNameCollision0AndOverwrittenOtherwise()
        {
            var keep = new RestoreForCom();
            // NameCollision 0 on a mailbox whose Welcome was edited after the backup: that item is
            // skipped and keeps its id and its edited text.
            var listener = Restore(keep, Session, Session, BasicXml(AdminPassword, "original_server", "", "0", MailboxItem(Alice)));

            Assert.Equal((byte)RestoreResult.Success, keep.CompleteStatus);
            Assert.Equal(1u, keep.TotalSkipItemCount);
            Assert.Equal(5u, keep.TotalItemCount);
            var welcome = MailboxItems("alice@contoso.com")["Inbox"].Single(m => (string)m["subject"] == "Welcome");
            Assert.Equal("AAMkADalice1welcome", (string)welcome["id"]);
            Assert.EndsWith("(Edited after the backup.)", (string)welcome["mimeContent"]);
            // the Teams root folder is not restored, and the restore is not partial for it
            Assert.False(Subjects("alice@contoso.com").ContainsKey("TeamsMessagesData"));
            Assert.Contains(listener.ActivityLog, m => m.Item3.StartsWith("Restore of the Teams and Yammer root folders was skipped"));

            var overwrite = new RestoreForCom();
            // NameCollision 1 replaces the item, giving it a new id and the backed-up text.
            Restore(overwrite, Session, Session, BasicXml(AdminPassword, "original_server", "", "1", MailItem(Alice, AliceInbox, AliceWelcome)));

            Assert.Equal(new uint[] { 1, 0 }, new[] { overwrite.TotalItemCount, overwrite.TotalSkipItemCount });
            welcome = MailboxItems("alice@contoso.com")["Inbox"].Single(m => (string)m["subject"] == "Welcome");
            Assert.NotEqual("AAMkADalice1welcome", (string)welcome["id"]);
            Assert.EndsWith("Welcome to Contoso, Alice.", (string)welcome["mimeContent"]);
        }

        [Fact]
        public void PublicFolderMailbox_IsRestoredUnderThePublicFolders()
        {
            // The sample session is read through the public-folder catalog. The using disposes it
            // before the restore opens the session.
            using (var catalog = CatalogAccess.NewCatalogAccess(Session, Session, Session))
            {
                Assert.IsType<CatalogAccessForPublic>(catalog);
            }
            var com = new RestoreForCom();
            Restore(com, Session, Session, BasicXml(AdminPassword, "original_server", "", "1", MailboxItem(PublicFolders)));

            Assert.Equal((byte)RestoreResult.Success, com.CompleteStatus);
            Assert.Equal(new uint[] { 1, 2, 2 }, new[] { com.TotalMailboxCount, com.TotalFolderCount, com.TotalItemCount });
            var folders = MailboxItems("pfmailbox1@contoso.onmicrosoft.com");
            Assert.Equal("IPM.Post", (string)folders["Projects"].Single()["itemClass"]);
            Assert.Equal("Holiday schedule", (string)folders["Projects/Announcements"].Single()["subject"]);
        }

        [Fact]
        public void RestoreForComMFA_ChecksThePrerequisitesAndRestoresWithTheApplicationsToken()
        {
            using (var signIn = new SignInServiceProcess(Root))
            {
                // There is no password here: the application id and the certificate sign in, and
                // the thumbprint is left empty.
                string account = "<restoreaccount>" + Admin + "</restoreaccount><ApplicationId>" + SignInServiceProcess.AppId + "</ApplicationId><CertificateData>"
                    + signIn.CertificateData + "</CertificateData><CertificatePassword>" + SignInServiceProcess.CertificatePassword
                    + "</CertificatePassword><CertificateThumprint></CertificateThumprint>";
                string xml = Xml("DestinationMFA", account, "original_server", "", "1", MailboxItem(Bob));
                string modules = Environment.GetEnvironmentVariable("O365_STANDIN_MODULES");

                // Only the AzureAD module is visible, so the prerequisite check must fail and
                // Bob's Inbox must stay empty. Dispose puts the variable back even if an assertion
                // here throws.
                Environment.SetEnvironmentVariable("O365_STANDIN_MODULES", Path.Combine(Root, "modules", "AzureAD"));
                var withoutModule = new RestoreForComMFA();
                Restore(withoutModule, Session, Session, xml);
                Assert.Equal((byte)RestoreResult.Failed, withoutModule.CompleteStatus);
                Assert.Empty(MailboxItems("bob@contoso.com")["Inbox"]);

                Environment.SetEnvironmentVariable("O365_STANDIN_MODULES", modules);
                var com = new RestoreForComMFA();
                Restore(com, Session, Session, xml);
                Assert.Equal((byte)RestoreResult.Success, com.CompleteStatus);
                Assert.Equal(new uint[] { 1, 2, 2 }, new[] { com.TotalMailboxCount, com.TotalFolderCount, com.TotalItemCount });
                Assert.Equal("Invoice 42", (string)MailboxItems("bob@contoso.com")["Inbox"].Single()["subject"]);
            }
        }

        [Fact]
        public void Restore_ReportsProgressAndActivityLogAndStopsWhenCanceled()
        {
            string xml = BasicXml(AdminPassword, "original_server", "", "1", MailboxItem(Bob), FolderItem(Alice, AliceProjects));
            string bobFile = Path.Combine(Root, "exchange", "bob@contoso.com.json");
            string bobBefore = File.ReadAllText(bobFile);
            var com = new RestoreForCom();
            var listener = Restore(com, Session, Session, xml);

            Assert.Equal((byte)RestoreResult.Success, com.CompleteStatus);
            // Alice comes first although the XML lists Bob first. Each mailbox reports at its
            // start and at its end, so with 2 mailboxes the values are 0 and 50, then 50 and 100.
            Assert.Equal(new[] { "alice@contoso.com 0", "alice@contoso.com 50", "bob@contoso.com 50", "bob@contoso.com 100" },
                listener.Progress.Select(m => m.Item2 + " " + m.Item1));
            Assert.Equal(new[] { "Counting all mailboxes to restore. [2]", "Restore of the mailbox started. [alice@contoso.com]",
                "Connecting to the mailbox to restore. [alice@contoso.com]", "Restore of the mailbox finished. [alice@contoso.com]" },
                listener.ActivityLog.Take(4).Select(m => m.Item3));
            // A run that succeeds logs only messages of type 0.
            Assert.All(listener.ActivityLog, m => Assert.Equal(0, m.Item1));
            int checks = listener.CancelChecks;

            // The first run filled Bob's mailbox. Writing the old file back lets the canceled run
            // start from the same state.
            File.WriteAllText(bobFile, bobBefore);
            var canceled = new RestoreForCom();
            // This cancels halfway through the checks of a full run. It needs at least 2 checks,
            // because a checks / 2 of 0 means never cancel.
            var stopped = Restore(canceled, Session, Session, xml, checks / 2);

            Assert.Equal((byte)RestoreResult.Failed, canceled.CompleteStatus);
            // The run stops at the first check that answers true and makes no further check.
            Assert.Equal(checks / 2, stopped.CancelChecks);
            // A full run leaves Bob one Inbox item and one Calendar item, so fewer than 2 in all
            // shows the run stopped before finishing him.
            Assert.True(MailboxItems("bob@contoso.com").Values.Sum(m => m.Count) < 2);
        }

        [Fact]
        public void HarmlessMistakes_WrongPasswordUnknownMailboxMissingCatalog()
        {
            var wrongPassword = new RestoreForCom();
            var listener = Restore(wrongPassword, Session, Session, BasicXml("not-the-password", "original_server", "", "1", MailboxItem(Bob)));
            Assert.Equal((byte)RestoreResult.Failed, wrongPassword.CompleteStatus);
            // The wrong password ends the run, and its error is the last activity-log message.
            Assert.Equal(Tuple.Create(2, 14004, "The password of the account is incorrect."), listener.ActivityLog.Last());

            var unknownMailbox = new RestoreForCom();
            // The target address names no mailbox. Nothing is restored, yet the result is
            // PartialSuccess, not Failed.
            listener = Restore(unknownMailbox, Session, Session, BasicXml(AdminPassword, "alternate_server", "nobody@contoso.com;x", "1", MailboxItem(Bob)));
            Assert.Equal((byte)RestoreResult.PartialSuccess, unknownMailbox.CompleteStatus);
            Assert.Equal(0u, unknownMailbox.TotalMailboxCount);
            Assert.Contains(listener.ActivityLog, m => m.Item1 == 2 && m.Item3.EndsWith("The SMTP address has no mailbox associated with it."));

            var missingCatalog = new RestoreForCom();
            // The data folder exists but the catalog folder does not.
            Restore(missingCatalog, Session, Path.Combine(Root, "no-such-session", "GRT"), BasicXml(AdminPassword, "original_server", "", "1", MailboxItem(Bob)));
            Assert.Equal((byte)RestoreResult.Failed, missingCatalog.CompleteStatus);
            Assert.Empty(MailboxItems("bob@contoso.com")["Inbox"]);
        }
    }
}
