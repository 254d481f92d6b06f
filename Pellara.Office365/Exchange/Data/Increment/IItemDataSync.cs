/*
 * Item record for sync that adds mail fields to item data, sync state and extra properties; the
 * nullable flags and times allow items that lack those values. The file also holds enums for
 * change status, for what a restore does with an existing item, and for restore location.
 */
using System;
using Pellara.Office365.Exchange.Data.Mail;

namespace Pellara.Office365.Exchange.Data.Increment
{
    public interface IItemDataSync : IItemData, IItemBase, IDataSync, IOtherProperty
    {
        bool? IsRead { get; set; }
        bool? HasAttachment { get; set; }
        byte? Important { get; set; }
        string MailboxAddress { get; set; }
        string Sender { get; set; }
        string Receiver { get; set; }
        DateTime? SendTime { get; set; }
        DateTime? ReceiveTime { get; set; }
        int ItemStoreType { get; set; }

        string ShowColumn1 { get; set; }
        string ShowColumn2 { get; set; }

        string ShowColumn3 { get; set; }

        string ShowColumn4 { get; set; }

        string ShowColumn5 { get; set; }

        string ShowColumn6 { get; set; }

        string ShowColumn7 { get; set; }

        string ShowColumn8 { get; set; }
    }


    public enum ItemUADStatus
    {
        None,
        Update,
        Add,
        Delete,
        Error
    }

    public enum RestoreOperationForExistItem : byte { Skip, Overwrite }

    public enum RestoreLocationType : byte
    {
        Original = 0,
        Alternate = 1,
        Dump = 2,
        /// <summary>
        /// These aliases share values with Original and Alternate, so converting 0 or 1 back to a
        /// name may give any of them.
        /// </summary>
        OriginalServer = Original, OriginalPath = Original,
        AlternateServer = Alternate, AlterantePath = Alternate,
    }
}
