/*
 * Response carrying an api version and an array of uuid strings.
 */
namespace NutanixPlugin.V3.Objects
{
    using Newtonsoft.Json;

    public class MountTargetSnapshotDiffDetailsOutputSpec 
    {
        public string[] uuid_list { get; set; }
        public string api_version { get; set; }
    }
}
