// The stand-in tenant's directory, tenant.json in the stand-in root, as the sign-in stand-in reads and writes it: it is
// read again on every request (the stand-in modules change it too) and written whole through a temporary file, keeping
// every key. Its "applications" (README: the stand-in tenant) are the tenant's applications with their certificates,
// API permissions, consent and service principal, and Microsoft's resource applications with their application roles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SignInService
{
    public sealed class Tenant
    {
        public static string Root;
        static readonly object Sync = new object();

        Tenant(JsonObject data)
        {
            Data = data;
        }

        public JsonObject Data { get; }

        public string Id => (string)Data["tenantId"];

        public string Name => (string)Data["tenantName"];

        public IEnumerable<JsonObject> List(string key)
        {
            return (Data[key] as JsonArray ?? new JsonArray()).OfType<JsonObject>();
        }

        public static Tenant Read()
        {
            lock (Sync)
            {
                return new Tenant(JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "tenant.json"))).AsObject());
            }
        }

        /// <summary>Reads the directory, lets the change run on it and writes it back.</summary>
        public static void Change(Action<Tenant> change)
        {
            lock (Sync)
            {
                string path = Path.Combine(Root, "tenant.json");
                var tenant = new Tenant(JsonNode.Parse(File.ReadAllText(path)).AsObject());
                change(tenant);
                string temporary = path + "." + Environment.ProcessId + ".tmp";
                File.WriteAllText(temporary, tenant.Data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n", new UTF8Encoding(false));
                File.Move(temporary, path, true);
            }
        }

        /// <summary>Whether a tenant name in a request names this tenant: its id, a domain, or &lt;tenantName&gt;.onmicrosoft.com.</summary>
        public bool IsNamed(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (string.Equals(Id, name, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(Name + ".onmicrosoft.com", name, StringComparison.OrdinalIgnoreCase)) return true;
            return List("domains").Any(d => string.Equals((string)d["name"], name, StringComparison.OrdinalIgnoreCase));
        }

        public JsonObject Application(string appId)
        {
            return List("applications").FirstOrDefault(a => string.Equals((string)a["appId"], appId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The application whose service principal has the id.</summary>
        public JsonObject ApplicationOfServicePrincipal(string id)
        {
            return List("applications").FirstOrDefault(a => string.Equals((string)a["servicePrincipal"]?["id"], id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The application's granted application roles: its service principal's appRoleAssignments, and the roles of
        /// its apiPermissions when consentGranted is true (as assignments with derived ids).</summary>
        public List<JsonObject> AppRoleAssignments(JsonObject application)
        {
            var assignments = (application["servicePrincipal"]?["appRoleAssignments"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(a => (JsonObject)a.DeepClone()).ToList();
            if ((bool?)application["consentGranted"] != true) return assignments;
            foreach (JsonObject permission in (application["apiPermissions"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                JsonObject resource = Application((string)permission["resourceAppId"]);
                if (resource == null) continue;
                foreach (string value in (permission["roles"] as JsonArray ?? new JsonArray()).Select(r => (string)r))
                {
                    JsonObject role = (resource["appRoles"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().FirstOrDefault(r => (string)r["value"] == value);
                    string resourceId = (string)resource["servicePrincipal"]?["id"];
                    if (role == null || assignments.Any(a => (string)a["appRoleId"] == (string)role["id"] && (string)a["resourceId"] == resourceId)) continue;
                    assignments.Add(new JsonObject
                    {
                        ["id"] = DerivedId("consent:" + application["appId"] + ":" + role["id"]).ToString(),
                        ["appRoleId"] = (string)role["id"],
                        ["resourceId"] = resourceId,
                        ["createdDateTime"] = DateTime.UtcNow.ToString("o"), // a consent keeps no time: the time of the read
                    });
                }
            }
            return assignments;
        }

        /// <summary>The values of the application's granted roles on a resource application.</summary>
        public string[] GrantedRoles(JsonObject application, string resourceAppId)
        {
            JsonObject resource = Application(resourceAppId);
            if (resource == null) return new string[0];
            string resourceId = (string)resource["servicePrincipal"]?["id"];
            var roles = (resource["appRoles"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
            return AppRoleAssignments(application).Where(a => (string)a["resourceId"] == resourceId)
                .Select(a => (string)roles.FirstOrDefault(r => (string)r["id"] == (string)a["appRoleId"])?["value"]).Where(v => v != null).Distinct().ToArray();
        }

        /// <summary>A stable GUID made from a text (as the stand-in modules derive ids).</summary>
        public static Guid DerivedId(string seed)
        {
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(seed));
            hash[6] = (byte)((hash[6] & 0x0f) | 0x30);
            hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
            return new Guid(hash);
        }
    }
}
