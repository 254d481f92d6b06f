/*
 * Exposes SharePoint backup, browse and restore operations to COM clients and hands every call to
 * one IPellaraSharePointBase implementation held in Instance. The constructor picks
 * PellaraSharePointNew, and SetDbVersion can swap it for PellaraSharePointOld before any work
 * begins. The run methods pass their local folder or session path through
 * Util.IOEx.SetMountVolPath first. Most methods that end a browse, backup or restore then call
 * InitDisposeStaticObject.DisposeObject to release shared static state. The multi-site and
 * restore-to-site variants catch every exception, still release that state, and return -1 in its
 * place.
 */
using System;
using System.Runtime.InteropServices;
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Resource;
using Microsoft.SharePoint.Client;
using Util = Pellara.Office365.Exchange.Util;

namespace SharePointCom
{
    /// <summary>
    /// With ClassInterfaceType.None, COM sees only the members of the implemented interfaces and no
    /// generated class interface; the Guid and ProgId fix the CLSID and the name clients use to
    /// create the object.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("eba9229c-24c2-4e2c-9ea7-3cc03dbeabe0")]
    [ProgId("SharePointCom.PellaraSharePoint")]
    [ComVisible(true)]
    public class PellaraSharePoint : ISharePoint, ISPEventSink
    {
        /// <summary>
        /// Callers that never call SetDbVersion run against PellaraSharePointNew.
        /// </summary>
        public PellaraSharePoint()
        {
            Instance = new PellaraSharePointNew();
        }

        /// <summary>
        /// Only versionNumber 0 causes a switch, and only while the current instance is
        /// PellaraSharePointNew. Once the instance is PellaraSharePointOld, the type test fails, so
        /// there is no way back. Every other member acts on whatever instance is current, so this
        /// should be called before any of them.
        /// </summary>
        public void SetDbVersion(int versionNumber)
        {
            if (Instance is PellaraSharePointNew)
            {
                if (versionNumber == 0)
                {
                    Instance = new PellaraSharePointOld();
                }
            }
        }


        /// <summary>
        /// Starts as null, but the constructor always assigns it before any member can run.
        /// </summary>
        private IPellaraSharePointBase Instance = null;

        ///#region ISPEventSource Members

        public void addObserver(string topic, ISPObserver observer)
        {
            // Observer registration is forwarded as-is, so observers belong to the instance that
            // is current when they are added.
            Instance.addObserver(topic, observer);
        }

        ///#endregion

        ///#region ISharePoint Members

        public int BeginBrowseForBackup(string rootSiteUrl, string userName, string password, out SharePointObject rootObject)
        {
            // Both the result code and the out root object come straight from the implementation.
            // Static state is not released here; EndBrowseForBackup does that when the browse
            // session ends.
            return Instance.BeginBrowseForBackup(rootSiteUrl, userName, password, out rootObject);
        }

        public int BeginBrowseForRestore(string rootSiteUrl, string userName, string password, out SharePointObject rootObject)
        {
            return Instance.BeginBrowseForRestore(rootSiteUrl, userName, password, out rootObject);
        }

        /// <summary>
        /// Authenticates with a client id and certificate data and password instead of a user
        /// password, and also forwards the separate machine user, password and domain.
        /// </summary>
        public int BeginBrowseForBackupMFA(string rootSiteUrl, string userName, string clientId, string certificateData, string certificatePassword, out SharePointObject rootObject, string machineUserName, string MachinePassword, string MachineDomain)
        {
            return Instance.BeginBrowseForBackupMFA(rootSiteUrl, userName, clientId, certificateData, certificatePassword, out rootObject, machineUserName, MachinePassword, MachineDomain);
        }

        /// <summary>
        /// siteType is passed through unchanged; its meaning is decided by the implementation.
        /// </summary>
        public int BeginBrowseForBackupMultipleSite(string userName, string password, out ISharePointObjectCollection sitecollectionobj, string siteType)
        {
            return Instance.BeginBrowseForBackupMultipleSite(userName, password, out sitecollectionobj, siteType);
        }

