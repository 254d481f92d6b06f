/*
 * Partner server metadata with uuid, kind, name, string timestamps, and a 64-bit spec version with
 * its hash. Unlike mount target metadata it has no owner reference or categories, so Json.NET's
 * default handling skips any such keys when reading.
 */
namespace NutanixPlugin.V3.Objects
{
    using Newtonsoft.Json;

    public class PartnerServerMetadata
    {
        [JsonProperty("last_update_time")]
        public string last_update_time { get; set; }
        [JsonProperty("kind")]
        public string kind { get; set; }
        [JsonProperty("uuid")]
        public string uuid { get; set; }
        [JsonProperty("spec_version")]
        public long spec_version { get; set; }
        [JsonProperty("creation_time")]
        public string creation_time { get; set; }
        [JsonProperty("spec_hash")]
        public string spec_hash { get; set; }
        [JsonProperty("name")]
        public string name { get; set; }
    }
}
