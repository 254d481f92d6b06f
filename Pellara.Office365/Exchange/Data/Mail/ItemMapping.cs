/*
 * Resolves a mailbox item's class string to an ItemTypes category. An exact match in the primary
 * table is tried first, then an exact match in the extended table. After that it tries shorter and
 * shorter "IPM" prefixes of the class against both tables, and falls back to the message type when
 * nothing matches. Separately, it lazily builds a pair of maps between ItemClass enum values and
 * dotted strings, and whichever map property is read first fills both.
 */
using System.Collections.Generic;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Data.Increment.Com;
using Pellara.Office365.Log;
namespace Pellara.Office365.Exchange.Data.Mail
{
    public class ItemMapping
    {
        /// <summary>
        /// GetItemClassPrefix anchors its prefix search at the first occurrence of this text.
        /// </summary>
        public const string IPM = "IPM";

        //Applications may define additional types by using the message class prefix "IPM.Task." followed by the type name.
        //They may also assign a display form for that type that is based on Outlook Item (IPM.Task.Post.Outlook.My)
        public const string IPM_Note = "IPM.Note";

        public const string IPM_Appointment = "IPM.Appointment";
        public const string IPM_Contact = "IPM.Contact";
        public const string IPM_Task = "IPM.Task";
        public const string IPM_DistList = "IPM.DistList";
        public const string IPM_Activity = "IPM.Activity";
        public const string IPM_Document = "IPM.Document";
        public const string IPM_OLE_Class = "IPM.OLE.Class";
        public const string IPM_Post = "IPM.Post";
        public const string IPM_Note_IMC_Notification = "IPM.Note.IMC.Notification";
        public const string IPM_Note_Rules_Oof_Template_Microsoft = "IPM.Note.Rules.Oof.Template.Microsoft";
        public const string IPM_Note_Secure = "IPM.Note.Secure";
        public const string IPM_Note_Secure_Sign = "IPM.Note.Secure.Sign";
        public const string IPM_Note_Rules_ReplyTemplate_Microsoft = "IPM.Note.Rules.ReplyTemplate.Microsoft";
        public const string IPM_Note_Microsoft_Conversation = "IPM.Note.Microsoft.Conversation";
        public const string IPM_StickyNote = "IPM.StickyNote";
        public const string IPM_Recall_Report = "IPM.Recall.Report";
        public const string IPM_Outlook_Recall = "IPM.Outlook.Recall";
        public const string IPM_Remote = "IPM.Remote";
        public const string IPM_Report = "IPM.Report";
        public const string IPM_Resend = "IPM.Resend";
        public const string IPM_Schedule_Meeting_Canceled = "IPM.Schedule.Meeting.Canceled";
        public const string IPM_Schedule_Meeting_Request = "IPM.Schedule.Meeting.Request";
        public const string IPM_Schedule_Meeting_Resp_Neg = "IPM.Schedule.Meeting.Resp.Neg";
        public const string IPM_Schedule_Meeting_Resp_Pos = "IPM.Schedule.Meeting.Resp.Pos";
        public const string IPM_Schedule_Meeting_Resp_Tent = "IPM.Schedule.Meeting.Resp.Tent";
        public const string IPM_TaskRequest_Accept = "IPM.TaskRequest.Accept";
        public const string IPM_TaskRequest_Decline = "IPM.TaskRequest.Decline";
        public const string IPM_TaskRequest = "IPM.TaskRequest";
        public const string IPM_TaskRequest_Update = "IPM.TaskRequest.Update";
        public const string IPM_SkypeTeams_Message = "IPM.SkypeTeams.Message";
        public static ItemMapping Instance = new ItemMapping();

        #region Email GUI and Item Convert

        /// <summary>
        /// The primary table holds exact matches that resolve silently, without logging.
        /// </summary>
        private static Dictionary<string, ItemTypes> _itemClassToItemTypes = new Dictionary<string, ItemTypes>
        {
            {IPM_Appointment, ItemTypes.EX_ITEM_GUI_CALENDAR},
            {IPM_Contact, ItemTypes.EX_ITEM_GUI_CONTACTS},
            {IPM_DistList, ItemTypes.EX_ITEM_GUI_CONTACTS_GROUP},
            {IPM_Task, ItemTypes.EX_ITEM_GUI_TASK_ITEM},
            {IPM_Note, ItemTypes.EX_ITEM_GUI_Message},
            {IPM_StickyNote, ItemTypes.EX_ITEM_GUI_NOTE_ITEM},
            {IPM_SkypeTeams_Message, ItemTypes.EX_ITEM_GUI_Message},
        };

