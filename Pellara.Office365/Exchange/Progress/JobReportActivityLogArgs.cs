/*
 * Carries an activity log entry to subscribers: a log type, the message text, a numeric message id
 * and up to three arguments for that id. Ids come from a fixed table that maps message names to
 * offsets from a base of 14000. Most offsets are small, while some add 10000 more, so
 * Job_Progress_Information maps to 14013 but Upgrade_Db_Fails maps to 24009. GetMessageIdByName is
 * the only lookup into that table.
 */
using System;
using System.Collections.Generic;

namespace Pellara.Office365.Exchange.Progress
{
    /// <summary>
    /// restore and backup event params 
    /// </summary>
    public class JobReportActivityLogArgs : EventArgs
    {
        /// <summary>
        /// Also the id returned for any name missing from the table.
        /// </summary>
        private static readonly int _msgIdBase = 14000;
        /// <summary>
        /// Keys use the default case-sensitive string comparison, so a name must match exactly. A
        /// duplicate key here would make type initialization fail.
        /// </summary>
        private static readonly Dictionary<string, int> _messageStr2Id = new Dictionary<string, int>()
        {
             { "Account_Not_Impersonate",_msgIdBase+1 }
            ,{ "Account_UserName_Or_Password_Invalid" ,_msgIdBase+2 }
            ,{ "GetAllMailbox_Cannot_Connect_Mailbox",_msgIdBase+3 }
            ,{ "Account_Password_Incorrect",_msgIdBase+4 }
            ,{ "Account_Username_Incorrect",_msgIdBase+5 }

            ,{ "Job_Canceled",_msgIdBase+6 }
            ,{ "Disk_is_full" ,_msgIdBase+7}
            ,{ "Disk_Volume_Dismount",_msgIdBase+8 }

            ,{ "Upgrade_Db_Fails",_msgIdBase+10009 }
            ,{ "Restore_Failed_With_Details",_msgIdBase+10010 }
            , { "Unknow_message_1",_msgIdBase+11 }
            , { "Unknow_message_2",_msgIdBase+12 }
            ,{ "Job_Progress_Information",_msgIdBase+13 }
            ,{ "Backup_Uncomplete_Mailbox",_msgIdBase+10014 }
            , { "Backup_Organization_Get_All_Mailbox_Count",_msgIdBase+15 }
            , { "Backup_Organization_Delete_Deleted_Mailbox",_msgIdBase+16 }
            , { "Restore_Organization_Get_All_Mailbox_Count",_msgIdBase+17 }
            , { "Backup_Mailbox_Deleting_Start",_msgIdBase+10018 }
            , { "Backup_Mailbox_Start",_msgIdBase+10019 }
            , { "Restore_Mailbox_Start",_msgIdBase+10020 }
            , { "Mailbox_Not_Backup_Folder_Item_Warning",_msgIdBase+10021 }
            , { "Backup_Mailbox_With_Error",_msgIdBase+10022 }
            , { "Backup_Mailbox_Deleted_End",_msgIdBase+23 }
            , { "Backup_Mailbox_End",_msgIdBase+24 }
            , { "Restore_Mailbox_End",_msgIdBase+25 }
            , { "Backup_Folder_End_With_No_Item_Changed",_msgIdBase+26 }
            , { "Backup_Folder_End",_msgIdBase+27 }
            ,{ "Unable_Connect_Mailbox_With_Error",_msgIdBase+10028 }
            ,{ "Backup_Organization_Delete_Mailbox",_msgIdBase+10029 }
           
            ,{ "Backup_Mailbox_Connect_Mailbox",_msgIdBase+30  }
            ,{ "Backup_Mailbox_Skip_Folder",_msgIdBase+31  }
            ,{ "Restore_Mailbox_With_Error",_msgIdBase+32 }
            ,{ "Restore_Connect_Mailbox",_msgIdBase+33 }
            ,{ "Restore_Skip_Item",_msgIdBase+34 }
            ,{ "Backup_Folder_Exclude",_msgIdBase+35 }
            ,{ "Backup_Failed_With_Unspecific_Error", _msgIdBase+10036}
            ,{ "Mailbox_Exceed_Quota", _msgIdBase+37}
            ,{ "Public_Folder_Mailbox_Zero_Folder", _msgIdBase+38}
            ,{ "TeamsAndYammerRootFoldersRestore_Skip", _msgIdBase+39}
            ,{ "EXO_PrimarySMTP_Changed_warning", _msgIdBase+40}
        };

        /// <summary>
        /// JobProgress sets this to 0 for the periodic progress messages it builds.
        /// </summary>
        public int LogType;
        public string LogMessage;
        /// <summary>
        /// message id in log db
        /// </summary>
        public int MessageId;

        /// <summary>
        /// Arg  for message id 
        /// </summary>
        public string Arg1;
        /// <summary>
        /// Arg2 for message id 
        /// </summary>
        public string Arg2;
        /// <summary>
        /// Arg3 for message id 
        /// </summary>
        public string Arg3;

        /// <summary>
        /// Returns the id for strName, or 14000 when the name is not in the table; for example, the
        /// lowercase "job_progress_information" gives 14000. TryGetValue sets msgId to 0 on a miss,
        /// which is why it is reset to the base afterwards. A null name makes the dictionary lookup
        /// throw ArgumentNullException.
        /// </summary>
        public static int GetMessageIdByName(string strName)
        {
            var msgId = _msgIdBase;
            if (!_messageStr2Id.TryGetValue(strName, out msgId))
            {
                msgId = _msgIdBase;
            }
            return msgId;
        }
    }
}
