/*
 * Snapshot spec: a name and a description, plus the uuid of its mount target.
 */
namespace NutanixPlugin.V3.Objects
{
    public class MountTargetSnapshot
    {
        public string name { get; set; }
        public MountTargetSnapshotDetails resources { get; set; }
        public string description { get; set; }
    }
}
