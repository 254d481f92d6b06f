/*
 * Snapshot request body of spec, api version and metadata, without the status that the response
 * adds.
 */
namespace NutanixPlugin.V3.Objects
{
    using Newtonsoft.Json;
    public class MountTargetSnapshotIntentEntity 
    {
        public MountTargetSnapshot spec { get; set; }
        public string api_version { get; set; }
        public MountTargetSnapshotMetadata metadata { get; set; }
    }
}
