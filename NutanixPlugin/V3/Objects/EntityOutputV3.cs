/*
 * Generic list response: entities of type T plus paging metadata, with api_version bound to
 * apiVersion.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace NutanixPlugin.V3.Objects
{
    class EntityOutputV3<T>
    {
        [JsonProperty("api_version")]
        public string apiVersion { get; set; }
        public List<T> entities { get; set; }
        public MetadataOutput metadata { get; set; }
    }
}
