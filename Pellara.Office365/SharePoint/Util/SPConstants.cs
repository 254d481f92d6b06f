/*
 * Defines the string topics and keys sent in job progress messages, plus catalog file names and
 * negative job error codes. Topics group messages, and topic keys name the event within a topic;
 * SiteProgressManager, for example, always stamps Topic_JobCommand and chooses keys such as
 * TopicKey_BackupSitesStart or TopicKey_Error_DiskFull. The fields are static readonly rather than
 * const, so their values are read at run time instead of being copied into other assemblies when
 * those compile.
 */
using System;

namespace Pellara.Office365.SharePoint.Util
{
    /// <summary>
    /// Holds only static members; the public constructor allows instances, but they carry no state.
    /// </summary>
    public class SPConstants
    {
        public SPConstants() { }

        /// <summary>
        /// Message Topics
        /// </summary>
        public static readonly string Topic_FullBackup = "FullBackup";
        public static readonly string Topic_Restore = "Restore";
        public static readonly string Topic_IncrementalBackup = "IncrementalBackup";
        public static readonly string Topic_JobCommand = "JobCommand";
        public static readonly string Topic_FileDownload = "FileDownload";

        public static readonly string TopicKey_Cancelled = "Cancelled";

        /// <summary>
        /// Message topic keys.
        /// </summary>
        public static readonly string TopicKey_JobProgress = "JobProgress";
        public static readonly string TopicKey_JobErrorCode = "JobErrorCode";
        public static readonly string TopicKey_JobErrorMessage = "JobErrorMessage";
        /// <summary>
        /// SiteProgressManager.CatalogCopySuccess sends this key with the copied file length as a
        /// decimal string, e.g. "4096".
        /// </summary>
        public static readonly string TopicKey_TransferDataSize = "TransferDataSize";

        public static readonly string TopicKey_CurrentTotalListCount = "CurrentTotalListCount";
        public static readonly string TopicKey_BeginCalcListCount = "BeginCalcListCount";
        public static readonly string TopicKey_BackupList = "BackupList";
        public static readonly string TopicKey_BackupListCurrentCount = "BackupListCurrentCount";
        /// <summary>
        /// List, file and change progress each use a name key, a current-count key and a
        /// total-count key.
        /// </summary>
        public static readonly string TopicKey_BackupListTotalCount = "BackupListTotalCount";

        public static readonly string TopicKey_DownloadFile = "DownloadFile";
        public static readonly string TopicKey_DownloadFileCurrentCount = "DownloadFileCurrentCount";
        public static readonly string TopicKey_DownloadFileTotalCount = "DownloadFileTotalCount";

        public static readonly string TopicKey_CheckNewlyAddedSiteAndList = "CheckNewlyAddedSiteAndList";

        public static readonly string TopicKey_BackupChange = "BackupChange";
        public static readonly string TopicKey_BackupChangeCurrentCount = "BackupChangeCurrentCount";
        public static readonly string TopicKey_BackupChangeTotalCount = "BackupChangeTotalCount";

        public static readonly string TopicKey_RestoreTotalListItemCount = "RestoreTotalListItemCount";

        /// <summary>
        /// user defined 
        /// </summary>
        public static readonly string TopicKey_BeginCalcSitesCount = "BeginCalcSitesCount";
        /// <summary>
        /// The value is singular ("BackupSiteStart") while the field name is plural; messages carry
        /// the value, so renaming the field changes nothing that is sent, but changing the string
        /// does. SiteProgressManager.BackupSiteStart pairs this key with a tab-separated site name,
        /// current count and total.
        /// </summary>
        public static readonly string TopicKey_BackupSitesStart = "BackupSiteStart";
        public static readonly string TopicKey_BackupSitesEnd = "BackupSiteEnd";

        /// <summary>
        /// SharePoint job run related error message keys.
        /// </summary>

        public static readonly string TopicKey_MSG_SPNoAccessForSite = "MSG_No_Access_For_Site";
        /// <summary>
        /// These values use an upper-case MSG_ pattern unlike the field names, e.g.
        /// TopicKey_MSG_CommandMsg sends "MSG_Common_Msg".
        /// </summary>
        public static readonly string TopicKey_MSG_SPNoAccessForWeb = "MSG_No_Access_For_Web";
        public static readonly string TopicKey_MSG_SPNoAccessForWebSubLists = "MSG_No_Access_For_Web_Sub_Lists";
        public static readonly string TopicKey_MSG_SPNoAccessForWebSubWebs = "MSG_No_Access_For_Web_Sub_Webs";
        public static readonly string TopicKey_MSG_SPNoAccessForList = "MSG_No_Access_For_List";
        public static readonly string TopicKey_MSG_InvalidUseNamePswd = "MSG_Invalid_UserName_Password";
        public static readonly string TopicKey_MSG_InvalidUrl = "MSG_Invalid_Url";
        public static readonly string TopicKey_MSG_DiskFull = "MSG_Disk_Full";
        public static readonly string TopicKey_MSG_CommandMsg = "MSG_Common_Msg";
        #region list information keys

