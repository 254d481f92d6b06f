/*
 * Mount target spec: a name and a description, with its resources held in MountTargetDetails.
 */
namespace NutanixPlugin.V3.Objects
{
    using Newtonsoft.Json;

    public class MountTarget
    {
        public string name { get; set; }
        public MountTargetDetails resources { get; set; }
        public string description { get; set; }
    }
}
