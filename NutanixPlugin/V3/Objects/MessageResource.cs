/*
 * Status message entry in which details deserializes as a string-to-string dictionary, unlike
 * MessageList's untyped details; snapshot and partner server statuses hold these.
 */
namespace NutanixPlugin.V3.Objects
{
    using Newtonsoft.Json;
    using System.Collections.Generic;

    public class MessageResource
    {
        [JsonProperty("details")]
        public Dictionary<string, string> details { get; set; }
        [JsonProperty("message")]
        public string message { get; set; }
        [JsonProperty("reason")]
        public string reason { get; set; }
    }
}
