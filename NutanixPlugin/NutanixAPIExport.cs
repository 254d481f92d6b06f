/*
 * Exposes the plugin's operations to COM callers and catches every exception raised by the
 * manager. Each call resets err to OK, forwards to a NutanixManager and returns its result. On
 * failure it logs the stack trace, records a code and message in err, and returns a default: an
 * empty string, false or null. Connect must run first, because it builds the manager, the logger
 * and err, which are null until then. Callers read err after each call to tell a real false or
 * null result from a failure.
 */
using System;
using System.Runtime.InteropServices;
using NutanixPlugin;

namespace NutanixPlugin
{
    [ComVisible(true), Guid("0490E147-F2D2-4909-A4B8-3533D2F264D0"), ClassInterface(ClassInterfaceType.None)]
    public class NutanixAPIExport : INutanixAPIExport
    {
        /// <summary>
        /// Holds the result of the latest Connect and stays false when that attempt threw.
        /// </summary>
        private bool isConnected = false;
        private NutanixManager nm = null;
        /// <summary>
        /// One error slot shared by all methods and overwritten on each call, so read it before
        /// making the next call.
        /// </summary>
        public CErrorValue err { get; set; }
        
        /// <summary>
        /// Static, so every instance uses the logger created by the most recent Connect on any
        /// instance.
        /// </summary>
        private static LogWriter logger;
        /// <summary>
        /// Each Connect replaces the manager, logger and error value, dropping any state from an
        /// earlier connection.
        /// </summary>
        public bool Connect(string ipAddress,string username,string password,string protocol,string port)
        {
            nm = new NutanixManager();
            logger = new LogWriter();
            err = new CErrorValue();
            // Reset before the attempt so that an exception leaves the object reporting
            // disconnected.
            isConnected = false;
            nm.InitContext();
            try
            {
                isConnected = nm.connectAFS(ipAddress, username, password, protocol, port);
                if(isConnected)
                    logger.debug("caling connect to AFS successful");
                else
                    logger.debug("caling connect to AFS failed");
            }
            catch (ResponseException ex)
            {
                // ResponseException is caught before the general handler because it is also an
                // Exception; its own code and message are copied unchanged.
                logger.error(ex.StackTrace);
                updateErrorForException(ex, err);
            }
            catch (Exception ex)
            {
                logger.error(string.Format("Exception occured with message:{0}", ex.Message));
                logger.error(ex.StackTrace);
                updateException(ex, err);
            }
            return isConnected;
        }
        public bool isConnectionSuccessful()
        {
            return isConnected;
        }
        /// <summary>
        /// Copies the code and text chosen by whoever threw into the error value the caller reads.
        /// </summary>
        private void updateErrorForException(ResponseException e, CErrorValue response)
        {
            response.errorID = e.errorCode;
            response.errorMsg = e.errorMsg;
        }

        /// <summary>
        /// Uses 1011 as the single code for any failure that is not a ResponseException; ToString
        /// includes the exception type, message and stack trace.
        /// </summary>
        private void updateException(Exception e, CErrorValue response)
        {
            response.errorID = 1011;
            response.errorMsg = e.ToString();
        }

        public string checkAndCreatePartnerServer(string partnerServerId)
        {
            string psId = string.Empty;
            // Clears the previous call's error, so a success leaves err at 0 and "Ok".
            err.markOK();
            try
            {
                psId=nm.checkAndCreatePartnerServer(partnerServerId);
            }
            catch (ResponseException ex)
            {
                logger.error(ex.StackTrace);
                updateErrorForException(ex, err);
            }
            catch (Exception ex)
            {
                logger.error(string.Format("Exception occured with message:{0}", ex.Message));
                logger.error(ex.StackTrace);
                updateException(ex, err);
            }
            // Stays empty when the manager threw.
            return psId;
        }
        public bool addClientToPartnerServer(string Ip, string partnerServerID)
        {
            bool bClientAdded = false;
            err.markOK();
            try
            {
               bClientAdded= nm.addClientToPartnerServer(Ip,partnerServerID);
            }
            catch (ResponseException ex)
            {
                logger.error(ex.StackTrace);
                updateErrorForException(ex, err);
            }
            catch (Exception ex)
            {
                logger.error(string.Format("Exception occured with message:{0}", ex.Message));
                logger.error(ex.StackTrace);
                updateException(ex, err);
            }
            return bClientAdded;
        }
        public bool deletePartnerServerByID(string partnerServerID)
        {
            bool bPSDeleted = false;
            err.markOK();
            try
            {
                bPSDeleted = nm.deletePartnerServerByID(partnerServerID);
            }
            catch (ResponseException ex)
            {
                logger.error(ex.StackTrace);
                updateErrorForException(ex, err);
            }
            catch (Exception ex)
            {
                logger.error(string.Format("Exception occured with message:{0}", ex.Message));
                logger.error(ex.StackTrace);
                updateException(ex, err);
            }
            return bPSDeleted;
        }

