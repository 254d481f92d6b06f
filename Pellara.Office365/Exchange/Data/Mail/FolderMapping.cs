using Pellara.Office365.Exchange.Data.Increment.Com;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Pellara.Office365.Exchange.Data.Mail
{
    /// <summary>
    /// Folder class strings and well-known folder names. FolderClassUtil matches them by exact,
    /// case-sensitive equality, so a changed value breaks every lookup keyed on it.
    /// </summary>
    public class FolderMapping
    {
        public const string None = "None";
        /// <summary>
        /// Email (IPF.Note) – used for e-mail messages and other items that use non-Exchange mail.
        /// usage: Inbox, Drafts, Sentitems, DeletedItems, Outbox
        /// </summary>
        public const string IPF_Note = "IPF.Note";

        /// <summary>
        /// Attachments (IPF.Files) – used by web site.
        /// </summary>
        public const string IPF_Files = "IPF.Files";

        /// <summary>
        /// Calendar (IPF.Appointment) – used for Microsoft® Outlook® appointments, meetings, and exceptions.
        /// It will be not sync when sync mail. it will be sync when sync calendar.
        /// </summary>
        public const string IPF_Appointment = "IPF.Appointment";

        /// <summary>
        /// Contact (IPF.Contact) – used for Outlook contacts.
        /// It will be not sync when sync mail. it will be sync when sync contact.
        /// </summary>
        public const string IPF_Contact = "IPF.Contact";

        /// <summary>
        /// Quick Contacts (IPF.Contact.MOC.QuickContacts) – quick contacts.
        /// It will be not sync when sync mail. it will be sync when sync contact.
        /// </summary>
        public const string IPF_Contact_MOC_QuickContacts = "IPF.Contact.MOC.QuickContacts";

        /// <summary>
        /// Outlook Shortcuts (IPF.ShortcutFolder) – favorites or rule folder.
        /// </summary>
        public const string IPF_ShortcutFolder = "IPF.ShortcutFolder";

        /// <summary>
        /// Journal (IPF.Journal) – Journal message set for diary function.
        /// It will be not sync when sync mail. it will be sync when sync journal.
        /// </summary>
        public const string IPF_Journal = "IPF.Journal";
        /// <summary>
        /// Notes (IPF.StickyNote) – Notes message. Notes are not supported by Exchange Server 2007; they’ll be saved on the server, but they won’t appear to users who use Outlook Web Access.
        /// It will be not sync when sync mail. it will be sync when sync Notes.
        /// </summary>
        public const string IPF_StickyNote = "IPF.StickyNote";
        /// <summary>
        /// Tasks (IPF.Task) – used for Outlook tasks.
        /// It will be not sync when sync mail. it will be sync when sync tasks.
        /// </summary>
        public const string IPF_Task = "IPF.Task";

        /// <summary>
        /// Outlook.Reminder. It will be not sync when sync mail.
        /// </summary>
        public const string IPF_Outlook_Reminder = "Outlook.Reminder";


        /// <summary>
        /// Note for OutlookHomepage.
        /// </summary>
        public const string IPF_Note_OutlookHomepage = "IPF.Note.OutlookHomepage";

        /// <summary>
        /// RSS 
        /// Windows SharePoint Services and Microsoft Exchange Server 2007 use RSS information to communicate with Microsoft® Outlook®.
        /// Note: Exchange Server 2007 does not use RSS to communicate with Outlook. This feature is retained for compatibility with earlier versions of Outlook and Exchange Server.
        /// </summary>
        public const string IPF_Configuration = "IPF.Configuration";

        /// <summary>
        /// Unknown type not defined by Microsoft Store
        /// </summary>
        public const string IPF_SkypeTeams_Message = "IPF.SkypeTeams.Message";

        /// <summary>
        /// plain text conversation item type 
        /// </summary>
        public const string IPM_SkypeTeams_Message = "IPM.SkypeTeams.Message";

        /// <summary>
        /// Unknown type not defined by Microsoft Store
        /// </summary>
        public const string IPF = "IPF";

        /// <summary>
        /// DeletedItems
        /// </summary>
        public const string WellknowFolder_DeletedItems = "DeletedItems";

        /// <summary>
        /// Outbox
        /// </summary>
        public const string WellknowFolder_Outbox = "Outbox";
        /// <summary>
        /// SentItems
        /// </summary>

        public const string WellknowFolder_SentItems = "SentItems";
        /// <summary>
        /// Inbox
        /// </summary>
        public const string WellknowFolder_Inbox = "Inbox";
        /// <summary>
        /// Drafts
        /// </summary>
        public const string WellknowFolder_Draft = "Drafts";

       /// <summary>
       /// SyncIssues
       /// </summary>
        public const string WellknowFolder_SyncIssues = "SyncIssues";

        /// <summary>
        /// Conflicts
        /// </summary>
        public const string WellknowFolder_Conflicts = "Conflicts";

        /// <summary>
        /// JunkEmail
        /// </summary>
        public const string WellknowFolder_JunkEmail = "JunkEmail";

        /// <summary>
        /// Calendar
        /// </summary>
        public const string WellknowFolder_Calendar = "Calendar";

        /// <summary>
        /// Contacts
        /// </summary>
        public const string WellknowFolder_Contacts = "Contacts";

        /// <summary>
        /// QuickContacts
        /// </summary>
        public const string WellknowFolder_QuickContacts = "QuickContacts";

        /// <summary>
        /// Journal
        /// </summary>
        public const string WellknowFolder_Journal = "Journal";

        /// <summary>
        /// Notes
        /// </summary>
        public const string WellknowFolder_Notes = "Notes";

        /// <summary>
        /// Tasks
        /// </summary>
        public const string WellknowFolder_Tasks = "Tasks";
 
        /// <summary>
        /// ConversationHistory
        /// </summary>
        public const string WellknowFolder_ConversationHistory = "ConversationHistory";
        /// <summary>
        /// Clutter
        /// </summary>
        public const string WellknowFolder_Clutter = "Clutter";

        /// <summary>
        /// TeamsMessagesData
        /// </summary>
        public const string WellknowFolder_TeamsMessagesData = "TeamsMessagesData";

        /// <summary>
        /// RecoverableItemsRoot
        /// </summary>
        public const string WellknowFolder_RecoverableItemsRoot = "RecoverableItemsRoot";

        /// <summary>
        /// RecoverableItemsDeletions
        /// </summary>
        public const string WellknowFolder_RecoverableItemsDeletions = "RecoverableItemsDeletions";

        /// <summary>
        /// RecoverableItemsVersions
        /// </summary>
        public const string WellknowFolder_RecoverableItemsVersions = "RecoverableItemsVersions";

        /// <summary>
        /// RecoverableItemsPurges
        /// </summary>
        public const string WellknowFolder_RecoverableItemsPurges = "RecoverableItemsPurges";

        /// <summary>
        /// RecoverableItemsDiscoveryHolds
        /// </summary>
        public const string WellknowFolder_RecoverableItemsDiscoveryHolds = "RecoverableItemsDiscoveryHolds";

        /// <summary>
        /// ArchiveRoot
        /// </summary>
        public const string WellknowFolder_ArchiveRoot = "ArchiveRoot";

        /// <summary>
        /// ArchiveMsgFolderRoot
        /// </summary>
        public const string WellknowFolder_ArchiveMsgFolderRoot = "ArchiveMsgFolderRoot";

        /// <summary>
        /// ArchiveDeletedItems
        /// </summary>
        public const string WellknowFolder_ArchiveArchiveDeletedItems = "ArchiveDeletedItems";

        /// <summary>
        /// ArchiveRecoverableItemsRoot
        /// </summary>
        public const string WellknowFolder_ArchiveArchiveRecoverableItemsRoot = "ArchiveRecoverableItemsRoot";

        /// <summary>
        /// ArchiveRecoverableItemsDeletions
        /// </summary>
        public const string WellknowFolder_ArchiveArchiveRecoverableItemsDeletions = "ArchiveRecoverableItemsDeletions";

        /// <summary>
        /// ArchiveRecoverableItemsVersions
        /// </summary>
        public const string WellknowFolder_ArchiveArchiveRecoverableItemsVersions = "ArchiveRecoverableItemsVersions";

        /// <summary>
        /// ArchiveRecoverableItemsPurges
        /// </summary>
        public const string WellknowFolder_ArchiveArchiveRecoverableItemsPurges = "ArchiveRecoverableItemsPurges";

        /// <summary>
        /// ArchiveRecoverableItemsDiscoveryHolds
        /// </summary>
        public const string WellknowFolder_ArchiveRecoverableItemsDiscoveryHolds = "ArchiveRecoverableItemsDiscoveryHolds";

        /// <summary>
        /// DiscoveryHolds
        /// </summary>
        public const string DisplayName_RecoverableItemsDiscoveryHolds = "DiscoveryHolds";
    }


    /// <summary>
    /// Decides whether a folder is handled and which ItemTypes it maps to, from its folder class
    /// and well-known name.
    /// </summary>
    public static class FolderClassUtil
    {
        /// <summary>
        /// checked folder is valid
        /// </summary>
        /// <param name="folderClass"></param>
        /// <returns></returns>
        public static bool IsFolderValid(string folderClass)
        {
            // A null or empty class is accepted only when the setting allows it. Otherwise it
            // falls through, logs a warning and returns false.
            if (string.IsNullOrEmpty(folderClass) && CloudConfig.Instance.EnableEmptyFolderClass)
            {
                return true;
            }
            // An exact match is required. For example, IPF.Note.Custom is not in the set and goes
            // to the prefix fallback below.
            bool valid = _validFolderClasses.Contains(folderClass);

            // if folder type is not support but the folder type's prefix is support. move to it's treat as prefix support.
            if (!valid)
            {
                // For IPF.Note.Custom the prefix is IPF.Note, which is in the prefix set, so the
                // folder is accepted with a warning.
                string prefixFolderType = GetFolderClassPrefix( folderClass);
                if (!string.IsNullOrEmpty(prefixFolderType))
                {
                    if (_validFolderClassPrefix.Contains(prefixFolderType))
                    {
                        LogFactory.LogInstance.WriteLog(LogLevel.Warn, $"{folderClass} type is treat as {prefixFolderType}.");
                        return true;
                    }
                }
                else
                {
                    // The warning is logged only when no prefix can be extracted. A prefix that
                    // exists but is not in the set returns false without logging.
                    LogFactory.LogInstance.WriteLog(LogLevel.Warn, $"{folderClass} type is not dealed.");
                }

            }
            return valid;
        }

        /// <summary>
        /// DiscoveryHolds folders are recognised by display name plus the parent's well-known name.
        /// Under RecoverableItemsRoot the result is RecoverableItemsDiscoveryHolds, and under
        /// ArchiveRecoverableItemsRoot it is ArchiveRecoverableItemsDiscoveryHolds. The out value
        /// is empty on every false return.
        /// </summary>
        public static bool IsRecoverableItemDiscoveryHolds(this string parentWellknowName, string displayName, out string wellknowNameForDiscoveryHolds)
        {
            wellknowNameForDiscoveryHolds = string.Empty;
            if (string.IsNullOrEmpty(parentWellknowName))
            {
                return false;
            }
            if (displayName == FolderMapping.DisplayName_RecoverableItemsDiscoveryHolds)
            {
                if (parentWellknowName == FolderMapping.WellknowFolder_RecoverableItemsRoot)
                {
                    wellknowNameForDiscoveryHolds = FolderMapping.WellknowFolder_RecoverableItemsDiscoveryHolds;
                    return true;
                }else if (parentWellknowName == FolderMapping.WellknowFolder_ArchiveArchiveRecoverableItemsRoot)
                {
                    wellknowNameForDiscoveryHolds = FolderMapping.WellknowFolder_ArchiveRecoverableItemsDiscoveryHolds;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first two dot-separated segments, starting at the first "IPF".
        /// IPF.Note.OutlookHomepage gives IPF.Note (start 0, dots at 3 and 8).
        /// IPF.Contact.MOC.QuickContacts gives IPF.Contact. IPF.Note and IPF give empty, because
        /// there is no second dot.
        /// </summary>
        private static string GetFolderClassPrefix(string folderClass)
        {
            if (string.IsNullOrEmpty(folderClass))
            {
                return string.Empty;
            }
            int startIndex = folderClass.IndexOf("IPF");
            if (startIndex < 0)
            {
                return string.Empty;
            }
            var index = folderClass.IndexOf(".", startIndex);
            // When the first search finds no dot it returns -1, so this search starts again at 0
            // and also returns -1.
            index = folderClass.IndexOf(".", index + 1);
            // The index can only fail this test when it is -1. A found second dot always lies
            // after startIndex.
            if (index > startIndex)
            {
                return folderClass.Substring(startIndex, index - startIndex);
            }
            return string.Empty;

        }
        /// <summary>
        /// The lookup order is well-known name, then exact folder class, then class prefix, then a
        /// default. A well-known name overrides a conflicting class.
        /// </summary>
        public static ItemTypes GetFolderType(string folderClass, string wellknowName, bool isLogNotFound = false)
        {
            ItemTypes fileType;
            if (!string.IsNullOrEmpty(wellknowName))
            {
                // priority to use wellknown name to find out folder type
                if (_wellknowNameToItemTypes.TryGetValue(wellknowName, out fileType))
                {
                    return fileType;
                }
            }

            // Classes accepted by IsFolderValid but absent from the type map, such as
            // IPF.Configuration or IPF.Files, reach the default result.
            if (!string.IsNullOrEmpty(folderClass))
            {
                // secord priority to use folder class to find out folder type
                if (_folderTypeToItemTypes.TryGetValue(folderClass, out fileType))
                {
                    return fileType;
                }
            }

            // IPF.Appointment.Birthday has no exact entry, but its prefix IPF.Appointment resolves
            // to the calendar type.
            string prefixFolderType = GetFolderClassPrefix(folderClass);
            if (!string.IsNullOrEmpty(prefixFolderType))
            {
                if (_folderTypeToItemTypes.TryGetValue(prefixFolderType, out fileType))
                {
                    if (isLogNotFound)
                    {
                        LogFactory.LogInstance.WriteLog(LogLevel.Warn, $"Folder type {folderClass} folder name {wellknowName} can't deal. but can get prefix class type, so treat the folder as {prefixFolderType}.");
                    }
                    return fileType;
                }
            }

            if (isLogNotFound)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Warn, $"Folder type {folderClass} folder name {wellknowName} can't deal. treat the folder as IPF.Note.");
            }

            // The default is the same type that IPF.Note maps to, which matches the log text
            // above.
            return ItemTypes.EX_ITEM_GUI_FOLDER;
        }

        /// <summary>
        /// Exact, case-sensitive match. A null name gives false.
        /// </summary>
        public static bool IsFolderWellknowNameValid(string wellknowName)
        {
           return _validFolderWellknowName.Contains(wellknowName);
        }

        /// <summary>
        /// valid folder classes
        /// </summary>
        private static HashSet<string> _validFolderClasses = new HashSet<string>()
        {
            FolderMapping.IPF_Note,
            FolderMapping.IPF_Appointment,
            FolderMapping.IPF_Contact,
            FolderMapping.IPF_Journal,
            FolderMapping.IPF_Task,
            FolderMapping.IPF_StickyNote,
            FolderMapping.IPF_Contact_MOC_QuickContacts,
            FolderMapping.IPF_Configuration,
            FolderMapping.IPF_Note_OutlookHomepage,
            FolderMapping.IPF_Outlook_Reminder,
            FolderMapping.IPF_ShortcutFolder,
            FolderMapping.IPF_Files,
            FolderMapping.IPF_SkypeTeams_Message,
            FolderMapping.IPF
        };

        /// <summary>
        /// valid folder class prefixes
        /// </summary>
        private static HashSet<string> _validFolderClassPrefix = new HashSet<string>()
        {
            FolderMapping.IPF_Note,
            FolderMapping.IPF_Appointment,
            FolderMapping.IPF_Contact,
            FolderMapping.IPF_Journal,
            FolderMapping.IPF_Task,
            FolderMapping.IPF_StickyNote,
            FolderMapping.IPF_Contact_MOC_QuickContacts,
            FolderMapping.IPF_Configuration,
            FolderMapping.IPF_Outlook_Reminder,
            FolderMapping.IPF_ShortcutFolder,
            FolderMapping.IPF_Files,
            FolderMapping.IPF_SkypeTeams_Message,
            FolderMapping.IPF,
        };

        /// <summary>
        /// JunkEmail, SyncIssues, Conflicts and QuickContacts are valid here but have no entry in
        /// _wellknowNameToItemTypes, so GetFolderType resolves them by folder class instead.
        /// </summary>
        private static HashSet<string> _validFolderWellknowName = new HashSet<string>()
        {
            FolderMapping.WellknowFolder_Calendar,
            FolderMapping.WellknowFolder_Contacts,
            FolderMapping.WellknowFolder_ConversationHistory,
            FolderMapping.WellknowFolder_DeletedItems,
            FolderMapping.WellknowFolder_Draft,
            FolderMapping.WellknowFolder_Inbox,
            FolderMapping.WellknowFolder_Outbox,
            FolderMapping.WellknowFolder_SentItems,
            FolderMapping.WellknowFolder_Tasks,
            FolderMapping.WellknowFolder_JunkEmail,
            FolderMapping.WellknowFolder_Journal,
            FolderMapping.WellknowFolder_Conflicts,
            FolderMapping.WellknowFolder_Notes,
            FolderMapping.WellknowFolder_QuickContacts,
            FolderMapping.WellknowFolder_SyncIssues,
            FolderMapping.WellknowFolder_Clutter,
            FolderMapping.WellknowFolder_ArchiveRoot,
            FolderMapping.WellknowFolder_ArchiveMsgFolderRoot,
            FolderMapping.WellknowFolder_ArchiveArchiveDeletedItems,
            FolderMapping.WellknowFolder_ArchiveArchiveRecoverableItemsDeletions,
            FolderMapping.WellknowFolder_ArchiveArchiveRecoverableItemsPurges,
            FolderMapping.WellknowFolder_ArchiveRecoverableItemsDiscoveryHolds,
            FolderMapping.WellknowFolder_ArchiveArchiveRecoverableItemsRoot,
            FolderMapping.WellknowFolder_ArchiveArchiveRecoverableItemsVersions,
            FolderMapping.WellknowFolder_RecoverableItemsDeletions,
            FolderMapping.WellknowFolder_RecoverableItemsPurges,
            FolderMapping.WellknowFolder_RecoverableItemsRoot,
            FolderMapping.WellknowFolder_RecoverableItemsVersions,
            FolderMapping.WellknowFolder_RecoverableItemsDiscoveryHolds,
            FolderMapping.WellknowFolder_TeamsMessagesData,
        };

        /// <summary>
        /// These are the two names that IsRecoverableItemDiscoveryHolds can output.
        /// </summary>
        private static readonly HashSet<string> _recoveryItemsHashes = new HashSet<string>()
        {
            FolderMapping.WellknowFolder_ArchiveRecoverableItemsDiscoveryHolds,
            FolderMapping.WellknowFolder_RecoverableItemsDiscoveryHolds,
        };

        /// <summary>
        /// folder class type to item types
        /// </summary>
        private static Dictionary<string, ItemTypes> _folderTypeToItemTypes = new Dictionary<string, ItemTypes>()
        {
            {FolderMapping.IPF_Note, ItemTypes.EX_ITEM_GUI_FOLDER},
            {FolderMapping.IPF_Appointment, ItemTypes.EX_ITEM_GUI_CALENDAR},
            {FolderMapping.IPF_Contact, ItemTypes.EX_ITEM_GUI_CONTACTS},
            {FolderMapping.IPF_Journal, ItemTypes.EX_ITEM_GUI_JOURNAL},
            {FolderMapping.IPF_Task, ItemTypes.EX_ITEM_GUI_TASKS},
            {FolderMapping.IPF_StickyNote, ItemTypes.EX_ITEM_GUI_NOTES},
            {FolderMapping.IPF_Contact_MOC_QuickContacts, ItemTypes.EX_ITEM_GUI_CONTACTS},
            {FolderMapping.IPF_SkypeTeams_Message, ItemTypes.EX_ITEM_GUI_TeamsMessagesData},
            {FolderMapping.IPF, ItemTypes.EX_ITEM_GUI_TeamsMessagesData},
        };

        /// <summary>
        /// wellknown name to item types
        /// </summary>
        private static Dictionary<string, ItemTypes> _wellknowNameToItemTypes = new Dictionary<string, ItemTypes>()
        {
                        {FolderMapping.WellknowFolder_Calendar, ItemTypes.EX_ITEM_GUI_CALENDAR},
            {FolderMapping.WellknowFolder_Contacts, ItemTypes.EX_ITEM_GUI_CONTACTS},
            {FolderMapping.WellknowFolder_ConversationHistory, ItemTypes.EX_ITEM_GUI_CONVERSATION_FOLDER},
            {FolderMapping.WellknowFolder_DeletedItems, ItemTypes.EX_ITEM_GUI_DELETED_ITEMS},
            {FolderMapping.WellknowFolder_Draft, ItemTypes.EX_ITEM_GUI_DRAFT},
            {FolderMapping.WellknowFolder_Inbox, ItemTypes.EX_ITEM_GUI_INBOX},
            {FolderMapping.WellknowFolder_Journal, ItemTypes.EX_ITEM_GUI_JOURNAL},
            {FolderMapping.WellknowFolder_Notes, ItemTypes.EX_ITEM_GUI_NOTES},
            {FolderMapping.WellknowFolder_Outbox, ItemTypes.EX_ITEM_GUI_OUTBOX},
            {FolderMapping.WellknowFolder_SentItems, ItemTypes.EX_ITEM_GUI_SENT_ITEMS},
            {FolderMapping.WellknowFolder_Tasks, ItemTypes.EX_ITEM_GUI_TASKS},
            {FolderMapping.WellknowFolder_Clutter, ItemTypes.EX_ITEM_GUI_CLUTTER_FOLDER},
            {FolderMapping.WellknowFolder_RecoverableItemsRoot, ItemTypes.EX_ITEM_GUI_RECOVERY_ROOT},
            {FolderMapping.WellknowFolder_RecoverableItemsDeletions, ItemTypes.EX_ITEM_GUI_RECOVERY_DELETIONS},
            {FolderMapping.WellknowFolder_RecoverableItemsPurges, ItemTypes.EX_ITEM_GUI_RECOVERY_PURGES},
            {FolderMapping.WellknowFolder_RecoverableItemsVersions, ItemTypes.EX_ITEM_GUI_RECOVERY_VERSIONS},
            {FolderMapping.WellknowFolder_RecoverableItemsDiscoveryHolds, ItemTypes.EX_ITEM_GUI_RECOVERY_DiscoveryHolds},
            {FolderMapping.WellknowFolder_ArchiveRoot, ItemTypes.EX_ITEM_GUI_ARCHIVE_ROOT},
            {FolderMapping.WellknowFolder_ArchiveMsgFolderRoot, ItemTypes.EX_ITEM_GUI_ARCHIVE_FOLDER_ROOT},
            {FolderMapping.WellknowFolder_ArchiveArchiveDeletedItems, ItemTypes.EX_ITEM_GUI_ARCHIVE_DELETE_ITEMS},
            {FolderMapping.WellknowFolder_ArchiveArchiveRecoverableItemsDeletions, ItemTypes.EX_ITEM_GUI_ARCHIVE_RECOVERY_DELETIONS},
            {FolderMapping.WellknowFolder_ArchiveArchiveRecoverableItemsPurges, ItemTypes.EX_ITEM_GUI_ARCHIVE_RECOVERY_PURGES},
            {FolderMapping.WellknowFolder_ArchiveArchiveRecoverableItemsRoot, ItemTypes.EX_ITEM_GUI_ARCHIVE_RECOVERY_ROOT},
            {FolderMapping.WellknowFolder_ArchiveArchiveRecoverableItemsVersions, ItemTypes.EX_ITEM_GUI_ARCHIVE_RECOVERY_VERSIONS},
            {FolderMapping.WellknowFolder_ArchiveRecoverableItemsDiscoveryHolds, ItemTypes.EX_ITEM_GUI_ARCHIVE_RECOVERY_DiscoveryHolds},
            {FolderMapping.WellknowFolder_TeamsMessagesData, ItemTypes.EX_ITEM_GUI_TeamsMessagesData},
        };
    }

    /// <summary>
    /// for msg to get display name and folder type.
    /// </summary>
    public class FolderDataBaseDefault : IFolderDataBase
    {
        /// <summary>
        /// A new instance always starts with the IPF.Note folder type, while DisplayName stays null
        /// until it is set.
        /// </summary>
        public static readonly string FolderDefaultType = FolderMapping.IPF_Note;
        public FolderDataBaseDefault()
        {
            FolderType = FolderDefaultType;
        }
        public string DisplayName { get; set; }

        public string FolderType { get; set; }
    }
}
