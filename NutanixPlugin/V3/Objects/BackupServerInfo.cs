/*
 * Wraps the list of client access entries under the JSON key client_acl_list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace NutanixPlugin.V3.Objects
{
    public class BackupServerInfo
    {
        [JsonProperty("client_acl_list")]
        public List<AccessControlBlock> client_acl_list { get; set; }


    }
}
