/*
 * One page of diff results: the changed objects, the token for the next page, and the last-page
 * and retry flags.
 */
namespace NutanixPlugin.V3.Objects
{
    using Newtonsoft.Json;
    
    public class MountTargetSnapshotDiffStreamOuptutSpec 
    {
        public bool should_retry_page { get; set; }
        public string next_page_token { get; set; }
        public ObjectInfo[] object_list { get; set; }
        public bool is_last_page { get; set; }
    }
}
