/*
 * Describes the partner server itself: its type, its health status and an address, with the custom
 * properties kept as one string rather than parsed into fields.
 */
namespace NutanixPlugin.V3.Objects
{
    using Newtonsoft.Json;

    public class ServerInfo 
    {
        [JsonProperty("partner_custom_properties")]
        public string partner_custom_properties { get; set; }
        [JsonProperty("health_status")]
        public string health_status { get; set; }
        [JsonProperty("server_type")]
        public string server_type { get; set; }
        [JsonProperty("address")]
        public Address address { get; set; }
    }
}
