/*
 * Whole partner server response: status, spec, api version and metadata, each bound to its JSON
 * key through JsonProperty.
 */
namespace NutanixPlugin.V3.Objects
{
    using Newtonsoft.Json;

    public class PartnerServerIntentResponse
    {
        [JsonProperty("status")]
        public PartnerServerDefStatus status { get; set; }
        [JsonProperty("spec")]
        public PartnerServer spec { get; set; }
        [JsonProperty("api_version")]
        public string api_version { get; set; }
        [JsonProperty("metadata")]
        public PartnerServerMetadata metadata { get; set; }
    }
}
