// Stands in for a Nutanix Files server's v3 REST API (the calls NutanixPlugin's NutanixApiV3 makes):
// partner servers, mount targets, mount target snapshots and the changed-file list between two snapshots.
// Users and mount targets with their files come from a JSON data file, read again on every request, so a
// snapshot holds the files the data file lists at the time it is taken. Partner servers, snapshots and
// snapshot diffs are kept in memory while the server runs.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace NutanixFilesServer
{
    public class FilesServer
    {
        private const string ApiPrefix = "/api/nutanix/v3/";
        private const string ApiVersion = "3.1";
        private const int DefaultPageEntries = 100;

        private readonly string dataFile;
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, JObject> partnerServers = new Dictionary<string, JObject>();
        private readonly Dictionary<string, Snapshot> snapshots = new Dictionary<string, Snapshot>();
        private readonly Dictionary<string, Diff> diffs = new Dictionary<string, Diff>();
        private Thread thread;

        public string BaseUrl { get; private set; }
        public TextWriter Log { get; set; }

        private class Snapshot
        {
            public JObject Intent;
            public string MountTargetUuid;
            public JArray Files;
        }

        private class Diff
        {
            public List<JObject> Entries;
            public Dictionary<string, int> PageTokens = new Dictionary<string, int>();
        }

        private class ApiError : Exception
        {
            public readonly int Status;
            public readonly string Reason;
            public ApiError(int status, string reason, string message) : base(message)
            {
                Status = status;
                Reason = reason;
            }
        }

        public FilesServer(string dataFile, int port)
        {
            this.dataFile = dataFile;
            BaseUrl = string.Format("http://127.0.0.1:{0}/", port);
            listener.Prefixes.Add(BaseUrl);
        }

        public void Start()
        {
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            listener.Stop();
            listener.Close();
            thread.Join(5000);
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                Handle(context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest req = context.Request;
            int status = 200;
            JObject answer;
            try
            {
                JObject data = Parse(File.ReadAllText(dataFile));
                Authenticate(req, data);
                string body;
                using (StreamReader reader = new StreamReader(req.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                JObject input = string.IsNullOrWhiteSpace(body) ? new JObject() : Parse(body);
                answer = Route(req.HttpMethod, req.Url.AbsolutePath, input, data, ref status);
            }
            catch (ApiError e)
            {
                status = e.Status;
                answer = Error(e.Status, e.Reason, e.Message);
                if (e.Status == 401)
                    context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"Nutanix Files\"");
            }
            catch (JsonException e)
            {
                status = 400;
                answer = Error(400, "INVALID_REQUEST", "Malformed JSON: " + e.Message);
            }
            catch (Exception e)
            {
                status = 500;
                answer = Error(500, "INTERNAL_ERROR", e.Message);
            }
            if (Log != null)
                Log.WriteLine("{0} {1} -> {2}", req.HttpMethod, req.Url.AbsolutePath, status);
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        // timestamps stay the strings they were written as
        private static JObject Parse(string json)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                return JObject.Load(reader);
        }

        private static JObject Error(int code, string reason, string message)
        {
            return new JObject
            {
                ["api_version"] = ApiVersion,
                ["code"] = code,
                ["state"] = code == 400 ? "INVALID_INPUT" : "ERROR",
                ["message_list"] = new JArray(new JObject { ["reason"] = reason, ["message"] = message })
            };
        }

        private static void Authenticate(HttpListenerRequest req, JObject data)
        {
            string header = req.Headers["Authorization"];
            if (header != null && header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string pair;
                try
                {
                    pair = Encoding.GetEncoding("ISO-8859-1").GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                }
                catch (FormatException)
                {
                    pair = string.Empty;
                }
                int colon = pair.IndexOf(':');
                if (colon > 0)
                {
                    string user = pair.Substring(0, colon), password = pair.Substring(colon + 1);
                    foreach (JToken u in data["users"] ?? new JArray())
                    {
                        if ((string)u["name"] == user && (string)u["password"] == password)
                            return;
                    }
                }
            }
            throw new ApiError(401, "AUTHENTICATION_REQUIRED", "Authentication required: wrong user name or password.");
        }

        private JObject Route(string method, string path, JObject input, JObject data, ref int status)
        {
            if (!path.StartsWith(ApiPrefix))
                throw new ApiError(404, "NOT_FOUND", "No such resource: " + path);
            string[] parts = path.Substring(ApiPrefix.Length).TrimEnd('/').Split('/');
            string resource = parts[0];
            string id = parts.Length > 1 ? parts[1] : null;
            string route = method + " " + resource + (id == null ? "" : id == "list" ? "/list" : "/{id}")
                + (parts.Length > 2 ? "/" + string.Join("/", parts, 2, parts.Length - 2) : "");
            switch (route)
            {
                case "POST mount_targets/list":
                    return List("mount_target", MountTargets(data), input);
                case "GET mount_targets/{id}":
                    return MountTarget(data, id);
                case "POST partner_servers/list":
                    return List("partner_server", partnerServers.Values, input);
                case "POST partner_servers":
                    status = 202;
                    return CreatePartnerServer(input);
                case "GET partner_servers/{id}":
                    return Find(partnerServers, id, "partner_server");
                case "PUT partner_servers/{id}":
                    status = 202;
                    return UpdatePartnerServer(Find(partnerServers, id, "partner_server"), input);
                case "DELETE partner_servers/{id}":
                    Find(partnerServers, id, "partner_server");
                    partnerServers.Remove(id);
                    status = 202;
                    return Deleted();
                case "POST mount_target_snapshots":
                    status = 202;
                    return CreateSnapshot(data, input);
                case "GET mount_target_snapshots/{id}":
                    return Find(snapshots, id, "mount_target_snapshot").Intent;
                case "DELETE mount_target_snapshots/{id}":
                    Find(snapshots, id, "mount_target_snapshot");
                    snapshots.Remove(id);
                    status = 202;
                    return Deleted();
                case "POST mount_target_snapshot_diffs":
                    status = 202;
                    return CreateDiff(input);
                case "POST mount_target_snapshot_diffs/{id}/stream":
                    return StreamDiff(Find(diffs, id, "mount_target_snapshot_diff"), input);
            }
            throw new ApiError(404, "NOT_FOUND", "No such resource: " + method + " " + path);
        }

        private static T Find<T>(Dictionary<string, T> store, string id, string kind)
        {
            T found;
            if (!store.TryGetValue(id, out found))
                throw new ApiError(404, "ENTITY_NOT_FOUND", string.Format("{0} with uuid {1} not found", kind, id));
            return found;
        }

        private static JObject Deleted()
        {
            return new JObject { ["api_version"] = ApiVersion, ["status"] = new JObject { ["state"] = "DELETED" } };
        }

        private static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        }

        private static JObject List(string kind, IEnumerable<JObject> all, JObject input)
        {
            string wanted = (string)input["kind"];
            if (wanted != null && wanted != kind)
                throw new ApiError(400, "INVALID_REQUEST", string.Format("kind {0} cannot be listed here", wanted));
            string filter = (string)input["filter"];
            IEnumerable<JObject> matches = all;
            if (!string.IsNullOrEmpty(filter))
            {
                // Only a single name== term is understood here. The v3 API takes FIQL filters,
                // which can join several terms with ; and , and use other operators.
                if (!filter.StartsWith("name=="))
                    throw new ApiError(400, "INVALID_REQUEST", "Unsupported filter: " + filter);
                string name = filter.Substring("name==".Length);
                matches = all.Where(e => (string)e["spec"]["name"] == name);
            }
            List<JObject> found = matches.ToList();
            int offset = (int?)input["offset"] ?? 0;
            int length = (int?)input["length"] ?? 20;
            if (offset < 0 || length < 1)
                throw new ApiError(400, "INVALID_REQUEST", "offset must be 0 or more and length 1 or more");
            List<JObject> page = found.Skip(offset).Take(length).ToList();
            return new JObject
            {
                ["api_version"] = ApiVersion,
                ["metadata"] = new JObject
                {
                    ["kind"] = kind,
                    ["filter"] = filter,
                    ["offset"] = offset,
                    ["length"] = page.Count,
                    ["total_matches"] = found.Count
                },
                ["entities"] = new JArray(page)
            };
        }

        private static IEnumerable<JObject> MountTargets(JObject data)
        {
            foreach (JToken mt in data["mount_targets"] ?? new JArray())
            {
                JObject resources = new JObject
                {
                    ["capability_list"] = mt["capabilities"] ?? new JArray(),
                    ["protocol_type_list"] = mt["protocols"] ?? new JArray()
                };
                yield return new JObject
                {
                    ["api_version"] = ApiVersion,
                    ["metadata"] = new JObject { ["kind"] = "mount_target", ["uuid"] = mt["uuid"], ["name"] = mt["name"], ["spec_version"] = 0 },
                    ["spec"] = new JObject { ["name"] = mt["name"], ["resources"] = resources },
                    ["status"] = new JObject { ["state"] = "COMPLETE", ["name"] = mt["name"], ["resources"] = resources.DeepClone() }
                };
            }
        }

        private static JObject MountTarget(JObject data, string id)
        {
            JObject mt = MountTargets(data).FirstOrDefault(m => (string)m["metadata"]["uuid"] == id);
            if (mt == null)
                throw new ApiError(404, "ENTITY_NOT_FOUND", string.Format("mount_target with uuid {0} not found", id));
            return mt;
        }

        private JObject CreatePartnerServer(JObject input)
        {
            JObject spec = input["spec"] as JObject;
            if (spec == null || string.IsNullOrEmpty((string)spec["name"]) || !(spec["resources"] is JObject))
                throw new ApiError(400, "INVALID_REQUEST", "spec.name and spec.resources are required");
            string uuid = (string)input.SelectToken("metadata.uuid");
            if (string.IsNullOrEmpty(uuid))
                uuid = Guid.NewGuid().ToString();
            if (partnerServers.ContainsKey(uuid))
                throw new ApiError(409, "CONFLICT", string.Format("partner_server with uuid {0} already exists", uuid));
            ValidateAcl(spec);
            string now = Now();
            JObject intent = new JObject
            {
                ["api_version"] = ApiVersion,
                ["metadata"] = new JObject
                {
                    ["kind"] = "partner_server", ["uuid"] = uuid, ["name"] = spec["name"], ["spec_version"] = 0,
                    ["creation_time"] = now, ["last_update_time"] = now
                },
                ["spec"] = spec
            };
            SetStatus(intent);
            partnerServers[uuid] = intent;
            return intent;
        }

        private static JObject UpdatePartnerServer(JObject stored, JObject input)
        {
            JObject spec = input["spec"] as JObject;
            if (spec == null || !(spec["resources"] is JObject))
                throw new ApiError(400, "INVALID_REQUEST", "spec.resources is required");
            long version = (long?)input.SelectToken("metadata.spec_version") ?? -1;
            long current = (long)stored["metadata"]["spec_version"];
            if (version != current)
                throw new ApiError(409, "CONFLICT", string.Format("spec_version {0} does not match the current {1}", version, current));
            ValidateAcl(spec);
            if (string.IsNullOrEmpty((string)spec["name"]))
                spec["name"] = stored["spec"]["name"];
            stored["spec"] = spec;
            stored["metadata"]["spec_version"] = current + 1;
            stored["metadata"]["last_update_time"] = Now();
            SetStatus(stored);
            return stored;
        }

        private static void ValidateAcl(JObject spec)
        {
            foreach (JToken acl in spec.SelectToken("resources.backup_server_info.client_acl_list") ?? new JArray())
            {
                if (string.IsNullOrEmpty((string)acl.SelectToken("host_address.ip")) && string.IsNullOrEmpty((string)acl.SelectToken("host_address.fqdn")))
                    throw new ApiError(400, "INVALID_REQUEST", "every client_acl_list entry needs host_address.ip or host_address.fqdn");
            }
        }

        /// <summary>
        /// The status is set to COMPLETE at once, with no task. The v3 API answers create and
        /// update requests with a PENDING state and a task_uuid under status.execution_context, and
        /// reaches COMPLETE later.
        /// </summary>
        private static void SetStatus(JObject intent)
        {
            JObject resources = (JObject)intent["spec"]["resources"];
            intent["status"] = new JObject
            {
                ["state"] = "COMPLETE",
                ["name"] = intent["spec"]["name"],
                ["resources"] = new JObject
                {
                    ["usage_type"] = resources["usage_type"],
                    ["vendor_name"] = resources["vendor_name"],
                    ["backup_server_info"] = resources["backup_server_info"]?.DeepClone()
                },
                ["message_list"] = new JArray()
            };
        }

        private JObject CreateSnapshot(JObject data, JObject input)
        {
            string name = (string)input.SelectToken("spec.name");
            string mountTargetUuid = (string)input.SelectToken("spec.resources.mount_target_uuid");
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(mountTargetUuid))
                throw new ApiError(400, "INVALID_REQUEST", "spec.name and spec.resources.mount_target_uuid are required");
            MountTarget(data, mountTargetUuid);
            JToken source = ((JArray)data["mount_targets"]).First(m => (string)m["uuid"] == mountTargetUuid);
            string uuid = Guid.NewGuid().ToString();
            JObject resources = new JObject { ["mount_target_uuid"] = mountTargetUuid };
            JObject intent = new JObject
            {
                ["api_version"] = ApiVersion,
                ["metadata"] = new JObject
                {
                    ["kind"] = "mount_target_snapshot", ["uuid"] = uuid, ["name"] = name, ["spec_version"] = 0, ["creation_time"] = Now()
                },
                ["spec"] = new JObject { ["name"] = name, ["resources"] = resources },
                ["status"] = new JObject
                {
                    ["state"] = "COMPLETE", ["name"] = name, ["resources"] = resources.DeepClone(), ["message_list"] = new JArray()
                }
            };
            snapshots[uuid] = new Snapshot
            {
                Intent = intent,
                MountTargetUuid = mountTargetUuid,
                Files = (JArray)(source["files"] ?? new JArray()).DeepClone()
            };
            return intent;
        }

        private JObject CreateDiff(JObject input)
        {
            string baseUuid = (string)input.SelectToken("base_mount_target_snapshot_reference.uuid");
            string currentUuid = (string)input.SelectToken("current_mount_target_snapshot_reference.uuid");
            if (string.IsNullOrEmpty(baseUuid) || string.IsNullOrEmpty(currentUuid))
                throw new ApiError(400, "INVALID_REQUEST", "base and current mount target snapshot references are required");
            Snapshot baseSnap = Find(snapshots, baseUuid, "mount_target_snapshot");
            Snapshot currentSnap = Find(snapshots, currentUuid, "mount_target_snapshot");
            if (baseSnap.MountTargetUuid != currentSnap.MountTargetUuid)
                throw new ApiError(400, "INVALID_REQUEST", "the two snapshots belong to different mount targets");

            Dictionary<ulong, JToken> before = baseSnap.Files.ToDictionary(f => (ulong)f["inode"]);
            HashSet<ulong> after = new HashSet<ulong>();
            List<JObject> entries = new List<JObject>();
            foreach (JToken file in currentSnap.Files)
            {
                ulong inode = (ulong)file["inode"];
                after.Add(inode);
                JToken old;
                if (!before.TryGetValue(inode, out old))
                {
                    entries.Add(Change("CREATE", file, null));
                    continue;
                }
                if ((string)old["path"] != (string)file["path"])
                    entries.Add(Change("RENAME", file, (string)old["path"]));
                if ((ulong?)old["size"] != (ulong?)file["size"] || (string)old["modified"] != (string)file["modified"])
                    entries.Add(Change("MODIFY", file, null));
            }
            foreach (JToken file in baseSnap.Files.Where(f => !after.Contains((ulong)f["inode"])))
                entries.Add(Change("DELETE", file, null));

            string uuid = Guid.NewGuid().ToString();
            diffs[uuid] = new Diff { Entries = entries.OrderBy(e => (string)e["path"], StringComparer.Ordinal).ToList() };
            return new JObject { ["api_version"] = ApiVersion, ["uuid_list"] = new JArray(uuid) };
        }

        private static JObject Change(string operation, JToken file, string oldPath)
        {
            string modified = (string)file["modified"];
            JObject entry = new JObject
            {
                ["operation_type"] = operation,
                ["object_type"] = (string)file["type"] ?? "FILE",
                ["path"] = file["path"],
                ["size"] = file["size"] ?? 0,
                ["inode_number"] = file["inode"],
                ["creation_timestamp"] = (string)file["created"] ?? modified,
                ["modification_timestamp"] = modified,
                ["change_timestamp"] = modified,
                ["access_timestamp"] = modified
            };
            if (oldPath != null)
                entry["old_path"] = oldPath;
            return entry;
        }

        private static JObject StreamDiff(Diff diff, JObject input)
        {
            string token = (string)input["next_page_token"];
            int offset = 0;
            if (!string.IsNullOrEmpty(token) && !diff.PageTokens.TryGetValue(token, out offset))
                throw new ApiError(400, "INVALID_REQUEST", "Unknown next_page_token: " + token);
            int max = (int?)input["max_entries"] ?? 0;
            if (max <= 0)
                max = DefaultPageEntries;
            List<JObject> page = diff.Entries.Skip(offset).Take(max).ToList();
            int next = offset + page.Count;
            bool last = next >= diff.Entries.Count;
            string nextToken = string.Empty;
            if (!last)
            {
                nextToken = Guid.NewGuid().ToString("N");
                diff.PageTokens[nextToken] = next;
            }
            return new JObject
            {
                ["object_list"] = new JArray(page),
                ["next_page_token"] = nextToken,
                ["is_last_page"] = last,
                ["should_retry_page"] = false
            };
        }
    }
}
