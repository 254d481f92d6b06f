/*
 * Mount target metadata: uuid, kind and name, timestamps kept as strings, a 64-bit spec version
 * with its hash, and the owner reference; categories stays untyped.
 */
namespace NutanixPlugin.V3.Objects
{
    public class MountTargetMetadata
    {
        public string last_update_time { get; set; }
        public string kind { get; set; }
        public string uuid { get; set; }
        public long spec_version { get; set; }
        public string creation_time { get; set; }
        public string spec_hash { get; set; }
        public UserReference owner_reference { get; set; }
        public object categories { get; set; }
        public string name { get; set; }
    }
}
