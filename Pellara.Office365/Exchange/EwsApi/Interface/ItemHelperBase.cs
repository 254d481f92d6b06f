/*
 * Builds backup records (IItemDataSync) from Exchange Web Services items and chooses a
 * per-item-class helper for each item. GetItemHelper finds a shared helper instance by item class,
 * falling back to shorter class prefixes and then to a common helper. Subclasses supply the
 * property set and NewItemDataSync, and SetProperties fills the common fields. The static readers
 * return a default instead of failing when a property was not loaded on the item. GetSenderForCom
 * routes the restore-browser sender lookup through the chosen helper by parent folder type.
 */
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pellara.Office365.Exchange.EwsApi.Impl.ItemUtil;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Data.Mail;
using Pellara.Office365.Exchange.Data.Increment.Com;
using Pellara.Office365.Exchange.Data;
using Pellara.Office365.Log;

namespace Pellara.Office365.Exchange.EwsApi.Interface
{
    public abstract class ItemHelperBase
    {
        /// <summary>
        /// Returned by GetItemHelper when neither the exact item class nor any of its prefixes is a
        /// key in _helperDic.
        /// </summary>
        static CommonItemHelper _commonItemHelper = new CommonItemHelper();
        public const string timeFormat = "yyyyMMdd-HHmmss";
        public abstract PropertySet ItemPropertySet { get; }

        public abstract IItemDataSync NewItemDataSync(Item item, IFolderDataSync parentFolder);

        /// <summary>
        /// Each read goes through a default-returning helper, so a property missing from the loaded
        /// set yields an empty string, 0, false, Normal or null instead of an exception.
        /// </summary>
        public virtual void SetProperties(IItemDataSync itemDataSync, Item item, IFolderDataSync parentFolder)
        {
            itemDataSync.ItemId = item.Id.UniqueId;
            itemDataSync.ChangeKey = item.Id.ChangeKey;
            itemDataSync.CreateTime = ItemHelperBase.GetTime(item, ItemSchema.DateTimeCreated);
            itemDataSync.DisplayName = ItemHelperBase.GetItemValue<string>(item, ItemSchema.Subject, string.Empty);
            itemDataSync.Size = ItemHelperBase.GetItemValue<int>(item, ItemSchema.Size, 0);
            itemDataSync.ItemClass = item.ItemClass;
            // ParentFolderId may not have been loaded; a null id is stored as an empty string.
            var pfi = ItemHelperBase.GetItemValue<FolderId>(item, ItemSchema.ParentFolderId, null);
            itemDataSync.ParentFolderId = null == pfi ? string.Empty : pfi.UniqueId;
            itemDataSync.Location = parentFolder.Location;
            itemDataSync.MailboxAddress = parentFolder.MailboxAddress;
            itemDataSync.Data = item;
            itemDataSync.SyncStatus = string.Empty;
            itemDataSync.HasAttachment = ItemHelperBase.GetItemValue<bool>(item, ItemSchema.HasAttachments, false);
            // The Importance enum value is stored as its numeric byte, with Normal used when the
            // property is absent.
            itemDataSync.Important = (byte)ItemHelperBase.GetItemValue<Importance>(item, ItemSchema.Importance, Importance.Normal);
            // Location must already hold the parent folder's location here, because the folder
            // display names are derived from it. Location is then replaced by the relative name
            // built from those names.
            List<string> folderdisplays= FolderPathUtil.GetFolderDisplays(itemDataSync.Location);
            // When no display names are found, a single "TeamsMessagesData" entry is used so that
            // GetRelativeFileName still receives a list.
            if (folderdisplays == null)
            {
                folderdisplays = new List<string>();
                folderdisplays.Add("TeamsMessagesData");
            }
            itemDataSync.Location = itemDataSync.GetRelativeFileName(folderdisplays);
            itemDataSync.IsRead = true;
            itemDataSync.Sender = string.Empty;
            itemDataSync.Receiver = string.Empty;
            itemDataSync.SendTime = ItemHelperBase.GetTime(item, ItemSchema.DateTimeSent);
            itemDataSync.ReceiveTime = ItemHelperBase.GetTime(item, ItemSchema.DateTimeReceived);
        }