        /// <summary>
        /// Returns null on failure, so callers must check err or the result before using the
        /// snapshot.
        /// </summary>
        public helpers.ICSnapshotInfo createMountTargetSanpshot(string targetUUID)
        {
            helpers.ICSnapshotInfo mtSnap = null;
            err.markOK();
            try
            {
                mtSnap = nm.createMountTargetSanpshot(targetUUID);
            }
            catch (ResponseException ex)
            {
                logger.error(ex.StackTrace);
                updateErrorForException(ex, err);
            }
            catch (Exception ex)
            {
                logger.error(string.Format("Exception occured with message:{0}", ex.Message));
                logger.error(ex.StackTrace);
                updateException(ex, err);
            }
            return mtSnap;
        }
        public bool deleteMountTargetSnapshot(string snapUuid)
        {
            bool bSnapDel = false;
            err.markOK();
            try
            {
                bSnapDel = nm.deleteMountTargetSnapshot(snapUuid);
            }
            catch (ResponseException ex)
            {
                logger.error(ex.StackTrace);
                updateErrorForException(ex, err);
            }
            catch (Exception ex)
            {
                logger.error(string.Format("Exception occured with message:{0}", ex.Message));
                logger.error(ex.StackTrace);
                updateException(ex, err);
            }
            return bSnapDel;
        }
        /// <summary>
        /// Returns the id of the diff built by the manager; that id is the first argument of
        /// GetNextChangedFilesList.
        /// </summary>
        public string GenerateChangedFileList(string currentSnapshot, string baseSnapshot)
        {
            string diffuuid = string.Empty;
            err.markOK();
            try
            {
                diffuuid = nm.GenerateChangedFileList(currentSnapshot, baseSnapshot);
            }
            catch (ResponseException ex)
            {
                logger.error(ex.StackTrace);
                updateErrorForException(ex, err);
            }
            catch (Exception ex)
            {
                logger.error(string.Format("Exception occured with message:{0}", ex.Message));
                logger.error(ex.StackTrace);
                updateException(ex, err);
            }
            return diffuuid;
        }
        /// <summary>
        /// Pages through a diff: pass back the token from the previous page; max_entries is
        /// forwarded as text.
        /// </summary>
        public helpers.ICCFTInfo GetNextChangedFilesList(string mountTragetSnapshotDiffUuid,
            string nextPageToken, string max_entries)
        {
            helpers.ICCFTInfo cftInfoResp = null;
            err.markOK();
            try
            {
                cftInfoResp= nm.GetNextChangedFilesList(mountTragetSnapshotDiffUuid,nextPageToken,max_entries);
            }
            catch (ResponseException ex)
            {
                logger.error(ex.StackTrace);
                updateErrorForException(ex, err);
            }
            catch (Exception ex)
            {
                logger.error(string.Format("Exception occured with message:{0}", ex.Message));
                logger.error(ex.StackTrace);
                updateException(ex, err);
            }
            return cftInfoResp;
        }
        public helpers.ICMountTargetDet GetMountTargetDetailsByName(string MountTargetName)
        {
            helpers.ICMountTargetDet mtResp = null;
            err.markOK();
            try
            {
                mtResp = nm.GetMountTargetDetailsByName(MountTargetName);
            }
            catch (ResponseException ex)
            {
                logger.error(ex.StackTrace);
                updateErrorForException(ex, err);
            }
            catch (Exception ex)
            {
                logger.error(string.Format("Exception occured with message:{0}", ex.Message));
                logger.error(ex.StackTrace);
                updateException(ex, err);
            }
            return mtResp;
        }
        /// <summary>
        /// False comes either from the manager's answer or from a caught failure; err tells the two
        /// apart.
        /// </summary>
        public bool IsTargetSnapshotExist(string snapUuid)
        {
            bool isSnapExit = false;
            err.markOK();
            try
            {
                isSnapExit=nm.IsTargetSnapshotExist(snapUuid) ;
            }
            catch (ResponseException ex)
            {
                logger.error(ex.StackTrace);
                updateErrorForException(ex, err);
            }
            catch (Exception ex)
            {
                logger.error(string.Format("Exception occured with message:{0}", ex.Message));
                logger.error(ex.StackTrace);
                updateException(ex, err);
            }
            return isSnapExit;
        }
    }
}
