/*
 * Spec-side resources of a partner server: usage type, vendor name, backup server info with its
 * client access list, and server info with the address and health.
 */
namespace NutanixPlugin.V3.Objects
{
    using Newtonsoft.Json;

    public class PartnerServerResources
    {
        [JsonProperty("usage_type")]
        public string usage_type { get; set; }
        [JsonProperty("vendor_name")]
        public string vendor_name { get; set; }
        [JsonProperty("backup_server_info")]
        public BackupServerInfo backup_server_info { get; set; }
        [JsonProperty("server_info")]
        public ServerInfo server_info { get; set; }
    }
}
