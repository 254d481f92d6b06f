/*
 * Snapshot status that adds a state string and an array of MessageResource entries to the spec's
 * name, resources and description.
 */
namespace NutanixPlugin.V3.Objects
{
    using Newtonsoft.Json;

    public class MountTargetSnapshotDefStatus
    {
        public string state { get; set; }
        public MessageResource[] message_list { get; set; }
        public string name { get; set; }
        public MountTargetSnapshotDetails resources { get; set; }
        public string description { get; set; }
    }
}