        public int BeginBrowseForBackupMultipleSiteMFA(string userName, string clientId, string certificateData, string certificatePassword, out ISharePointObjectCollection sitecollectionobj, string siteType, string muser, string mpassword, string mdomain)
        {
            return Instance.BeginBrowseForBackupMultipleSiteMFA(userName, clientId, certificateData, certificatePassword, out sitecollectionobj, siteType, muser, mpassword, mdomain);
        }

        /// <summary>
        /// Works on an object path from an earlier browse and leaves shared static state in place
        /// for further browsing.
        /// </summary>
        public int BrowseChildrenForBackup(string spObjectPath, out ISharePointObjectCollection allChildren)
        {
            return Instance.BrowseChildrenForBackup(spObjectPath, out allChildren);
        }

        /// <summary>
        /// excludedItems lets the implementation leave chosen sites out of the auto-protect
        /// listing.
        /// </summary>
        public int AutoProtectBrowseForBackupMultipleSite(string userName, string password, string siteType, out ISharePointObjectCollection siteCollectionObj, ISharePointObjectCollection excludedItems)
        {
            return Instance.AutoProtectBrowseForBackupMultipleSite(userName, password, siteType, out siteCollectionObj, excludedItems);
        }

        public int AutoProtectBrowseForBackupMultipleSiteMFA(string userName, string clientId, string certificateData, string certificatePassword, string siteType, out ISharePointObjectCollection siteCollectionObj, ISharePointObjectCollection excludedItems)
        {
            return Instance.AutoProtectBrowseForBackupMultipleSiteMFA(userName, clientId, certificateData, certificatePassword, siteType, out siteCollectionObj, excludedItems);
        }

        public int BrowseChildrenForRestore(string localSession, SharePointObject spObject, out ISharePointObjectCollection allChildren)
        {
            // Static state is released only after a normal return. If the implementation throws,
            // the exception reaches the COM caller and DisposeObject is skipped.
            int result = Instance.BrowseChildrenForRestore(localSession, spObject, out allChildren);

            InitDisposeStaticObject.DisposeObject();

            return result;
        }

        /// <summary>
        /// itemIndex and pageSize are forwarded untouched, so the caller pages through backupItems
        /// by moving itemIndex forward by pageSize on each call.
        /// </summary>
        public int CheckMultipleSiteUserAccess(string userName, string password, ISharePointObjectCollection backupItems,
            long itemIndex, long pageSize, out ISharePointObjectCollection siteCollectionObj)
        {
            return Instance.CheckMultipleSiteUserAccess(userName, password, backupItems, itemIndex, pageSize, out siteCollectionObj);
        }

        public int CheckMultipleSiteUserAccessMFA(string userName, string clientId, string certificateData, string certificatePassword, ISharePointObjectCollection backupItems,
            long itemIndex, long pageSize, out ISharePointObjectCollection siteCollectionObj)
        {
            return Instance.CheckMultipleSiteUserAccessMFA(userName, clientId, certificateData, certificatePassword, backupItems, itemIndex, pageSize, out siteCollectionObj);
        }

        public int EndBrowseForBackup(string rootSiteUrl)
        {
            // Ends a browse begun by one of the BeginBrowse methods, then releases the static
            // objects that browsing built up.
            int result = Instance.EndBrowseForBackup(rootSiteUrl);

            InitDisposeStaticObject.DisposeObject();

            return result;
        }

        /// <summary>
        /// Returns whatever array the current instance holds for the topic.
        /// </summary>
        public ISPObserver[] getObserver(string topic)
        {
            return Instance.getObserver(topic);
        }

        public void removeObserver(string topic, ISPObserver observer)
        {
            Instance.removeObserver(topic, observer);
        }

        public int RunBackup(string rootSiteUrl, string userName, string password, bool isFull, string localDestFolder,
                              ISharePointObjectCollection backupItems)
        {
            // The path is passed by ref, so SetMountVolPath may rewrite localDestFolder. It must
            // run before the implementation receives the folder.
            Util.IOEx.SetMountVolPath(ref localDestFolder);

            // No try/catch wraps this call, so an exception propagates and the DisposeObject call
            // below is not reached.
            int result = Instance.RunBackup(rootSiteUrl, userName, password, isFull, localDestFolder, backupItems);

            // dispose object like user profile etc.
            InitDisposeStaticObject.DisposeObject();

            return result;
        }

