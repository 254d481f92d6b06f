/*
 * Declares the interface, fixed by a GUID, through which callers drive mailbox and database work:
 * initialization, mount and dismount, restore setup, filters, account creation and status queries.
 * Strings cross as UTF-16 pointers, string arrays as SAFEARRAYs and marked flags as 4-byte BOOLs.
 * All but two methods return an int result, and structured results come back through out
 * parameters that use the sequential structs declared alongside.
 */
using System;
using System.Runtime.InteropServices;

namespace MonadMgrDlls
{
    /// <summary>
    /// COM identifies the interface by this GUID, so changing it breaks clients bound to the
    /// current value.
    /// </summary>
    [Guid("9860DE39-B8DA-47ff-BA77-0116074CCFC5")]
    public interface IMWInvoke
    {
        /// <summary>
        /// Takes two plain ints, a version number and a log level, with no strings.
        /// </summary>
        int Init(int iExchVersion,int iLogLevel);

        int MountDatabase([MarshalAs(UnmanagedType.LPWStr)] String DatabaseDN,
                          int iTimeout);
        
        int DismountDatabase([MarshalAs(UnmanagedType.LPWStr)] String DatabaseDN,
                             int iTimeout);

        int EnableDBOverwrittenForRestore([MarshalAs(UnmanagedType.LPWStr)] String DatabaseDN,
                                          Boolean bIsPublic,
                                          int iTimeout);

        int DisableDBOverwrittenForRestore([MarshalAs(UnmanagedType.LPWStr)] String DatabaseDN,
                                          Boolean bIsPublic,
                                          int iTimeout);
        
        /// <summary>
        /// MBList comes back by value in the CMMailboxList layout, so one call can carry at most
        /// 1500 mailbox entries.
        /// </summary>
        int GetMailboxTable([MarshalAs(UnmanagedType.LPWStr)] String DatabaseDN,
                            out CMMailboxList MBList,
                            int iTimeout);
        
        int GetStorageGroupCopyStatus([MarshalAs(UnmanagedType.LPWStr)] String strStorageGroup,
                                      int iTimeout);
        
        /// <summary>
        /// bIncludeFolder is a 4-byte BOOL, and the folder filters cross as one SAFEARRAY of
        /// strings.
        /// </summary>
        int SetFolderFilters([MarshalAs(UnmanagedType.Bool)]Boolean bIncludeFolder,
	                         [MarshalAs(UnmanagedType.SafeArray)] string[] FolderFiltersArray);

        /// <summary>
        /// The times are marked U8, an unsigned native type, while the managed values are signed
        /// Int64, so a negative value arrives as a large unsigned number.
        /// </summary>
        int SetMessageFilters([MarshalAs(UnmanagedType.SafeArray)] String[] SubjectKeywordsArray,
                              [MarshalAs(UnmanagedType.SafeArray)] String[] ContentsKeywordsArray,
                              [MarshalAs(UnmanagedType.SafeArray)] String[] AttachmentsKeywordsArray,
                              [MarshalAs(UnmanagedType.U8)]Int64 llStartTime,
                              [MarshalAs(UnmanagedType.U8)]Int64 llEndTime);

        /// <summary>
        /// Parameters match by position: three strings, two Int32 limits, then bValidateOnly as a
        /// BOOL.
        /// </summary>
        int SetBasicInfo([MarshalAs(UnmanagedType.LPWStr)] String GlobalCatalogServer,
                         [MarshalAs(UnmanagedType.LPWStr)] String TargetFolder,
                         [MarshalAs(UnmanagedType.LPWStr)] String ReportFile,
                         Int32 nBadItemLimits,
                         Int32 nMaxThread,
                         [MarshalAs(UnmanagedType.Bool)] Boolean bValidateOnly);

        int RestoreMailbox([MarshalAs(UnmanagedType.LPWStr)] String MailboxGuid,
                           [MarshalAs(UnmanagedType.LPWStr)] String RSGDN,
                           int iTimeout);

        /// <summary>
        /// Returns nothing, so the caller gets no result code for the cancel.
        /// </summary>
        void CancelRestoreMailbox();
        
        /// <summary>
        /// Also void, so no result code comes back.
        /// </summary>
        void DisPose();
                                   
