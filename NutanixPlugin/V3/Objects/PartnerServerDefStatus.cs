/*
 * Partner server status: state, name and a MessageResource list, with resources typed as
 * PartnerServerDetails, which lacks the server_info that the spec's resources carry.
 */
namespace NutanixPlugin.V3.Objects
{
    using Newtonsoft.Json;
    using System.Collections.Generic;

    public class PartnerServerDefStatus 
    {
        [JsonProperty("state")]
        public string state { get; set; }
        [JsonProperty("name")]
        public string name { get; set; }
        [JsonProperty("resources")]
        public PartnerServerDetails resources { get; set; }
        [JsonProperty("message_list")]
        public List<MessageResource> message_list { get; set; }
    }
}