        /// <summary>
        /// Information keys for list and change totals in full and incremental backups.
        /// </summary>
        public static readonly string TopicKey_Information_ListTotalCountInFullBackup = "Information_ListTotalCountInFullBackup";
        public static readonly string TopicKey_Information_NewListTotalCountInIncrementalBackup = "Information_NewListTotalCountInIncrementalBackup";
        public static readonly string TopicKey_Information_ChangesTotalCountInIncrementalBackup = "Information_ChangesTotalCountInIncrementalBackup";

        #endregion list information keys

        #region warning message keys

        /// <summary>
        /// Warning keys; their values drop the TopicKey_ prefix, and the Skipped ones reorder
        /// words, e.g. TopicKey_Warning_SkippedToBackupList sends "Warning_BackupListSkipped".
        /// </summary>
        public static readonly string TopicKey_Warning_DownloadFile_FileNotExist = "Warning_DownloadFile_FileNotExist";
        public static readonly string TopicKey_Warning_NoListFoundInFullBackup = "Warning_NoListFoundInFullBackup";
        public static readonly string TopicKey_Warning_NoChangeFoundInIncrementalBackup = "Warning_NoChangeFoundInIncrementalBackup";
        public static readonly string TopicKey_Warning_DownloadFileFail_Generic = "Warning_DownloadFileFail_Generic";
        public static readonly string TopicKey_Warning_FailedToBackupSite = "Warning_FailedToBackupSite";
        public static readonly string TopicKey_Warning_FailedToBackupLibrary = "Warning_FailedToBackupLibrary";
        public static readonly string TopicKey_Warning_FailedToBackupList = "Warning_FailedToBackupList";
        public static readonly string TopicKey_Warning_FailedToBackupDocument = "Warning_FailedToBackupDocument";
        public static readonly string TopicKey_Warning_FailedToBackupListItem = "Warning_FailedToBackupListItem";
        public static readonly string TopicKey_Warning_FailedToBackupVersion = "Warning_FailedToBackupVersion";

        public static readonly string TopicKey_Warning_SkippedToBackupList = "Warning_BackupListSkipped";
        public static readonly string TopicKey_Warning_SkippedToBackupWeb = "Warning_BackupWebSkipped";
        public static readonly string TopicKey_Warning_SkippedFilesInBackupWeb = "Warning_FilesSkippedInBackupWeb";
        public static readonly string TopicKey_Warning_RestoreListSkipByAssertList = "Warning_RestoreListSkipByAssertList";
        public static readonly string TopicKey_Warning_RestoreListSkipByApplicationList = "Warning_RestoreListSkipByApplicationList";
        public static readonly string TopicKey_Warning_RestoreListSkipBySystemList = "Warning_RestoreListSkipBySystemList";

        #endregion warning message keys

        #region error message keys

        /// <summary>
        /// Error keys; SiteProgressManager.LogJobFailedWithExistReason sends the DiskDismount,
        /// DiskFull and JobRunExecption keys for the matching ExistReason.
        /// </summary>
        public static readonly string TopicKey_Error_RestoreFileFailed = "Error_RestoreFileFailed";
        public static readonly string TopicKey_Error_FailedToLoginSite = "Error_FailedToLoginSite";
        public static readonly string TopicKey_Error_JobRunExecption = "Error_JobRunExecption";
        public static readonly string TopicKey_Error_DiskDismount = "Error_DiskDismount";
        /// <summary>
        /// Not the same as TopicKey_MSG_DiskFull: "Error_DiskFull" and "MSG_Disk_Full" are
        /// different strings, so the two keys aren't interchangeable.
        /// </summary>
        public static readonly string TopicKey_Error_DiskFull = "Error_DiskFull";

        #endregion error message keys

        /// <summary>
        /// Message keys's remark
        /// </summary>
        public static readonly string TopicValue_JobProgress_Started = "Started";

        public static readonly string TopicValue_JobProgress_Finished = "Finished";
        public static readonly string TopicValue_Query = "Query";

        public static readonly string PathSegment_Files = "Files";

        /// <summary>
        /// The db name for sharepoint
        /// </summary>
        public static readonly string DBFileName = "SPO.cat";

        public static readonly string JobInfoTxtFileName = "JobInfo.txt";

        /// <summary>
        /// Error Codes.
        /// </summary>
        public static readonly int ErrorCode_AddListItemFailed = -101; // reserved for some unknown read-only fields such as Created and Modified

        /// <summary>
        /// Error codes are negative ints; -101, -102 and -201 are already taken, so a new code
        /// needs a value distinct from these.
        /// </summary>
        public static readonly int ErrorCode_JobCancelled = -102;

        /// <summary>
        /// Generic Exception code for backup
        /// </summary>
        public static readonly int ErrorCode_JobRunGenericExecption = -201;
    }
}
