using System;
using System.Collections.Generic;
using Pellara.Office365.Exchange.Data;
using Pellara.Office365.Exchange.Data.Com;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Data.Increment.Com;
using Pellara.Office365.Exchange.Data.Mail;
using Pellara.Office365.Exchange.Data.Query;
using Pellara.Office365.Exchange.EwsApi.Ex;
using Pellara.Office365.Exchange.Resource;
using Xunit;

namespace Backend.Tests.Core
{
    public class ExchangeMappingTests
    {
        /// <summary>
        /// Only ItemClass is set, so every other member reads as its default.
        /// </summary>
        private static IItemDataSync Item(string itemClass) => InterfaceStub<IItemDataSync>.New(("ItemClass", itemClass));

        [Theory]
        [InlineData("IPM.Note", ItemTypes.EX_ITEM_GUI_Message)]
        [InlineData("IPM.Appointment", ItemTypes.EX_ITEM_GUI_CALENDAR)]
        [InlineData("IPM.TaskRequest.Accept", ItemTypes.EX_ITEM_GUI_TASKS)]
        [InlineData("IPM.Contact.Custom.Form", ItemTypes.EX_ITEM_GUI_CONTACTS)] // by its prefix
        [InlineData("REPORT.IPM.Note.NDR", ItemTypes.EX_ITEM_GUI_Message)]     // prefix found after the IPM part
        [InlineData("Something.Else", ItemTypes.EX_ITEM_GUI_Message)]          // unknown classes are messages
        [InlineData("Custom.IPM", ItemTypes.EX_ITEM_GUI_Message)]              // the marker after a dot, none after it
        public void ItemClassMapsToTheGuiItemType(string itemClass, ItemTypes expected)
        {
            Assert.Equal(expected, ItemMapping.GetItemTypes(Item(itemClass), true));
        }

        [Fact]
        public void FolderTypeComesFromWellKnownNameThenClassThenPrefix()
        {
            // An unknown subclass falls back to its IPF.Note prefix.
            Assert.Equal(FolderClassUtil.GetFolderType("IPF.Note", null), FolderClassUtil.GetFolderType("IPF.Note.Custom.Sub", null));
            Assert.NotEqual(FolderClassUtil.GetFolderType("IPF.Note", null), FolderClassUtil.GetFolderType("IPF.Appointment", null));
            // The well-known folder name decides the type even when the class says otherwise.
            Assert.Equal(FolderClassUtil.GetFolderType("IPF.Appointment", null), FolderClassUtil.GetFolderType("IPF.Note", FolderMapping.WellknowFolder_Calendar));
            Assert.Equal(ItemTypes.EX_ITEM_GUI_FOLDER, FolderClassUtil.GetFolderType("Unknown", null, true));

            Assert.True(FolderClassUtil.IsFolderValid("IPF.Appointment"));
            Assert.True(FolderClassUtil.IsFolderValid("IPF.Task.Custom"));
            Assert.False(FolderClassUtil.IsFolderValid("XYZ"));
            Assert.False(FolderClassUtil.IsFolderValid("Custom.IPF")); // the marker after a dot, none after it
            Assert.True(FolderClassUtil.IsFolderWellknowNameValid(FolderMapping.WellknowFolder_Inbox));
            Assert.True(FolderMapping.WellknowFolder_RecoverableItemsRoot.IsRecoverableItemDiscoveryHolds(FolderMapping.DisplayName_RecoverableItemsDiscoveryHolds, out string holds));
            Assert.Equal(FolderMapping.WellknowFolder_RecoverableItemsDiscoveryHolds, holds);
        }

        [Fact]
        public void OrderConditionTurnsTheBrowseColumnIntoSql()
        {
            // The browse column "subject" maps to the DisplayName column, with 1 meaning desc and
            // 0 meaning asc. The surrounding spaces are part of the result.
            Assert.Equal(" DisplayName desc ", OrderCondition.NewOrderCondition("subject", 1).GetOrderSql());
            Assert.Equal(" Important asc ", OrderCondition.NewOrderCondition("importance", 0).GetOrderSql());
            // An unknown column throws instead of falling back to a default order.
            Assert.Throws<NotImplementedException>(() => OrderCondition.NewOrderCondition("nosuchfield", 0));
        }

