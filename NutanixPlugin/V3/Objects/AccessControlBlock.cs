/*
 * Maps one client access entry in JSON: a host address and its access type as a plain string.
 */
using Newtonsoft.Json;
using System;

namespace NutanixPlugin.V3.Objects
{
    public class AccessControlBlock
    {
        [JsonProperty("host_address")]
        public Address host_address { get; set; }

        [JsonProperty("access_type")]
        public String access_type { get; set; }


    }
}
