/*
 * Defines the COM-visible error holder and the numeric error codes it can carry. CErrorValue pairs
 * an errorID with a message text, and COM reaches it both through ICErrorValue and through the
 * dual class interface that AutoDual generates.
 */
using System;
using System.Runtime.InteropServices;

namespace NutanixPlugin
{
    [Guid("C77F37F8-4AFC-4D60-A0D1-F7AE5D14A3AC")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class CErrorValue : ICErrorValue
    {
        public int errorID { get; set; }
        public string errorMsg { get; set; }
    }

    /// <summary>
    /// Codes from 1000 go up by one each: InvalidVMUUID is 1001 and InvalidClusterUUID is 1019.
    /// </summary>
    public enum ErrorType
    {
        Ok = 0,
        InvalidNULLVMUUID = 1000,
        InvalidVMUUID,
        InvalidSnapshotUUID,
        InvalidHostUUID,
        InvalidNetworkUUID,
        InvalidVolumeGroupUUID,
        InvalidInputParameter,
        InvalidVirtualDiskUUID,
        InvalidTaskUUID,
        InvalidStorageContainerUUID,
        AuthenticationFailed,
        PluginException,
        InternalServerException,
        InvalidCredentials,
        ConnectionTimeOut,
        ObjectNotFound,
        DiskNotFound,
        TaskFailed,
        DataIpNotFound,
        InvalidClusterUUID,
        /// <summary>
        /// The second range restarts at 2001: INVALIDIMAGEID is 2003, and after the explicit 2007
        /// the rest run to ERROR_UPLOAD_IMAGE at 2011.
        /// </summary>
        InsufficientPermissions = 2001,
        INVALIDREQUEST = 2002,
        INVALIDIMAGEID,
        INVALIDIMAGETYPE,
        ERROR_PUT_FILE,
        ERROR_NEED_RETRY,
        SPEC_VERSION_MISMATCH = 2007,
        ERROR_CONCURRENT_REQUEST_NOT_ALLOWED,
        IMAGE_UPLOAD_NOT_SUPPORT,
        ERROR_PROCESSING_RESPONSE_BODY,
        ERROR_UPLOAD_IMAGE
    }
}