        public int RunBackupMFA(string rootSiteUrl, string userName, string clientId, string certificateData, string certificatePassword, bool isFull, string localDestFolder,
                              ISharePointObjectCollection backupItems)
        {
            Util.IOEx.SetMountVolPath(ref localDestFolder);

            int result = Instance.RunBackupMFA(rootSiteUrl, userName, clientId, certificateData, certificatePassword, isFull, localDestFolder, backupItems);

            // dispose object like user profile etc.
            InitDisposeStaticObject.DisposeObject();

            return result;
        }

        /// <summary>
        /// Auto protect sites backup
        /// </summary>
        public int RunBackupMultipleSite(string userName, string password, bool isFull, string localDestFolder,
                                         IRootSiteUrlCollection backupItems, bool isAutoProtected,
                                         ISharePointObjectCollection excludedItems, string siteType)
        {
            // Any exception from path handling or the backup is swallowed. Static state is still
            // released, and -1 is returned instead of the exception.
            try
            {
                Util.IOEx.SetMountVolPath(ref localDestFolder);

                int result = Instance.RunBackupMultipleSite(userName, password, isFull, localDestFolder, backupItems, isAutoProtected, excludedItems, siteType);

                // dispose object like user profile etc.
                InitDisposeStaticObject.DisposeObject();

                return result;
            }
            catch (System.Exception)
            { InitDisposeStaticObject.DisposeObject(); }

            // Reached only through the catch block, because the try block returns on success.
            return -1;
        }

        public int RunBackupMultipleSiteMFA(string userName, string clientId, string certificateData, string certificatePassword, bool isFull, string localDestFolder,
                                         IRootSiteUrlCollection backupItems, bool isAutoProtected,
                                         ISharePointObjectCollection excludedItems, string siteType)
        {
            try
            {
                // Same flow as RunBackupMultipleSite, with certificate-based credentials in place
                // of a password.
                Util.IOEx.SetMountVolPath(ref localDestFolder);

                int result = Instance.RunBackupMultipleSiteMFA(userName, clientId, certificateData, certificatePassword, isFull, localDestFolder, backupItems, isAutoProtected, excludedItems, siteType);

                // dispose object like user profile etc.
                InitDisposeStaticObject.DisposeObject();

                return result;
            }
            catch (System.Exception)
            { InitDisposeStaticObject.DisposeObject(); }

            return -1;
        }

        public int RunRestoreToDisk(string localSession, string localDestFolder, string restoreOptions,
                                    ISharePointObjectCollection restoreItems)
        {
            // In restores, it is the backup session path that goes through SetMountVolPath, while
            // localDestFolder is passed on as given.
            Util.IOEx.SetMountVolPath(ref localSession);

            // Without a try/catch, an exception here skips DisposeObject, unlike the
            // restore-to-site variants below.
            int result = Instance.RunRestoreToDisk(localSession, localDestFolder, restoreOptions, restoreItems);

            InitDisposeStaticObject.DisposeObject();

            return result;
        }

        public int RunRestoreToNewSite(string rootSiteUrl, string userName, string password, string localSession,
                                   string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            // Any failure becomes -1 after the static state is released.
            try
            {
                Util.IOEx.SetMountVolPath(ref localSession);

                int result = Instance.RunRestoreToNewSite(rootSiteUrl, userName, password, localSession, restoreOptions, restoreItems);

                InitDisposeStaticObject.DisposeObject();

                return result;
            }
            catch (System.Exception)
            { InitDisposeStaticObject.DisposeObject(); }

            return -1;
        }

