/*
 * Resource details of a mount target: share path and type, authentication type, capability and
 * protocol lists, and the file server VMs that own it.
 */
namespace NutanixPlugin.V3.Objects
{
    using Newtonsoft.Json;
    using System.Collections.Generic;

    public class MountTargetDetails
    {
        public string authentication_type { get; set; }
        public string share_path { get; set; }
        public List< string> capability_list { get; set; }
        public string share_type { get; set; }
        public List<string> protocol_type_list { get; set; }
        /// <summary>
        /// JsonIgnore keeps this list out of both deserialization and serialization.
        /// </summary>
        [JsonIgnore]
        public List<string> non_native_protocol_type_list { get; set; }
        public List<FileServerVmReference> owner_file_server_vm_list { get; set; }
    }
}
