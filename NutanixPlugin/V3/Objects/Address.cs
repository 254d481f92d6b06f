/*
 * Maps a network address from JSON; ip is a public field that starts as null, the rest are
 * properties, and port is a 32-bit integer.
 */
using Newtonsoft.Json;
using System;

namespace NutanixPlugin.V3.Objects
{
    public class Address
    {
        [JsonProperty("ip")]
        public string ip = null;

        [JsonProperty("fqdn")]
        public string fqdn { get; set; }

        [JsonProperty("ipv6")]
        public string ipv6 { get; set; }

        [JsonProperty("port")]
        public Int32 port { get; set; }



    }

}