        /// <summary>
        /// The extended table holds variant classes; a match here is logged when isWarning is set,
        /// and prefix passes check this table before the primary one.
        /// </summary>
        private static Dictionary<string, ItemTypes> _itemClassToItemTypesEx = new Dictionary<string, ItemTypes>
        {
            {IPM_Document, ItemTypes.EX_ITEM_GUI_Message},
            {IPM_Note_IMC_Notification, ItemTypes.EX_ITEM_GUI_Message},
            {IPM_Note_Rules_Oof_Template_Microsoft, ItemTypes.EX_ITEM_GUI_Message},
            {IPM_Note_Rules_ReplyTemplate_Microsoft, ItemTypes.EX_ITEM_GUI_Message},
            {IPM_Note_Secure, ItemTypes.EX_ITEM_GUI_Message},
            {IPM_Note_Secure_Sign, ItemTypes.EX_ITEM_GUI_Message},
            {IPM_OLE_Class, ItemTypes.EX_ITEM_GUI_Message},
            {IPM_Outlook_Recall, ItemTypes.EX_ITEM_GUI_Message},
            {IPM_Post, ItemTypes.EX_ITEM_GUI_Message},
            {IPM_Recall_Report, ItemTypes.EX_ITEM_GUI_Message},
            {IPM_Remote, ItemTypes.EX_ITEM_GUI_Message},
            {IPM_Report, ItemTypes.EX_ITEM_GUI_Message},
            {IPM_Resend, ItemTypes.EX_ITEM_GUI_Message},
            {IPM_Schedule_Meeting_Canceled, ItemTypes.EX_ITEM_GUI_Message},
            {IPM_Schedule_Meeting_Request, ItemTypes.EX_ITEM_GUI_Message},
            {IPM_Schedule_Meeting_Resp_Neg, ItemTypes.EX_ITEM_GUI_Message},
            {IPM_Schedule_Meeting_Resp_Pos, ItemTypes.EX_ITEM_GUI_Message},
            {IPM_Schedule_Meeting_Resp_Tent, ItemTypes.EX_ITEM_GUI_Message},
            {IPM_TaskRequest, ItemTypes.EX_ITEM_GUI_TASKS},
            {IPM_TaskRequest_Accept, ItemTypes.EX_ITEM_GUI_TASKS},
            {IPM_TaskRequest_Decline, ItemTypes.EX_ITEM_GUI_TASKS},
            {IPM_TaskRequest_Update, ItemTypes.EX_ITEM_GUI_TASKS},
            {IPM_Note_Microsoft_Conversation, ItemTypes.EX_ITEM_GUI_CONVERSATION_ITEM},
        };

        /// <summary>
        /// Both caches are assigned together by whichever property is read first, so both are
        /// either null or both filled.
        /// </summary>
        private static Dictionary<ItemClass, string> _itemClassToString = null;
        private static Dictionary<string, ItemClass> _strToItemClass = null;
        private static Dictionary<ItemClass, string> ItemClassToString
        {
            get
            {
                if (_itemClassToString == null)
                {
                    var itemClassToString = new Dictionary<ItemClass, string>();
                    var strToItemClass = new Dictionary<string, ItemClass>();
                    // Each enum name has its underscores turned into dots, so a member named A_B
                    // maps to and from "A.B".
                    foreach (ItemClass itemClass in System.Enum.GetValues(typeof(ItemClass)))
                    {
                        var itemString = System.Enum.GetName(typeof(ItemClass), itemClass).Replace("_", ".");
                        itemClassToString.Add(itemClass, itemString);
                        strToItemClass.Add(itemString, itemClass);
                    }
                    // The fields are assigned only after both locals are completely filled, so a
                    // reader never sees a half-built dictionary.
                    _itemClassToString = itemClassToString;
                    _strToItemClass = strToItemClass;
                }
                return _itemClassToString;
            }
        }

