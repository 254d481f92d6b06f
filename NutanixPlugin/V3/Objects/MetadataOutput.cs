/*
 * Paging metadata for list responses: length and offset are 64-bit, while total_matches maps to a
 * 32-bit int, and sort_attribute and sort_order map to camel-case properties.
 */
using Newtonsoft.Json;
using System;

namespace NutanixPlugin.V3.Objects
{
    class MetadataOutput
    {
        public string filter { get; set; }
        public string kind { get; set; }
        public Int64 length { get; set; }
        public Int64 offset { get; set; }
        [JsonProperty("sort_attribute")]
        public string sortAttribute { get; set; }
        [JsonProperty("sort_order")]
        public string sortOrder { get; set; }
        [JsonProperty("total_matches")]
        public int totalMatches { get; set; }
    }
}