        [Fact]
        public void PublicFolderIdsGetTheMailboxPrefixForTheCatalogAndLoseItAfterwards()
        {
            const string publicMailbox = "pf-mailbox@contoso.test";
            // Only ids converted against this registered mailbox get the prefix. The other mailbox
            // at 351 leaves its ids unchanged.
            PublicFolderUtil.SetPublicFolderMailbox(new List<Mailbox> { new Mailbox("Public", publicMailbox) });
            var ids = new List<string> { "AAMk1", publicMailbox + "AAMk2", null };
            using (FolderIdConvertForPublicFolder.DoAction(ids, publicMailbox, true))
            {
                // An id that already carries the prefix is not prefixed twice, and null stays
                // null.
                Assert.Equal(new[] { publicMailbox + "AAMk1", publicMailbox + "AAMk2", null }, ids);
            }
            // Disposing strips the prefix from every id, including the one that came in with it.
            Assert.Equal(new[] { "AAMk1", "AAMk2", null }, ids);

            var other = new List<string> { "AAMk3" };
            using (FolderIdConvertForPublicFolder.DoAction(other, "user@contoso.test", true))
            {
                Assert.Equal("AAMk3", other[0]);
            }
        }

        [Fact]
        public void MailboxTypeTextsRoundTrip()
        {
            foreach (var type in new[] { Office365MailboxType.User, Office365MailboxType.UserAchive, Office365MailboxType.PublicFolder,
                Office365MailboxType.GroupMailbox, Office365MailboxType.RoomMailbox, Office365MailboxType.EquipmentMailbox })
            {
                string text = type.GetOffice365MailboxTypeStr();
                Assert.False(string.IsNullOrEmpty(text));
                // Each type's text has to parse back to the same type.
                Assert.Equal(type, text.GetOffice365MailboxType());
            }
        }

        [Fact]
        public void MessageTextsLoadWithTheirPlaceholders()
        {
            // string.Format throws if the resource uses a placeholder beyond {2}, so this checks
            // the text against its three arguments.
            string text = string.Format(Message.Restore_Failed_With_Details, "1st", "2nd", "3rd");
            Assert.Contains("1st", text);
            Assert.Contains("3rd", text);
            Assert.False(string.IsNullOrEmpty(Message.Job_Canceled));
        }

        private static ExceptionHandleData Handled(bool retry, bool suspend) =>
            ExceptionHandleData.NewHandledData("m", false, retry, suspend, "Unknow_message_2");

        [Fact]
        public void FailedItemsAreSortedIntoRetryAndNoRetry()
        {
            var busy = new EwsResponseException(Item("IPM.Note"), "busy", "Error", "", "ErrorServerBusy");
            var corrupt = new EwsResponseException(Item("IPM.Note"), "corrupt", "Error", "", "ErrorCorruptData");
            var quota = new EwsResponseException(Item("IPM.Note"), "quota", "Error", "", "ErrorQuotaExceeded");
            // ErrorCorruptData is the only code handled without retry, and ErrorQuotaExceeded is
            // the only one asking to suspend. The lists split 2 to 1, keep input order, and a
            // single suspend is enough to set IsNeedSuspend.
            var result = new EwsExportResult(new List<EwsResponseException> { busy, corrupt, quota }, new List<IItemDataSync>(), 100,
                e => Handled(e.ErrorCode != "ErrorCorruptData", false),
                e => Handled(true, e.ErrorCode == "ErrorQuotaExceeded"));

            Assert.Equal(new[] { busy, quota }, result.NeedRetryItems);
            Assert.Equal(new[] { corrupt }, result.NoNeedRetryItems);
            Assert.True(result.IsNeedSuspend);
            Assert.Equal(3, result.GetErrorItems().Count);

            var calm = new EwsExportResult(new List<EwsResponseException> { busy }, new List<IItemDataSync>(), 5,
                e => Handled(true, false), e => Handled(true, false));
            Assert.False(calm.IsNeedSuspend);
        }

        [Fact]
        public void CombiningAParentResultKeepsOnlyItsNoRetryItems()
        {
            var retry = new EwsResponseException(Item("IPM.Note"), "a", "Error", "", "A");
            var noRetry = new EwsResponseException(Item("IPM.Note"), "b", "Error", "", "B");
            Func<List<EwsResponseException>, EwsExportResult> make = errors => new EwsExportResult(errors, new List<IItemDataSync>(), 10,
                e => Handled(e.ErrorCode == "A", false), e => Handled(true, false));

            var total = make(new List<EwsResponseException>());
            // Passing true takes only the child's no-retry items. Bytes add up to 10 + 10 = 20.
            total.CombineList(make(new List<EwsResponseException> { retry, noRetry }), true);
            Assert.Empty(total.NeedRetryItems);
            Assert.Equal(new[] { noRetry }, total.NoNeedRetryItems);
            Assert.Equal(20UL, total.TotalReadWriteBytes);

            // Passing false takes the retry items as well.
            total.CombineList(make(new List<EwsResponseException> { retry }), false);
            Assert.Equal(new[] { retry }, total.NeedRetryItems);
        }
    }
}
