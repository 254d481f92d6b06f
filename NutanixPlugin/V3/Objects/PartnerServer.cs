/*
 * Partner server spec with description, name and resources, each bound to its JSON key explicitly.
 */
namespace NutanixPlugin.V3.Objects
{
    using Newtonsoft.Json;
    public class PartnerServer 
    {
        [JsonProperty("description")]
        public string description { get; set; }
        [JsonProperty("name")]
        public string name { get; set; }
        [JsonProperty("resources")]
        public PartnerServerResources resources { get; set; }
    }
}
