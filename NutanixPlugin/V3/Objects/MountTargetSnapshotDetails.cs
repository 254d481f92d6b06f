/*
 * Holds only the uuid of the mount target being snapshotted.
 */
namespace NutanixPlugin.V3.Objects
{
    using Newtonsoft.Json;

    public class MountTargetSnapshotDetails
    {
        public string mount_target_uuid { get; set; }
    }
}