        /// <summary>
        /// This variant takes a certificate path and password plus an authenticationMethod string,
        /// which is forwarded to the implementation uninterpreted.
        /// </summary>
        public int RunRestoreToNewSiteMFA(string rootSiteUrl, string userName, string clientId, string certPath, string certPass, string localSession,
                                   string restoreOptions, ISharePointObjectCollection restoreItems, string authenticationMethod)
        {
            try
            {
                Util.IOEx.SetMountVolPath(ref localSession);

                int result = Instance.RunRestoreToNewSiteMFA(rootSiteUrl, userName, clientId, certPath, certPass, localSession, restoreOptions, restoreItems, authenticationMethod);

                InitDisposeStaticObject.DisposeObject();

                return result;
            }
            catch (System.Exception)
            { InitDisposeStaticObject.DisposeObject(); }

            return -1;
        }

        public int RunRestoreToOriginal(string rootSiteUrl, string userName, string password, string localSession,
                                   string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            try
            {
                Util.IOEx.SetMountVolPath(ref localSession);

                // Restores into the site given by rootSiteUrl, using the session found at the
                // rewritten localSession path.
                int result = Instance.RunRestoreToOriginal(rootSiteUrl, userName, password, localSession, restoreOptions, restoreItems);

                InitDisposeStaticObject.DisposeObject();

                return result;
            }
            catch (System.Exception)
            { InitDisposeStaticObject.DisposeObject(); }

            return -1;
        }

        public int RunRestoreToOriginalMFA(string rootSiteUrl, string userName, string clientId, string certificateData, string certificatePassword, string localSession,
                                   string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            try
            {
                Util.IOEx.SetMountVolPath(ref localSession);

                int result = Instance.RunRestoreToOriginalMFA(rootSiteUrl, userName, clientId, certificateData, certificatePassword, localSession, restoreOptions, restoreItems);

                InitDisposeStaticObject.DisposeObject();

                return result;
            }
            catch (System.Exception)
            { InitDisposeStaticObject.DisposeObject(); }

            return -1;
        }

        /// <summary>
        /// Unlike the single-site RunRestoreToDisk, this one catches exceptions and returns -1.
        /// </summary>
        public int RunRestoreToDiskMultiSite(string localSession, string localDestFolder, string restoreOptions, IRootSiteUrlCollection restoreItems)
        {
            try
            {
                Util.IOEx.SetMountVolPath(ref localSession);

                int result = Instance.RunRestoreToDiskMultiSite(localSession, localDestFolder, restoreOptions, restoreItems);

                InitDisposeStaticObject.DisposeObject();

                return result;
            }
            catch (System.Exception)
            { InitDisposeStaticObject.DisposeObject(); }

            return -1;
        }

        public int RunRestoreToOriginalMultiSite(string userName, string password, string localSession,
                               string restoreOptions, IRootSiteUrlCollection restoreItems)
        {
            try
            {
                Util.IOEx.SetMountVolPath(ref localSession);

                // No root site URL is passed, because the target sites are carried in
                // restoreItems.
                int result = Instance.RunRestoreToOriginalMultiSite(userName, password, localSession, restoreOptions, restoreItems);

                InitDisposeStaticObject.DisposeObject();

                return result;
            }
            catch (System.Exception)
            { InitDisposeStaticObject.DisposeObject(); }

            return -1;
        }

        public int RunRestoreToOriginalMultiSiteMFA(string userName, string clientId, string certificateData, string certificatePassword, string localSession,
                               string restoreOptions, IRootSiteUrlCollection restoreItems)
        {
            try
            {
                Util.IOEx.SetMountVolPath(ref localSession);

                int result = Instance.RunRestoreToOriginalMultiSiteMFA(userName, clientId, certificateData, certificatePassword, localSession, restoreOptions, restoreItems);

                InitDisposeStaticObject.DisposeObject();

                return result;
            }
            catch (System.Exception)
            { InitDisposeStaticObject.DisposeObject(); }

            return -1;
        }

        /// <summary>
        /// Forwarded with no path handling or cleanup; the job id and type are recorded by the
        /// current instance only.
        /// </summary>
        public int SetJobInfo(int jobId, int jobType)
        {
            return Instance.SetJobInfo(jobId, jobType);
        }

        ///#endregion
    }
}
