/*
 * Builds two-way maps between mailbox type and group type enum values and their localized display
 * strings from the Message resources, with extension methods that look up either direction. Each
 * class fills its two dictionaries once, on the first lookup, inside a delegate passed to
 * LockWhile on the forward dictionary, and then sets a volatile flag so later calls skip that
 * step. The strings read during that first fill are kept for the rest of the process. Looking up a
 * value or string that is not in a map throws KeyNotFoundException.
 */
using System.Collections.Generic;
using Pellara.Office365.Exchange.Resource;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;

namespace Pellara.Office365.Exchange.Data.Mail
{
    public static class Office365MailboxTypeUtil
    {
        private static readonly Dictionary<Office365MailboxType, string> _typeToStr = new Dictionary<Office365MailboxType, string>();
        private static readonly Dictionary<string, Office365MailboxType> _strToType = new Dictionary<string, Office365MailboxType>();
        /// <summary>
        /// Set only after both dictionaries are filled, so a caller that sees it true also sees
        /// complete maps.
        /// </summary>
        private static volatile bool _initialized;

        public static void InitDic()
        {
            if (!_initialized)
            {
                using (var result = _typeToStr.LockWhile(() =>
                {
                    // Rechecking Count inside the delegate keeps a caller that arrives after
                    // another has filled the maps from adding the same keys again, which
                    // Dictionary.Add would reject with an exception.
                    if (_typeToStr.Count == 0)
                    {
                        // Logs the current culture next to one resolved string, showing which
                        // language the cached strings came from.
                        LogFactory.LogInstance.WriteLog(LogLevel.LL_ALLINFO, $"MailboxType:{System.Threading.Thread.CurrentThread.CurrentCulture.DisplayName},{System.Threading.Thread.CurrentThread.CurrentCulture.Name},{Message.Mailbox_Type_User}");
                        _typeToStr.Add(Office365MailboxType.User, Message.Mailbox_Type_User);
                        _typeToStr.Add(Office365MailboxType.UserAchive, Message.Mailbox_Type_User_Archive_Mailbox);
                        _typeToStr.Add(Office365MailboxType.PublicFolder, Message.Mailbox_Type_Public_Folder_Mailbox);
                        _typeToStr.Add(Office365MailboxType.GroupMailbox, Message.Mailbox_Type_GroupMailbox);
                        _typeToStr.Add(Office365MailboxType.RoomMailbox, Message.Mailbox_Type_RoomMailbox);
                        _typeToStr.Add(Office365MailboxType.EquipmentMailbox, Message.Mailbox_Type_EquipmentMailbox);
                        _typeToStr.Add(Office365MailboxType.GroupMember, Message.Mailbox_Type_GroupMember);

                        // The resource strings must be distinct, because a duplicate display
                        // string makes Add throw here.
                        _strToType.Add(Message.Mailbox_Type_User, Office365MailboxType.User);
                        _strToType.Add(Message.Mailbox_Type_User_Archive_Mailbox, Office365MailboxType.UserAchive);
                        _strToType.Add(Message.Mailbox_Type_Public_Folder_Mailbox, Office365MailboxType.PublicFolder);
                        _strToType.Add(Message.Mailbox_Type_GroupMailbox, Office365MailboxType.GroupMailbox);
                        _strToType.Add(Message.Mailbox_Type_RoomMailbox, Office365MailboxType.RoomMailbox);
                        _strToType.Add(Message.Mailbox_Type_EquipmentMailbox, Office365MailboxType.EquipmentMailbox);
                        _strToType.Add(Message.Mailbox_Type_GroupMember, Office365MailboxType.GroupMember);
                        _initialized = true;
                    }
                }))
                {

                }
            }
        }

        public static string GetOffice365MailboxTypeStr(this Office365MailboxType type)
        {
            InitDic();
            // The indexer throws KeyNotFoundException for an enum value that has no entry in the
            // map.
            return _typeToStr[type];
        }

        public static Office365MailboxType GetOffice365MailboxType( this string mailboxTypeStr)
        {
            InitDic();
            // The string must equal the localized text exactly as cached, including case, or the
            // lookup throws KeyNotFoundException.
            return _strToType[mailboxTypeStr];
        }
    }

    public static class Office365GroupTypeUtil
    {
        private static readonly Dictionary<Office365GroupType, string> _typeToStr = new Dictionary<Office365GroupType, string>();
        private static readonly Dictionary<string, Office365GroupType> _strToType = new Dictionary<string, Office365GroupType>();
        private static volatile bool _initialized;

        /// <summary>
        /// Follows the same once-only, flag-guarded fill as the mailbox type maps, applied to the
        /// four group types.
        /// </summary>
        public static void InitDic()
        {
            if (!_initialized)
            {
                using (var result = _typeToStr.LockWhile(() =>
                {
                    if (_typeToStr.Count == 0)
                    {
                        LogFactory.LogInstance.WriteLog(LogLevel.LL_ALLINFO, $"GroupType:{System.Threading.Thread.CurrentThread.CurrentCulture.DisplayName},{System.Threading.Thread.CurrentThread.CurrentCulture.Name},{Message.Mailbox_Type_User}");
                        _typeToStr.Add(Office365GroupType.Distribution, Message.Group_Type_Distribution);
                        _typeToStr.Add(Office365GroupType.EmailEnabledSecurity, Message.Group_Type_Email_Enabled_Security);
                        _typeToStr.Add(Office365GroupType.Microsoft365, Message.Group_Type_Microsoft_365);
                        _typeToStr.Add(Office365GroupType.Security, Message.Group_Type_Security);
                        _strToType.Add(Message.Group_Type_Distribution, Office365GroupType.Distribution);
                        _strToType.Add(Message.Group_Type_Email_Enabled_Security, Office365GroupType.EmailEnabledSecurity);
                        _strToType.Add(Message.Group_Type_Microsoft_365, Office365GroupType.Microsoft365);
                        _strToType.Add(Message.Group_Type_Security, Office365GroupType.Security);
                        _initialized = true;
                    }
                }))
                {

                }
            }
        }

        public static string GetOffice365GroupTypeStr(this Office365GroupType type)
        {
            InitDic();
            // The indexer throws KeyNotFoundException for a group type that has no entry in the
            // map.
            return _typeToStr[type];
        }

        public static Office365GroupType GetOffice365GroupType(this string mailboxTypeStr)
        {
            InitDic();
            // Matching is exact against the cached localized strings, and an unknown string throws
            // KeyNotFoundException.
            return _strToType[mailboxTypeStr];
        }
    }
}
