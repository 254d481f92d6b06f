/*
 * Identifies a snapshot by kind, name and uuid inside a diff request.
 */
namespace NutanixPlugin.V3.Objects
{
    using Newtonsoft.Json;

    public class MountTargetSnapshotReference
    {
        public string kind { get; set; }
        public string name { get; set; }
        public string uuid { get; set; }
    }
}