        /// <summary>
        /// The isWarning flag controls only the logging and never the result. A null ItemClass
        /// throws from the first dictionary lookup.
        /// </summary>
        public static ItemTypes GetItemTypes(IItemDataSync itemData, bool isWarning = false)
        {
            ItemTypes itemTypes;
            if (_itemClassToItemTypes.TryGetValue(itemData.ItemClass, out itemTypes))
            {
                return itemTypes;
            }
            if (_itemClassToItemTypesEx.TryGetValue(itemData.ItemClass, out itemTypes))
            {
                if (isWarning)
                {
                    LogFactory.LogInstance.WriteLog(LogLevel.LL_DETAIL,
                        $"item [{itemData.DisplayName}] [{itemData.Location}] 's class is [{itemData.ItemClass}], will be treated as [{itemTypes}].");
                }
                return itemTypes;
            }
            // Passes run with dot counts 5, 4, 3 and 2, so longer prefixes win over shorter ones.
            // For "IPM.Note.Custom.X", passes 5 to 3 all yield "IPM.Note.Custom", which is in
            // neither table, and pass 2 yields "IPM.Note", which resolves through the primary
            // table.
            var findDotCount = 5;
            do
            {
                var itemClassPrefix = GetItemClassPrefix(itemData.ItemClass, findDotCount);
                if (_itemClassToItemTypesEx.TryGetValue(itemClassPrefix, out itemTypes))
                {
                    if (isWarning)
                    {
                        LogFactory.LogInstance.WriteLog(LogLevel.LL_DETAIL,
                            $"item [{itemData.DisplayName}] [{itemData.Location}] 's class is [{itemData.ItemClass}], by prefix [{itemClassPrefix}], will be treated as [{itemTypes}].");
                    }
                    return itemTypes;
                }

                if (_itemClassToItemTypes.TryGetValue(itemClassPrefix, out itemTypes))
                {
                    if (isWarning)
                    {
                        LogFactory.LogInstance.WriteLog(LogLevel.LL_DETAIL,
                            $"item [{itemData.DisplayName}] [{itemData.Location}] 's class is [{itemData.ItemClass}], by prefix [{itemClassPrefix}], will be treated as [{itemTypes}].");
                    }
                    return itemTypes;
                }

                findDotCount--;
            } while (findDotCount >= 2);
            if (isWarning)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.LL_DETAIL,
                    $"item [{itemData.DisplayName}] [{itemData.Location}] 's class is not dealt, will be treated as [{itemTypes}].");
            }
            // Any class not matched exactly or by prefix, including one without "IPM", is treated
            // as a message.
            return ItemTypes.EX_ITEM_GUI_Message;
        }

        /// <summary>
        /// Returns the text from "IPM" up to, but not including, the findDotCount-th dot after it,
        /// or up to the last dot when there are fewer dots. The loop body always runs once, so a
        /// count below 2 behaves like 2. For example, "IPM.Foo" gives "IPM", and "IPM" with no dot
        /// gives an empty string.
        /// </summary>
        public static string GetItemClassPrefix(string itemClass, int findDotCount = 2, string defaultValue = "")
        {
            var iPM = itemClass.IndexOf(IPM);
            if (iPM < 0)
            {
                return string.Empty;
            }
            var dot = itemClass.IndexOf(".", iPM);
            var i = 1;
            do
            {
                var temp = dot;
                // Advances to the next dot. When none remains, the position of the last dot found
                // is kept and the loop stops early.
                dot = itemClass.IndexOf(".", dot + 1);
                if (dot < 0)
                {
                    dot = temp;
                    break;
                }
                i++;
            } while (i < findDotCount);
            // The guard fails only when no dot follows "IPM", and then an empty prefix is
            // returned.
            if (dot > iPM)
            {
                return itemClass.Substring(iPM, dot - iPM);
            }
            return string.Empty;
        }

        /// <summary>
        /// This builds the same two maps as ItemClassToString, so either property's first read
        /// fills both caches.
        /// </summary>
        private static Dictionary<string, ItemClass> StrToItemClass
        {
            get
            {
                if (_strToItemClass == null)
                {
                    var itemClassToString = new Dictionary<ItemClass, string>();
                    var strToItemClass = new Dictionary<string, ItemClass>();
                    foreach (ItemClass itemClass in System.Enum.GetValues(typeof(ItemClass)))
                    {
                        var itemString = System.Enum.GetName(typeof(ItemClass), itemClass).Replace("_", ".");
                        itemClassToString.Add(itemClass, itemString);
                        strToItemClass.Add(itemString, itemClass);
                    }
                    _itemClassToString = itemClassToString;
                    _strToItemClass = strToItemClass;
                }
                return _strToItemClass;
            }
        }
        #endregion

        private static Dictionary<string, ItemTypes> ItemClassToItemTypes = new Dictionary<string, ItemTypes>();
    }

}
