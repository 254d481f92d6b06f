/*
 * Maps a file server VM reference; kind is marked JsonIgnore, so Json.NET neither reads nor writes
 * it.
 */
namespace NutanixPlugin.V3.Objects
{
    using Newtonsoft.Json;

    public class FileServerVmReference
    {
        public string dns_name { get; set; }
        public string ip_address { get; set; }
        public string name { get; set; }
        public string uuid { get; set; }
        [JsonIgnore]
        public string kind { get; set; }
    }
}
