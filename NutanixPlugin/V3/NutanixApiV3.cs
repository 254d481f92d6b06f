using Newtonsoft.Json;
using NutanixPlugin.helpers;
using NutanixPlugin.V3.Objects;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace NutanixPlugin.V3
{
    /// <summary>
    /// Nutanix Files v3 intent API (partner servers, mount targets, their snapshots and
    /// snapshot diffs), called through RestClient with the details given to connectAFS.
    /// </summary>
    public class NutanixApiV3
    {
        /// <summary>
        /// Sent as api_version in every intent body built here.
        /// </summary>
        private const string API_VERSION = "3.1";
        private const string VENDOR_NAME = "Pellara";
        private const string CAPABILITY_CHANGED_FILE_TRACKING = "CHANGED_FILE_TRACKING";
        private const int LIST_PAGE_LENGTH = 100;

        private NutanixAFSDetails afsDetails;
        private string baseUrl;
        // timestamps stay the strings the server sent (ObjectInfo, metadata)
        private static readonly JsonSerializerSettings jsonSettings =
            new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DateParseHandling = DateParseHandling.None };

        public bool connectAFS(string ipAddress, string username, string password, string protocol, string port)
        {
            afsDetails = new NutanixAFSDetails
            {
                ipAddress = ipAddress,
                username = username,
                password = password,
                protocol = protocol,
                port = port
            };
            baseUrl = string.Format("{0}://{1}:{2}/api/nutanix/v3/", protocol, ipAddress, port);
            // Listing one mount target checks address, credentials and API in a single round trip.
            // Failures arrive as exceptions.
            EntityOutputV3<MountTargetResponse> resp = listEntities<MountTargetResponse>("mount_target", null, 0, 1);
            return resp != null && resp.metadata != null && string.Equals(resp.metadata.kind, "mount_target");
        }

        public List<PartnerServerIntentResponse> getPartnerServerList()
        {
            List<PartnerServerIntentResponse> lstPartnerServers = new List<PartnerServerIntentResponse>();
            EntityOutputV3<PartnerServerIntentResponse> resp;
            do
            {
                // The offset is the count already read: with 250 matches the pages start at 0, 100
                // and 200.
                resp = listEntities<PartnerServerIntentResponse>("partner_server", null, lstPartnerServers.Count, LIST_PAGE_LENGTH);
                // An empty page also ends the loop, so a totalMatches larger than what the server
                // returns cannot loop forever.
                lstPartnerServers.AddRange(resp.entities);
            } while (resp.entities.Count > 0 && lstPartnerServers.Count < resp.metadata.totalMatches);
            return lstPartnerServers;
        }

        public string createPartnerServer()
        {
            // the server is named by its own uuid, which is how checkAndCreatePartnerServer finds it again
            string uuid = Guid.NewGuid().ToString();
            PartnerServerIntentResponse intent = new PartnerServerIntentResponse();
            intent.api_version = API_VERSION;
            intent.metadata = new PartnerServerMetadata { kind = "partner_server", uuid = uuid };
            intent.spec = new PartnerServer
            {
                name = uuid,
                description = "Backup partner server",
                resources = new PartnerServerResources
                {
                    usage_type = "BACKUP",
                    vendor_name = VENDOR_NAME,
                    backup_server_info = new BackupServerInfo { client_acl_list = new List<AccessControlBlock>() }
                }
            };
            PartnerServerIntentResponse resp = request<PartnerServerIntentResponse>(HttpVerb.POST, "partner_servers", intent);
            // The uuid from the reply is returned rather than the one generated locally.
            return resp.metadata.uuid;
        }

        public PartnerServerIntentResponse getPartnerServerByID(string partnerServerID)
        {
            return request<PartnerServerIntentResponse>(HttpVerb.GET, "partner_servers/" + partnerServerID, null);
        }

        public bool addClientToPartnerServer(string partnerServerID, string ip)
        {
            // Read-modify-write of the whole intent: the PUT must carry the current spec back with
            // the new entry added.
            PartnerServerIntentResponse intent = getPartnerServerByID(partnerServerID);
            PartnerServerResources resources = intent.spec.resources;
            // Missing parts are created so the Add below also works on servers without backup
            // info.
            if (resources.backup_server_info == null)
                resources.backup_server_info = new BackupServerInfo();
            if (resources.backup_server_info.client_acl_list == null)
                resources.backup_server_info.client_acl_list = new List<AccessControlBlock>();
            // An Ip already in the list counts as added and no PUT is sent, so repeat calls are
            // harmless.
            foreach (AccessControlBlock server in resources.backup_server_info.client_acl_list)
            {
                if (string.Equals(ip, server.host_address.ip))
                    return true;
            }
            AccessControlBlock acl = new AccessControlBlock { host_address = new Address(), access_type = "READ_ONLY" };
            acl.host_address.ip = ip;
            resources.backup_server_info.client_acl_list.Add(acl);
            // status belongs to the server. With NullValueHandling.Ignore it is left out of the
            // PUT body.
            intent.status = null;
            PartnerServerIntentResponse resp = request<PartnerServerIntentResponse>(HttpVerb.PUT, "partner_servers/" + partnerServerID, intent);
            // The update is accepted unless the reply has no status or its state is "ERROR".
            return resp.status != null && !string.Equals(resp.status.state, "ERROR");
        }

        public bool deletePartnerServerByID(string partnerServerID)
        {
            // Errors surface as exceptions from request, so reaching the return means the DELETE
            // was accepted.
            request(HttpVerb.DELETE, "partner_servers/" + partnerServerID, null);
            return true;
        }

        public bool checkIfMountTragetCanBeBackedUp(string mountTarget)
        {
            return canBackup(request<MountTargetResponse>(HttpVerb.GET, "mount_targets/" + mountTarget, null));
        }

        public CMountTargetDet GetMountTargetDetailsByName(string mountTargetName)
        {
            // The server filter may match loosely, so only an exact name match is taken. Only the
            // first 100 results are checked.
            EntityOutputV3<MountTargetResponse> resp = listEntities<MountTargetResponse>("mount_target", "name==" + mountTargetName, 0, LIST_PAGE_LENGTH);
            foreach (MountTargetResponse mt in resp.entities)
            {
                if (!string.Equals(mt.spec.name, mountTargetName))
                    continue;
                CMountTargetDet det = new CMountTargetDet();
                det.TargetName = mt.spec.name;
                det.TargetUUID = mt.metadata.uuid;
                det.ProtocolList = mt.spec.resources != null && mt.spec.resources.protocol_type_list != null
                    ? mt.spec.resources.protocol_type_list.ToArray() : new string[0];
                det.canBackup = canBackup(mt);
                return det;
            }
            // A missing target is reported as a 404 ResponseException, never as null.
            throw new ResponseException((int)HttpStatusCode.NotFound, string.Format("Mount target {0} not found", mountTargetName));
        }

        public CSnapshotInfo CreateSnapshot(string mountTargetUuid)
        {
            MountTargetSnapshotIntentEntity intent = new MountTargetSnapshotIntentEntity();
            intent.api_version = API_VERSION;
            // No uuid is sent: the server assigns it, and toSnapshotInfo reads it from the reply.
            intent.metadata = new MountTargetSnapshotMetadata { kind = "mount_target_snapshot" };
            intent.spec = new MountTargetSnapshot
            {
                name = string.Format("{0}_{1:yyyyMMddHHmmssfff}", VENDOR_NAME, DateTime.UtcNow),
                resources = new MountTargetSnapshotDetails { mount_target_uuid = mountTargetUuid }
            };
            return toSnapshotInfo(request<MountTargetSnapshotIntentResponse>(HttpVerb.POST, "mount_target_snapshots", intent));
        }

        public CSnapshotInfo GetSnapshotInfo(string snapUuid)
        {
            try
            {
                return toSnapshotInfo(request<MountTargetSnapshotIntentResponse>(HttpVerb.GET, "mount_target_snapshots/" + snapUuid, null));
            }
            catch (ResponseException ex)
            {
                // A 404 means the snapshot does not exist and maps to null. Any other error is
                // rethrown.
                if (ex.errorCode == (int)HttpStatusCode.NotFound)
                    return null;
                throw;
            }
        }

        public bool deleteMountTargetSnapshot(string snapUuid)
        {
            request(HttpVerb.DELETE, "mount_target_snapshots/" + snapUuid, null);
            return true;
        }

        public string GenerateChangedFileList(string currentSnapshot, string baseSnapshot)
        {
            MountTargetSnapshotDiffInputSpec spec = new MountTargetSnapshotDiffInputSpec();
            spec.base_mount_target_snapshot_reference = new MountTargetSnapshotReference { kind = "mount_target_snapshot", uuid = baseSnapshot };
            spec.current_mount_target_snapshot_reference = new MountTargetSnapshotReference { kind = "mount_target_snapshot", uuid = currentSnapshot };
            MountTargetSnapshotDiffDetailsOutputSpec resp = request<MountTargetSnapshotDiffDetailsOutputSpec>(HttpVerb.POST, "mount_target_snapshot_diffs", spec);
            // Only the first diff uuid is used. An empty list is turned into a 500
            // ResponseException.
            if (resp.uuid_list == null || resp.uuid_list.Length == 0)
                throw new ResponseException((int)HttpStatusCode.InternalServerError, ErrorMessage.ERROR_INTERNAL_SERVER_EXCEPTION);
            return resp.uuid_list[0];
        }

        public CCFTInfo GetNextChangedFilesList(string mountTragetSnapshotDiffUuid, string nextPageToken, string max_entries)
        {
            int maxEntries;
            // An unparsable or null max_entries leaves maxEntries at 0, which is sent as is.
            int.TryParse(max_entries, out maxEntries);
            var streamSpec = new { next_page_token = nextPageToken, max_entries = maxEntries };
            MountTargetSnapshotDiffStreamOuptutSpec resp = request<MountTargetSnapshotDiffStreamOuptutSpec>(HttpVerb.POST,
                "mount_target_snapshot_diffs/" + mountTragetSnapshotDiffUuid + "/stream", streamSpec);
            CCFTInfo cftInfo = new CCFTInfo();
            // The retry and last-page flags and the token are passed through unchanged, and the
            // caller drives the paging.
            cftInfo.isRetryPage = resp.should_retry_page;
            cftInfo.isLastPage = resp.is_last_page;
            cftInfo.nextPageToken = resp.next_page_token;
            List<ICFileObject> fileObjs = new List<ICFileObject>();
            // A missing object_list yields an empty fileObjs array, not null.
            foreach (ObjectInfo obj in resp.object_list ?? new ObjectInfo[0])
            {
                CFileObject fileObj = new CFileObject();
                fileObj.size = obj.size;
                fileObj.changeTimeStamp = obj.change_timestamp;
                fileObj.iNodeNumber = obj.inode_number;
                fileObj.accessTimeStamp = obj.access_timestamp;
                fileObj.operationType = obj.operation_type;
                fileObj.path = obj.path;
                fileObj.objectType = obj.object_type;
                fileObj.creationTimeStamp = obj.creation_timestamp;
                fileObj.modificationTimeStamp = obj.modification_timestamp;
                fileObj.oldPath = obj.old_path;
                fileObjs.Add(fileObj);
            }
            cftInfo.fileObjs = fileObjs.ToArray();
            return cftInfo;
        }

        /// <summary>
        /// Backup needs the target in state COMPLETE and advertising CHANGED_FILE_TRACKING.
        /// </summary>
        private static bool canBackup(MountTargetResponse mt)
        {
            return mt.status != null && string.Equals(mt.status.state, "COMPLETE")
                && mt.spec.resources != null && mt.spec.resources.capability_list != null
                && mt.spec.resources.capability_list.Contains(CAPABILITY_CHANGED_FILE_TRACKING);
        }

        private static CSnapshotInfo toSnapshotInfo(MountTargetSnapshotIntentResponse resp)
        {
            CSnapshotInfo snp = new CSnapshotInfo();
            snp.snapUUID = resp.metadata.uuid;
            snp.snapName = resp.spec.name;
            // state is null when the reply has no status. ErrorMsg joins all messages with spaces,
            // or is empty if there are none.
            snp.state = resp.status != null ? resp.status.state : null;
            snp.ErrorMsg = resp.status != null && resp.status.message_list != null
                ? string.Join(" ", resp.status.message_list.Select(msg => msg.message)) : string.Empty;
            return snp;
        }

        private EntityOutputV3<T> listEntities<T>(string kind, string filter, int offset, int length)
        {
            var listSpec = new { kind = kind, filter = filter, offset = offset, length = length };
            // The path is the kind plus "s/list", e.g. "mount_target" becomes
            // "mount_targets/list". A null filter is left out of the body.
            return request<EntityOutputV3<T>>(HttpVerb.POST, kind + "s/list", listSpec);
        }

        private T request<T>(HttpVerb method, string path, object body)
        {
            return JsonConvert.DeserializeObject<T>(request(method, path, body), jsonSettings);
        }

        private string request(HttpVerb method, string path, object body)
        {
            // A new client is made for each call, carrying the stored credentials.
            RestClient client = new RestClient(afsDetails);
            client.EndPoint = baseUrl + path;
            client.Method = method;
            client.UserName = afsDetails.username;
            client.Password = afsDetails.password;
            // GET and DELETE pass null, so they send no body.
            if (body != null)
                client.PostData = JsonConvert.SerializeObject(body, jsonSettings);
            try
            {
                return client.MakeRequest();
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                // With no HTTP response (timeout, name or connection failure) there is nothing to
                // parse, so the WebException is rethrown as is.
                if (response == null)
                    throw;
                throw toResponseException(response);
            }
        }

        /// <summary>
        /// Turns an error answer ({"code", "state", "message_list"}) into the ResponseException callers expect.
        /// </summary>
        private static ResponseException toResponseException(HttpWebResponse response)
        {
            // The status code and description are the fallback when the body is missing or is not
            // error JSON.
            int code = (int)response.StatusCode;
            string message = response.StatusDescription;
            try
            {
                string body;
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    body = reader.ReadToEnd();
                ResponseOfErrorV3 error = JsonConvert.DeserializeObject<ResponseOfErrorV3>(body, jsonSettings);
                // A nonzero code in the body wins over the HTTP status, and only the first message
                // is kept.
                if (error != null && error.code != 0)
                    code = error.code;
                if (error != null && error.message_list != null && error.message_list.Count > 0)
                    message = error.message_list[0].message;
            }
            catch (JsonException)
            {
            }
            finally
            {
                // Closed in every case, including when the body could not be read or parsed.
                response.Close();
            }
            return new ResponseException(code, message);
        }
    }
}
