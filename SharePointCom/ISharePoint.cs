using System;
using System.Runtime.InteropServices;

namespace SharePointCom
{
    /// <summary>
    /// The calls the agent makes on the COM class PellaraSharePoint (ProgId "SharePointCom.PellaraSharePoint").
    /// Every job returns an int status: 0 done, -1 failed, or one of the error codes of PellaraSharePointNew
    /// (invalid user or password, access denied, invalid address, site not present or not found).
    /// Progress reaches the agent through the observers of ISPEventSink.
    /// </summary>
    [ComVisible(true)]
    [Guid("e3198a27-bf98-4bd2-9cf6-c3bb431a9d19")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISharePoint
    {
        /// <summary>
        /// the catalog version of the backups to work on: 0 for the old catalog (PellaraSharePointOld).
        /// </summary>
        void SetDbVersion(int versionNumber);

        /// <summary>
        /// PellaraSharePoint disposes its static objects after EndBrowseForBackup, not after this
        /// call, so they last through BrowseChildrenForBackup.
        /// </summary>
        int BeginBrowseForBackup(string rootSiteUrl, string userName, string password, out SharePointObject rootObject);

        int BeginBrowseForRestore(string rootSiteUrl, string userName, string password, out SharePointObject rootObject);

        /// <summary>
        /// The MFA calls take a client id and certificate data with its password in place of a user
        /// password.
        /// </summary>
        int BeginBrowseForBackupMFA(string rootSiteUrl, string userName, string clientId, string certificateData, string certificatePassword,
            out SharePointObject rootObject, string machineUserName, string machinePassword, string machineDomain);

        int BeginBrowseForBackupMultipleSite(string userName, string password, out ISharePointObjectCollection sitecollectionobj, string siteType);

        int BeginBrowseForBackupMultipleSiteMFA(string userName, string clientId, string certificateData, string certificatePassword,
            out ISharePointObjectCollection sitecollectionobj, string siteType, string muser, string mpassword, string mdomain);

        int BrowseChildrenForBackup(string spObjectPath, out ISharePointObjectCollection allChildren);

        int AutoProtectBrowseForBackupMultipleSite(string userName, string password, string siteType,
            out ISharePointObjectCollection siteCollectionObj, ISharePointObjectCollection excludedItems);

        int AutoProtectBrowseForBackupMultipleSiteMFA(string userName, string clientId, string certificateData, string certificatePassword, string siteType,
            out ISharePointObjectCollection siteCollectionObj, ISharePointObjectCollection excludedItems);

        /// <summary>
        /// PellaraSharePoint disposes its static objects after every call of this, unlike
        /// BrowseChildrenForBackup.
        /// </summary>
        int BrowseChildrenForRestore(string localSession, SharePointObject spObject, out ISharePointObjectCollection allChildren);

        int CheckMultipleSiteUserAccess(string userName, string password, ISharePointObjectCollection backupItems,
            long itemIndex, long pageSize, out ISharePointObjectCollection siteCollectionObj);

        int CheckMultipleSiteUserAccessMFA(string userName, string clientId, string certificateData, string certificatePassword, ISharePointObjectCollection backupItems,
            long itemIndex, long pageSize, out ISharePointObjectCollection siteCollectionObj);

        int EndBrowseForBackup(string rootSiteUrl);

        /// <summary>
        /// PellaraSharePoint maps localDestFolder through IOEx.SetMountVolPath before the call, so
        /// the job sees only the mapped path.
        /// </summary>
        int RunBackup(string rootSiteUrl, string userName, string password, bool isFull, string localDestFolder,
            ISharePointObjectCollection backupItems);

        int RunBackupMFA(string rootSiteUrl, string userName, string clientId, string certificateData, string certificatePassword, bool isFull, string localDestFolder,
            ISharePointObjectCollection backupItems);

        /// <summary>
        /// PellaraSharePoint catches any exception from this call, disposes its static objects and
        /// returns -1.
        /// </summary>
        int RunBackupMultipleSite(string userName, string password, bool isFull, string localDestFolder,
            IRootSiteUrlCollection backupItems, bool isAutoProtected, ISharePointObjectCollection excludedItems, string siteType);

        int RunBackupMultipleSiteMFA(string userName, string clientId, string certificateData, string certificatePassword, bool isFull, string localDestFolder,
            IRootSiteUrlCollection backupItems, bool isAutoProtected, ISharePointObjectCollection excludedItems, string siteType);

        /// <summary>
        /// Restore calls map localSession through IOEx.SetMountVolPath. localDestFolder reaches the
        /// job as given.
        /// </summary>
        int RunRestoreToDisk(string localSession, string localDestFolder, string restoreOptions, ISharePointObjectCollection restoreItems);

        int RunRestoreToNewSite(string rootSiteUrl, string userName, string password, string localSession,
            string restoreOptions, ISharePointObjectCollection restoreItems);

        int RunRestoreToNewSiteMFA(string rootSiteUrl, string userName, string clientId, string certPath, string certPass, string localSession,
            string restoreOptions, ISharePointObjectCollection restoreItems, string authenticationMethod);

        int RunRestoreToOriginal(string rootSiteUrl, string userName, string password, string localSession,
            string restoreOptions, ISharePointObjectCollection restoreItems);

        int RunRestoreToOriginalMFA(string rootSiteUrl, string userName, string clientId, string certificateData, string certificatePassword, string localSession,
            string restoreOptions, ISharePointObjectCollection restoreItems);

        int RunRestoreToDiskMultiSite(string localSession, string localDestFolder, string restoreOptions, IRootSiteUrlCollection restoreItems);

        int RunRestoreToOriginalMultiSite(string userName, string password, string localSession,
            string restoreOptions, IRootSiteUrlCollection restoreItems);

        int RunRestoreToOriginalMultiSiteMFA(string userName, string clientId, string certificateData, string certificatePassword, string localSession,
            string restoreOptions, IRootSiteUrlCollection restoreItems);

        /// <summary>
        /// the job the next calls belong to: its id names the log files.
        /// </summary>
        int SetJobInfo(int jobId, int jobType);
    }
}