        /// <summary>
        /// Twelve parameters in fixed order: ten strings, the BOOL, then samAccountName; reordering
        /// them would shift every value native code receives.
        /// </summary>
        int CreateMailbox([MarshalAs(UnmanagedType.LPWStr)] String Name,
                          [MarshalAs(UnmanagedType.LPWStr)] String Database,
                          [MarshalAs(UnmanagedType.LPWStr)] String OrganizationUnit,
                          [MarshalAs(UnmanagedType.LPWStr)] String password,
                          [MarshalAs(UnmanagedType.LPWStr)] String UserPrincpleName,
                          [MarshalAs(UnmanagedType.LPWStr)] String Alias,
                          [MarshalAs(UnmanagedType.LPWStr)] String DisplayName,
                          [MarshalAs(UnmanagedType.LPWStr)] String LastName,
                          [MarshalAs(UnmanagedType.LPWStr)] String FirstName,
                          [MarshalAs(UnmanagedType.LPWStr)] String Initials,
                          [MarshalAs(UnmanagedType.Bool)] Boolean ResetPasswordOnLogon,
                          [MarshalAs(UnmanagedType.LPWStr)] String samAccountName);

        /// <summary>
        /// Seven strings, each a UTF-16 pointer, matched by position.
        /// </summary>
        int CreateMailUser([MarshalAs(UnmanagedType.LPWStr)] String UserName,
                           [MarshalAs(UnmanagedType.LPWStr)] String FirstName,
                           [MarshalAs(UnmanagedType.LPWStr)] String Password,
                           [MarshalAs(UnmanagedType.LPWStr)] String ExternalEmailAddress,
                           [MarshalAs(UnmanagedType.LPWStr)] String UserPrincpalName,
                           [MarshalAs(UnmanagedType.LPWStr)] String OrganizationalUni,
                           [MarshalAs(UnmanagedType.LPWStr)] String Alias);

        int EnableMailbox([MarshalAs(UnmanagedType.LPWStr)] String Database,
                          [MarshalAs(UnmanagedType.LPWStr)] String UserPrincpleName,
                          [MarshalAs(UnmanagedType.LPWStr)] String UserName,
                          [MarshalAs(UnmanagedType.LPWStr)] String Alias);

        /// <summary>
        /// ExchInfo returns a struct holding a single string pointer.
        /// </summary>
        int GetExchangeServerInfo([MarshalAs(UnmanagedType.LPWStr)] String ServerName,
                                  out CExchangeServerInfo ExchInfo);
     
        int CreateRSGGroup([MarshalAs(UnmanagedType.LPWStr)] String strRSGName,
                           [MarshalAs(UnmanagedType.LPWStr)] String strServer,
                           [MarshalAs(UnmanagedType.LPWStr)] String strLogFolder,
                           [MarshalAs(UnmanagedType.LPWStr)] String strSystemFolder,
                           int iTimeout);

        int RemoveDatabase([MarshalAs(UnmanagedType.LPWStr)] String strDBDN,
                           int iTimeout);

        int CreateRSGDB([MarshalAs(UnmanagedType.LPWStr)] String strRSGDBName,
                        [MarshalAs(UnmanagedType.LPWStr)] String strDBDNtoRecover,
                        [MarshalAs(UnmanagedType.LPWStr)] String strRSGGroupDN,
                        [MarshalAs(UnmanagedType.LPWStr)] String strEDBPath,
                        int iTimeout);

        int RemoveRSGGroup([MarshalAs(UnmanagedType.LPWStr)] String RSGDN);

        /// <summary>
        /// DBStatus returns two Int64 times followed by two BOOL flags.
        /// </summary>
        int GetDatabaseStatus([MarshalAs(UnmanagedType.LPWStr)] String strDBDN,
                              [MarshalAs(UnmanagedType.Bool)] Boolean bPublicDatabase,
                              out DatabaseStatus DBStatus);

        /// <summary>
        /// Same arrays as SetMessageFilters plus AllContentsArray, with LocaleId placed before the
        /// two U8 times.
        /// </summary>
        int SetMessageFiltersEx([MarshalAs(UnmanagedType.SafeArray)] String[] SubjectKeywordsArray,
                                [MarshalAs(UnmanagedType.SafeArray)] String[] ContentsKeywordsArray,
                                [MarshalAs(UnmanagedType.SafeArray)] String[] AttachmentsKeywordsArray,
                                [MarshalAs(UnmanagedType.SafeArray)] string[] AllContentsArray,
                                int LocaleId,
                                [MarshalAs(UnmanagedType.U8)] Int64 llStartTime,
                                [MarshalAs(UnmanagedType.U8)] Int64 llEndTime);

        /// <summary>
        /// The database list for the named server comes back through an out DatabaseInfoArray.
        /// </summary>
        int GetAllDatabaseInfo([MarshalAs(UnmanagedType.LPWStr)] String strServerName,
                               out DatabaseInfoArray DB_info_list);
    }
}