        /// <summary>
        /// Deleted-items and recoverable-items folder types go to one overridable method and all
        /// other types to another. In this base class both return the stored Sender, so subclasses
        /// can treat deleted folders differently.
        /// </summary>
        protected virtual string GetSenderForRestoreBrowser(IItemDataSync itemDataSync, ItemTypes parentFolderTypes)
        {
            switch (parentFolderTypes)
            {
                case ItemTypes.TopDeleteItemsFolder:
                case ItemTypes.RecoverableItemsDeletions:
                case ItemTypes.RecoverableItemsPurges:
                case ItemTypes.RecoverableItemsVersions:
                case ItemTypes.RecoverableItemsDiscoveryHolds:
                case ItemTypes.RecoverableItemsLitigationHolds:
                case ItemTypes.RecoverableItemsSubstrateHolds:
                case ItemTypes.RecoverableItemsRoot:
                case ItemTypes.RecoverableItemsVoiceMail:
                case ItemTypes.RecoverableItemsAudits:
                    return GetSenderForDeleteFolderInRestoreBrowser(itemDataSync, parentFolderTypes);
                default:
                    return DoGetSenderForRestoreBrowser(itemDataSync, parentFolderTypes);
            }
        }

        protected virtual string GetSenderForDeleteFolderInRestoreBrowser(IItemDataSync itemDataSync, ItemTypes parentFolderTypes)
        {
            return itemDataSync.Sender;
        }

        protected virtual string DoGetSenderForRestoreBrowser(IItemDataSync itemDataSync, ItemTypes parentFolderTypes)
        {
            return itemDataSync.Sender;
        }

        /// <summary>
        /// The exact item class is tried first, then prefixes for levels 2 to 4, and the first
        /// non-empty prefix that is a key wins. Helpers are shared instances, so every item of a
        /// class gets the same object. The dictionary uses its default ordinal, case-sensitive
        /// comparison, and a null itemClass makes TryGetValue throw.
        /// </summary>
        public static ItemHelperBase GetItemHelper(string itemClass,bool isShowWarning=false)
        {
            ItemHelperBase helper = null;
            if (_helperDic.TryGetValue(itemClass, out helper))
            {
                return helper;
            }
            for (int level = 2; level < 5; level++)
            {
                string prefix = ItemMapping.GetItemClassPrefix(itemClass, level, "");
                if (!string.IsNullOrEmpty(prefix) && _helperDic.TryGetValue(prefix, out helper))
                {
                    LogFactory.LogInstance.WriteLog(LogLevel.DEBUG, string.Format("get helper, and item class {0} treated as {1}.", itemClass, prefix));
                    return helper;
                }
            }
            // The fallback is logged only when the caller asks for it, and then only at DEBUG
            // level.
            if (isShowWarning) LogFactory.LogInstance.WriteLog(LogLevel.DEBUG, string.Format("item class {0} treated as {1}.", itemClass, "IPM"));
            return _commonItemHelper;
        }

        /// <summary>
        /// The integer is cast to ItemTypes without validation; a value that matches no case takes
        /// the default branch.
        /// </summary>
        public static string GetSenderForCom(IItemDataSync itemDataSync, int parentItemTypes)
        {
            return GetItemHelper(itemDataSync.ItemClass).GetSenderForRestoreBrowser(itemDataSync, (ItemTypes)parentItemTypes);
        }

        /// <summary>
        /// Returns the display name when present, otherwise the raw address as stored, and an empty
        /// string for a null address.
        /// </summary>
        public static string GetNameFromEmailAddress(EmailAddress address)
        {
            if (null == address) return string.Empty;
            else if (!string.IsNullOrEmpty(address.Name)) return address.Name;
            else return address.Address;
        }

        /// <summary>
        /// TryGetProperty overwrites the out value when it fails, so the default is assigned again
        /// afterwards.
        /// </summary>
        internal static T GetItemValue<T>(Item item, PropertyDefinitionBase property, T defaultValue = default(T))
        {
            T value = defaultValue;
            if (!item.TryGetProperty(property, out value))
            {
                value = defaultValue;
            }
            return value;
        }

