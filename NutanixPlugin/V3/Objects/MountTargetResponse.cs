/*
 * Full mount target response combining api version, spec, metadata and status, each bound by
 * property name.
 */
namespace NutanixPlugin.V3.Objects
{
    using Newtonsoft.Json;

    public class MountTargetResponse 
    {
        public string api_version { get; set; }
        public MountTarget spec { get; set; }
        public MountTargetMetadata metadata { get; set; }
        public MountTargetDefStatus status { get; set; }
    }
}
