using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Protect.Restore;
using Pellara.Office365.SharePoint.Util;
using Xunit;

namespace Backend.Tests.SharePoint.Protect
{
    /// <summary>Restore to disk (B) from a full backup of the Team site, as RunRestoreToDiskMultiSite starts it.</summary>
    [Collection("IncrementPid")]
    public class RestoreToDiskTests : ProtectStandIn
    {
        private List<string> RestoreToDisk(SelectItemForUrl item, string options, string stamp)
        {
            // Starts from fresh static state, as a separate job would.
            NewJob();
            string destination = Path.Combine(Root, "disk");
            var restore = new RestoreToDiskWorkFlow(BackupFolder, destination, RestoreOption.GetFromString(options),
                new SelectedItemInUrlCollection { Items = new List<SelectItemForUrl> { item } }, stamp);
            restore.Restore();
            // A failed file copy fails the test, even when the expected files are there.
            Assert.False(restore.isHasErrorWhenCopyFile);
            // Each restore writes under its own Restore_<stamp> folder, so restores into one
            // destination stay apart.
            string root = Path.Combine(destination, "Restore_" + stamp);
            // Relative paths with '/', sorted, so the check depends on neither the platform nor
            // the enumeration order.
            return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/')).OrderBy(f => f).ToList();
        }

        [Fact]
        public void TheSelectedWebOrListIsCopiedWithTheVersionsTheOptionNames()
        {
            RunBackup(true);
            var wholeSite = WebSelection();
            var documents = ListSelection(DocumentsId);

            // The disk layout differs from the session's: the library is under Documents, not
            // Shared Documents.
            Assert.Equal(new[]
            {
                "sites/Team/Documents/Plans/budget_1.0.txt",
                "sites/Team/Documents/Plans/budget_2.0.txt",
                "sites/Team/Documents/readme_1.0.txt",
                "sites/Team/Lists/Tasks/Kickoff_attachment/notes.txt",
            }, RestoreToDisk(wholeSite, "ConflictOption:append\nRestoreVersion:all", "20250601120000"));
            Assert.Equal("Budget 2024\nDraft: 10000\n",
                File.ReadAllText(Path.Combine(Root, "disk", "Restore_20250601120000", "sites", "Team", "Documents", "Plans", "budget_1.0.txt")));

            // With latest, only the last earlier version of each file is copied, and selecting the
            // Documents list leaves the Tasks attachment out.
            Assert.Equal(new[]
            {
                "sites/Team/Documents/Plans/budget_2.0.txt",
                "sites/Team/Documents/readme_1.0.txt",
            }, RestoreToDisk(documents, "RestoreVersion:latest", "20250601130000"));
        }

        [Fact]
        public void TheMinorVersionsOneAndTenAreBothCopied()
        {
            GiveReadmeTheMinorVersionsOneAndTen();
            RunBackup(true);

            // 1.1 and 1.10 are equal as numbers, yet each is copied under its own name.
            var copied = RestoreToDisk(ListSelection(DocumentsId), "RestoreVersion:all", "20250601140000");
            Assert.Contains("sites/Team/Documents/readme_1.1.txt", copied);
            Assert.Contains("sites/Team/Documents/readme_1.10.txt", copied);
        }
    }
}
