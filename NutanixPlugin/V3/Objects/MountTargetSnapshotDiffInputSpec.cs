/*
 * Diff request naming a base snapshot and a current snapshot by reference, plus the flag
 * dont_use_dfs_namespace, which is false unless set.
 */
namespace NutanixPlugin.V3.Objects
{
    using Newtonsoft.Json;

    public class MountTargetSnapshotDiffInputSpec 
    {
        public bool dont_use_dfs_namespace { get; set; }
        public MountTargetSnapshotReference base_mount_target_snapshot_reference { get; set; }
        public MountTargetSnapshotReference current_mount_target_snapshot_reference { get; set; }
    }
}
