/*
 * Collects request labels and user-facing error texts as static strings. A text with a {0} marker
 * is a composite format that String.Format fills with one argument, usually a uuid. A text without
 * a marker is used as it stands. Because every member is static, code reads these through the type
 * name, and an instance carries no state of its own.
 */
namespace NutanixPlugin.V3.Objects
{
    using System;
    using System.Linq;
    using System.Net.Http;

    public class ErrorMessage
    {
        public ErrorMessage() { }
        /// <summary>
        /// Request labels naming cluster operations; none of them holds a placeholder, so they need
        /// no formatting.
        /// </summary>
        public static String REQ_GET_NETWORKS = "Get-Networks";
        public static String REQ_ATTACH_CLIENT_VOLUME_GROUP = "Open-VolumeGroup";
        public static String REQ_DETACH_CLIENT_VOLUME_GROUP = "Close-VolumeGroup";
        public static String REQ_DETACH_VM_FROM_VG = "volume_groups_detach";
        public static String REQ_VM_DISKS_DETACH = "VMs-Disks-Detach";
        public static String REQ_ATTACH_VM_2_VG = "volume_groups-vm-attach";
        public static String REQ_ADD_NIC_2_VM = "vms-nics-add";
        public static String REQ_CREATE_VM = "create-Vms";
        public static String REQ_UPDATE_VM = "update-VMs";
        public static String VM_DISKS_ATTACH = "Vms-disks-attach";

        /// <summary>
        /// String.Format(ERROR_VM_UUID_NOT_FOUND, id) with id "abc" gives "VM with UUID abc is not
        /// found."; every {0} text works the same way with a single argument.
        /// </summary>
        public static String ERROR_OK = "Success";
        public static String ERROR_VM_UUID_NOT_FOUND = "VM with UUID {0} is not found.";
        public static String ERROR_SNAPSHOT_UUID_NOT_FOUND = "Snapshot with UUID {0} is not found.";
        public static String ERROR_VG_UUID_NOT_FOUND = "Volume Group with UUID {0} is not found.";
        public static String ERROR_OBJECT_NULL = "Null Object";
        public static String ERROR_NULL_VMUUID = "The vm uuid input is null.";
        public static String ERROR_INVALID_VMUUID = "Invalid virtual machine uuid : {0} or the Virtual machine does not exsit";
        public static String ERROR_INVALID_SNAPSHOT_UUID = "Invalid snapshot uuid : {0}";
        public static String ERROR_INVALID_HOST_UUID = "Invalid  host uuid : {0}";
        public static String ERROR_INVALID_NETWORK_UUID = "Invalid network uuid : {0}";
        public static String ERROR_INVALID_VOLUME_GROUP_UUID = "Invalid volume group uuid : {0}";
        public static String ERROR_INVALID_PARAMETER = "Invalid Input Parameter while querying for %s.";
        public static String ERROR_INVALID_VDISK_UUID = "Invalid virtual disk uuid : {0}";
        public static String ERROR_INVALID_TASK_UUID = "Invalid task uuid : {0}";
        public static String ERROR_INVALID_STORAGE_CONTAINER_UUID = "Invalid storage container uuid : {0}";
        /// <summary>
        /// From here several texts have no placeholder, so they can be shown without calling
        /// String.Format.
        /// </summary>
        public static String ERROR_AUTH_FAILED = "Authentication Failure";
        public static String ERROR_PLUGIN_EXCEPTIONS = "Java Exceptions";
        public static String ERROR_INTERNAL_SERVER_EXCEPTION = "Unknown Exception from Nutanix Cluster Side";
        public static String ERROR_INVALID_CREDENTIALS = "Invalid Credentials";
        public static String ERROR_CONNECTION_TIME_OUT = "Connection time out(Unable to reach server)";
        /// <summary>
        /// The square brackets around {0} stay in the output: uuid x gives "Object not found, uuid
        /// : [x]".
        /// </summary>
        public static String ERROR_OBJECT_NOT_FOUND = "Object not found, uuid : [{0}]";
        public static String ERROR_DISK_NOT_FOUND = "Disk Not Found";
        public static String ERROR_INSUFFICIENT_PERMISSIONS = "user doesnot have sufficient previliges";
        /// <summary>
        /// The {0} here takes a message rather than a uuid, so the cluster's own reason text is
        /// wrapped into this sentence.
        /// </summary>
        public static String ERROR_INVALID_REQUEST = "Cannot process the request due to message : {0}";
        public static String ERROR_INVALID_IMAGE_ID = "Invalid image uuid : [{0}]";
        public static String ERROR_INVALID_IMAGE_TYPE = "The type of image :%s is invalid ,The valid image Types are [ISO_IMAGE ,DISK_IMAGE]";
        public static String ERROR_UPLOAD_IMAGE = "Error in uploading the image uuid : [{0}]";
        public static String ERROR_NEED_RETRY = "Prism Central does not support v1 and v2 versions retrying with v3";
        public static String ERROR_CONCURRENT_REQUEST_NOT_ALLOWED = "Concurrent request is not allowed please retry";
        public static String ERROR_ISCSI_DATA_SERVICES_IP_NOT_CONFIGURED = "The iscsi data services ip is not configured in the cluster";
        /// <summary>
        /// The embedded newline puts the formatted error detail on a second line, after the
        /// explanation.
        /// </summary>
        public static String ERROR_IMAGE_UPLOAD_NOT_SUPPORT = "Cannot upload image(s) to the current nutanix node, since it has been registered to a Prism Central node.\n Error: {0}";
        public static String ERROR_AFFINITY_POLICY_VIOLATION = "NoHostResources: Requested VM operation failed, because it violates affinity policies. Modify affinity policy setting or power off VMs.";
        public static String ERROR_INVALID_CLUSTER_UUID = "Invalid  Cluster uuid : [{0}]";
    }
}
