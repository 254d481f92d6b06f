using System;
using System.Collections.Generic;
using System.Linq;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Protect;
using Pellara.Office365.SharePoint.Protect.Restore;
using Pellara.Office365.SharePoint.Util;
using Xunit;
using ChangeReason = Pellara.Office365.SharePoint.Protect.ChangeReason;
using ChangeWithReason = Pellara.Office365.SharePoint.Protect.Backup.Util.ChangeWithReason;
using ChangeUtils = Pellara.Office365.SharePoint.Protect.Backup.Util.ChangeUtils;
using ChangeItemInfo = Pellara.Office365.SharePoint.Protect.Backup.Util.ChangeItemInfo;

namespace Backend.Tests.SharePoint.Protect
{
    /// <summary>The rules the backup and the restores rest on: change merging, selection, the restore options.</summary>
    [Collection("IncrementPid")]
    public class ProtectRuleTests
    {
        /// <summary>
        /// All changes share one list id, so only the item id tells them apart.
        /// </summary>
        private static readonly Guid ListId = Guid.NewGuid();
        /// <summary>
        /// A fixed UTC time, so merged change times compare exactly.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2025, 6, 1, 10, 0, 0, DateTimeKind.Utc);

        private static ChangeWithReason Change(int itemId, ChangeReason reason, int minutes)
        {
            return new ChangeWithReason(new ChangeItemInfo(ListId, itemId), new ChangeDetail(reason, T0.AddMinutes(minutes)));
        }

        [Fact]
        public void TheChangesOfAnItemMergeIntoWhatTheBackupDoesWithIt()
        {
            // Item 1's update is listed before its add, so the result shows that list position
            // does not decide the order.
            var changes = new[]
            {
                Change(1, ChangeReason.Update, 5), Change(1, ChangeReason.Add, 1),  // added, then edited: take it as added
                Change(2, ChangeReason.Update, 1), Change(2, ChangeReason.Update, 7), // edited twice: the last edit
                Change(3, ChangeReason.Delete, 2),                                   // deleted
                Change(4, ChangeReason.Rename, 3),                                   // renamed only
            };

            // Merged per item id; GetFinallyChangeDetail gives what the backup does with each
            // item.
            var merged = ChangeUtils.MergeChange(changes, c => ((ChangeItemInfo)c.Change).ItemId)
                .ToDictionary(c => ((ChangeItemInfo)c.Change).ItemId, c => c.GetFinallyChangeDetail());

            Assert.Equal(4, merged.Count);
            // Add then update becomes Create, with the time of the add.
            Assert.Equal(ChangeReason.Create, merged[1].Reason);
            Assert.Equal(T0.AddMinutes(1), merged[1].ChangeTime);
            // Two updates become Rotation, at the time of the later one.
            Assert.Equal(ChangeReason.Rotation, merged[2].Reason);
            Assert.Equal(T0.AddMinutes(7), merged[2].ChangeTime);
            Assert.Equal(ChangeReason.DeleteObject, merged[3].Reason);
            Assert.Equal(ChangeReason.Rename, merged[4].Reason);
            // Merge on a lone RestoreAdd change throws.
            Assert.ThrowsAny<Exception>(() => Change(5, ChangeReason.RestoreAdd, 1).Merge());
        }

        [Fact]
        public void TheSelectionNamesWebsAndListsAndTheParentsOfAnItem()
        {
            var web = new TestWeb { Id = Guid.NewGuid() };
            var list = new TestList { Id = Guid.NewGuid() };
            // An empty selection selects everything.
            Assert.True(new SelectedItemCollection { Items = new List<SelectedItem>() }.IsSelected(web));
            var selection = new SelectedItemCollection { Items = new List<SelectedItem> { new SelectedItem { Id = list.Id } } };
            Assert.True(selection.IsSelected(list));
            // A non-empty selection selects only the ids it names, and the web is not named.
            Assert.False(selection.IsSelected(web));

            var rootWeb = new TypeAndPID(SPItemType.Web, Guid.Empty, 1, Guid.Empty);
            var subWeb = new TypeAndPID(SPItemType.Web, Guid.Empty, 2, Guid.Empty);
            var parentList = new TypeAndPID(SPItemType.List, ListId, 3, Guid.Empty);
            var file = new SelectItemForUrl
            {
                Url = TypeAndPID.Serialize_One(new TypeAndPID(SPItemType.File, ListId, 9, Guid.Empty)),
                ParentPath = TypeAndPID.Serialize(new List<TypeAndPID> { rootWeb, subWeb, parentList }),
            };
            Assert.Equal(SPItemType.File, file.GetUrl_RB().Type);
            // The parent web is the last web in ParentPath, PID 2, not the root web.
            Assert.Equal(2, file.GetParentWeb().Pid);
            Assert.Equal(3, file.GetParentList().Pid);
        }

        [Fact]
        public void TheRestoreOptionsAreReadFromTheirLines()
        {
            // Options are newline-separated Key:value lines.
            var option = RestoreOption.GetFromString("ConflictOption:replace\nRestoreVersion:latestmajor\nRestoreWithNewName:true");
            Assert.Equal(RestoreConflictOption.OverWrite, option.ConflictOption);
            Assert.Equal(RestoreVersionOption.LatestMajor, option.VersionOption);
            Assert.True(option.RestoreWithNewName);

            Assert.Equal(RestoreConflictOption.Skip, RestoreOption.GetFromString("ConflictOption:skip").ConflictOption);
            Assert.Equal(RestoreConflictOption.Append, RestoreOption.GetFromString("ConflictOption:append").ConflictOption);
            // an unknown value takes the default
            Assert.Equal(RestoreConflictOption.Append, RestoreOption.GetFromString("ConflictOption:merge").ConflictOption);
            // An unknown version value falls back to All.
            Assert.Equal(RestoreVersionOption.All, RestoreOption.GetFromString("RestoreVersion:some").VersionOption);
            // RestoreWithNewName is false when its line is absent.
            Assert.False(RestoreOption.GetFromString("RestoreVersion:latest").RestoreWithNewName);

            // An unknown key throws, and so does input with no option line.
            Assert.Throws<NotSupportedException>(() => RestoreOption.GetFromString("Overwrite:yes"));
            Assert.Throws<NotSupportedException>(() => RestoreOption.GetFromString("\n"));
        }
    }
}
