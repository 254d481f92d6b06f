/*
 * Wraps NutanixApiV3 with logging and adds three decisions of its own. It reuses or creates a
 * partner server, confirms that a client address really appears in a partner server's access list,
 * and turns a snapshot lookup into a yes/no answer. InitContext must be called first, since it
 * creates the API object and logger that every other method uses. Exceptions from the API are not
 * caught here and pass up to the caller, which for COM clients is NutanixAPIExport. A static Main
 * lets the class run as a console check that connects and takes one snapshot.
 */
using NutanixPlugin.V3;
using NutanixPlugin.V3.Objects;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NutanixPlugin
{
    [ComVisible(true), Guid("d0e73b80-2d91-39db-a302-4edbf47fe7ed"), ClassInterface(ClassInterfaceType.None)]
    public class NutanixManager : INutanixManager
    {
        /// <summary>
        /// Created by InitContext and null until then.
        /// </summary>
        private NutanixApiV3 apiV3;
        private LogWriter logger;
        /// <summary>
        /// Each argument overrides the default setting at the same position.
        /// </summary>
        static void Main(string[] args)
        {

            NutanixManager mm = new NutanixManager();

            mm.InitContext();

            // command line: address user password protocol port mount-target-uuid
            string[] settings = { "10.60.23.72", "sample_user", "<password>", "https", "9440", "2420217e-d1ff-40e2-a6bb-b94435d66d83" };
            // Copies at most six entries, so two arguments replace only the address and user and
            // keep the other four defaults; arguments beyond the sixth are ignored.
            Array.Copy(args, settings, Math.Min(args.Length, settings.Length));
            Console.WriteLine("connected: {0}", mm.connectAFS(settings[0], settings[1], settings[2], settings[3], settings[4]));
            helpers.CSnapshotInfo snp = mm.createMountTargetSanpshot(settings[5]);
            Console.WriteLine("snapshot: {0} {1} {2}", snp.snapUUID, snp.snapName, snp.state);
        }
        public void InitContext()
        {
            apiV3 = new NutanixApiV3();
            logger = new LogWriter();
        }
        /// <summary>
        /// Returns whatever the API reports. The debug line is written before the attempt, so it
        /// appears even when the connect throws.
        /// </summary>
        public bool connectAFS(string ipAddress, string username, string password, string protocol, string port)
        {
            logger.debug("caling connect to AFS");
            return apiV3.connectAFS(ipAddress, username, password, protocol, port);
        }
        /// <summary>
        /// An existing server is reused only when both its spec name and its metadata uuid equal
        /// the given id. Otherwise, including for a null or empty id, a new partner server is
        /// created and its id is returned.
        /// </summary>
        public string checkAndCreatePartnerServer(string partnerServerId)
        {
            if(!string.IsNullOrEmpty(partnerServerId))
                logger.debug(string.Format("check and create partner server with id {0}", partnerServerId));
            string psId = "";
            if (!string.IsNullOrEmpty(partnerServerId))
            {
                // Walks the full list and stops at the first match.
                List<PartnerServerIntentResponse> lstPartnerServers = apiV3.getPartnerServerList();
                foreach (PartnerServerIntentResponse mPartnerServerIt in lstPartnerServers)
                {
                    if (string.Equals(mPartnerServerIt.spec.name, partnerServerId)
                        && string.Equals(mPartnerServerIt.metadata.uuid, partnerServerId))
                    {
                        psId = partnerServerId;
                        break;
                    }
                }
            }
            // Also reached when an id was given but no listed server matched it.
            if (string.IsNullOrEmpty(psId))
            {
                logger.info("Attempting to create a new partner server.");
                psId = apiV3.createPartnerServer();
            }

            logger.info(string.Format("check and create a new partner server returned id : {0}", psId));
            return psId;
        }

        public PartnerServerIntentResponse getPartnerServerByID(string partnerServerID)
        {
            return apiV3.getPartnerServerByID(partnerServerID);
        }

        /// <summary>
        /// A true result from the add call is checked rather than trusted: the partner server is
        /// read back, and true is returned only if the address appears in its client access list.
        /// The result is false when backup_server_info is missing.
        /// </summary>
        public bool addClientToPartnerServer(string Ip, string partnerServerID)
        {
            logger.debug(string.Format("Add client {0} to partner server id : {1}", Ip, partnerServerID));
            List<PartnerServerIntentResponse> lstPartnerServers = apiV3.getPartnerServerList();
            bool bClientAdded = false;
            if (!bClientAdded)
            {
                bClientAdded= apiV3.addClientToPartnerServer(partnerServerID, Ip);
                if (bClientAdded)
                {
                    PartnerServerIntentResponse partnerSerResp = apiV3.getPartnerServerByID(partnerServerID);
                    bClientAdded = false;
                    if (partnerSerResp.spec.resources.backup_server_info != null)
                    {
                        foreach (AccessControlBlock server in partnerSerResp.spec.resources.backup_server_info.client_acl_list)
                        {
                            // Ordinal, exact comparison, so two differently written forms of the
                            // same address do not match.
                            if (string.Equals(Ip, server.host_address.ip))
                            {
                                bClientAdded = true;
                                break;
                            }
                        }
                    }
                }
            }
            
            logger.info(string.Format("Add client {0} to partner server id : {1} returned : {2}", Ip, partnerServerID,bClientAdded));
            return bClientAdded;
        }
        public bool deletePartnerServerByID(string partnerServerID)
        {
            logger.info(string.Format("Delete partner server with id : {0} ", partnerServerID));
            return apiV3.deletePartnerServerByID(partnerServerID);
        }

        public bool checkIfMountTragetCanBeBackedUp(string mountTarget)
        {
            logger.info(string.Format("check if mount target with id {0} can be backed up", mountTarget));
            return apiV3.checkIfMountTragetCanBeBackedUp(mountTarget);
        }

        /// <summary>
        /// Returns the snapshot info produced by the API's CreateSnapshot.
        /// </summary>
        public helpers.CSnapshotInfo createMountTargetSanpshot(string targetUUID)
        {
            logger.info(string.Format("Create snapshot of mount target : {0}", targetUUID));
            return apiV3.CreateSnapshot(targetUUID);
        }
        public bool deleteMountTargetSnapshot(string snapUuid)
        {
            logger.info(string.Format("Delete snapshot of mount target : {0}",snapUuid));
            return apiV3.deleteMountTargetSnapshot(snapUuid);
        }

        /// <summary>
        /// The API takes the current snapshot first and the base second; the log line lists the
        /// base first.
        /// </summary>
        public string GenerateChangedFileList(string currentSnapshot, string baseSnapshot)
        {
            logger.info(string.Format("Generate Changed File List between base snapshot:{0} and current snapshot:{1} ", baseSnapshot, currentSnapshot));
            return apiV3.GenerateChangedFileList(currentSnapshot, baseSnapshot);
        }
        /// <summary>
        /// Forwards the paging arguments unchanged; the caller supplies the token from the previous
        /// page.
        /// </summary>
        public helpers.CCFTInfo GetNextChangedFilesList(string mountTragetSnapshotDiffUuid,
            string nextPageToken, string max_entries)
        {
            logger.info(string.Format("Get next Changed File List of id:{0} and token:{1} and max entries:{2}", 
                mountTragetSnapshotDiffUuid, nextPageToken, max_entries));
            return apiV3.GetNextChangedFilesList(mountTragetSnapshotDiffUuid, nextPageToken, max_entries);
        }

        public helpers.CMountTargetDet GetMountTargetDetailsByName(string mountTargetName)
        {
            logger.info(string.Format("Get Mounttarget details for target name id:{0} ", 
                mountTargetName));
            return apiV3.GetMountTargetDetailsByName(mountTargetName);
        }
        /// <summary>
        /// Any non-null snapshot info counts as existing; errors thrown by the lookup propagate
        /// instead of becoming false.
        /// </summary>
        public bool IsTargetSnapshotExist(string snapUuid)
        {
            logger.info(string.Format("Check if snapshot : {0} of a target exists", snapUuid));
            helpers.CSnapshotInfo snp = apiV3.GetSnapshotInfo(snapUuid);
            if (snp != null)
                return true;
            else
                return false;
        }
    }
}
