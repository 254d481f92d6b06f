/*
 * One changed file-system object from a snapshot diff: path and old path, object and operation
 * types, timestamps as strings, and size and inode number as unsigned 64-bit values; CFileObject
 * holds the same fields under camel-case names.
 */
namespace NutanixPlugin.V3.Objects
{
    using Newtonsoft.Json;

    public class ObjectInfo
    {
        public ulong size { get; set; }
        public string access_timestamp { get; set; }
        public string object_type { get; set; }
        public string change_timestamp { get; set; }
        public ulong inode_number { get; set; }
        public string operation_type { get; set; }
        public string path { get; set; }
        public string modification_timestamp { get; set; }
        public string creation_timestamp { get; set; }
        public string old_path { get; set; }
    }
}