        /// <summary>
        /// The converter runs only when the property was found; otherwise defaultValue is returned
        /// unchanged.
        /// </summary>
        internal static string GetItemValue<T>(Item item, PropertyDefinitionBase property, Func<T, string> GetStr, string defaultValue = "")
        {
            T prop;
            prop = default(T);
            if (!item.TryGetProperty(property, out prop))            
            {
                return defaultValue;
            }
            return GetStr(prop);
        }
        /// <summary>
        /// Each property's collection is turned into a string, empty results are dropped, and the
        /// rest are joined with ";". For example, one property yielding "a;b" and another yielding
        /// "c" gives "a;b;c".
        /// </summary>
        internal static string GetReceiveNameByAtt<T>(Item item,   Func<T, string> GetStr, params PropertyDefinitionBase[] properties)
        {
            List<string> nameList = new List<string>(2);
            foreach (var att in properties)
            {
                string name = ItemHelperBase.GetCollectionValue<T>(item, att, GetStr);
                if (!string.IsNullOrEmpty(name))
                {
                    nameList.Add(name);
                }
            }
            if (nameList.Count > 0)return string.Join(";", nameList);
            else return string.Empty;
        }
        /// <summary>
        /// Reads the property as a non-nullable DateTime and wraps it, returning defaultValue when
        /// the read fails.
        /// </summary>
        internal static DateTime? GetTime(Item item, PropertyDefinitionBase property, DateTime? defaultValue = null)
        {
            DateTime? value = defaultValue;
            DateTime dtmoment;
            if (!item.TryGetProperty(property, out dtmoment))

            {
                value = defaultValue;
            }
            else
            {
                value = dtmoment;
            }
            return value;
        }
        /// <summary>
        /// Differs from GetTime only in reading the property directly as DateTime?.
        /// </summary>
        internal static DateTime? GetTimeNullable(Item item, PropertyDefinitionBase property, DateTime? defaultValue = null)
        {
            DateTime? value = defaultValue;
            if (!item.TryGetProperty<DateTime?>(property, out value))
            {
                value = defaultValue;
            }
            return value;
        }
        /// <summary>
        /// A missing property and an empty collection both give an empty string. Otherwise each
        /// element is converted with GetStr and the results are joined with ";".
        /// </summary>
        internal static string GetCollectionValue<T>(Item item, PropertyDefinitionBase property, Func<T, string> GetStr)
        {
            IEnumerable<T> values;
            if (!item.TryGetProperty<IEnumerable<T>>(property, out values))
            {
                return string.Empty;
            }
            return values.Count() > 0 ? string.Join(";", values.Select(m => GetStr(m))) : string.Empty;
        }

        /// <summary>
        /// Keys are item class strings, and several keys share a helper type. "IPM", "IPM.Note" and
        /// the conversation class map to EmailMessageHelper(false), while the Teams message class
        /// maps to EmailMessageHelper(true).
        /// </summary>
        static Dictionary<string, ItemHelperBase> _helperDic = new Dictionary<string, ItemHelperBase>()
        {
            {"IPM", new EmailMessageHelper(false)},
            {"IPM.Appointment", new AppointmentHelper()},
            {"IPM.Contact", new ContactHelper()},
            {"IPM.DistList", new ContactGroupHelper()},
            {"IPM.Document", new DocumentHelper()},
            {"IPM.Note", new EmailMessageHelper(false)},
            {"IPM.Note.Microsoft.Conversation", new EmailMessageHelper(false)},
            {"IPM.Post", new PostItemHelper()},
            {"IPM.Schedule.Meeting.Canceled", new AppointmentCanceledHelper()},
            {"IPM.Schedule.Meeting.Request", new AppointmentRequestHelper()},
            {"IPM.Schedule.Meeting.Resp.Neg", new AppointmentResponseHelper()},
            {"IPM.Schedule.Meeting.Resp.Pos", new AppointmentResponseHelper()},
            {"IPM.Schedule.Meeting.Resp.Tent", new AppointmentResponseHelper()},
            {"IPM.Task", new TaskHelper()},
            {"IPM.TaskRequest", new TaskHelper()},
            {"IPM.TaskRequest.Accept", new TaskHelper()},
            {"IPM.TaskRequest.Decline", new TaskHelper()},
            {"IPM.TaskRequest.Update", new TaskHelper()},
             {"IPM.SkypeTeams.Message", new EmailMessageHelper(true)}
        };
    }
}
