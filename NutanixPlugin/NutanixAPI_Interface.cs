/*
 * Declares the COM contracts a client uses to drive the plugin: an error holder, an export
 * interface for partner servers, mount target snapshots and changed-file listing, and a manager
 * interface. Both main interfaces are dual, so callers can bind early through the vtable or late
 * through IDispatch.
 */
using System;
using System.Runtime.InteropServices;

namespace NutanixPlugin
{
    /// <summary>
    /// No InterfaceType attribute is given, so COM exposes this interface in its default dual form.
    /// </summary>
    [ComVisible(true)]
    [Guid("890BBE1B-C84F-40D9-ABB7-38C74C8BF40F")]
    public interface ICErrorValue
    {
        /// <summary>
        /// Gets or Sets the Errorid attribute.
        /// </summary>
        Int32 errorID { get; set; }

        /// <summary>
        /// Gets or Sets the errorMsg attribute.
        /// </summary>
        String errorMsg { get; set; }
    }

    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("82529F6E-6137-4c62-9845-DE4198FA9D1B")]
    public interface INutanixAPIExport
    {
        bool Connect(String ipAddress, String username, String password, String protocol, String port);

        String checkAndCreatePartnerServer(String partnerServerId);

        bool addClientToPartnerServer(String Ip, String partnerServerID);

        bool deletePartnerServerByID(String partnerServerID);

        helpers.ICSnapshotInfo createMountTargetSanpshot(String targetUUID);

        bool deleteMountTargetSnapshot(String snapUuid);

        String GenerateChangedFileList(String currentSnapshot, String baseSnapshot);

        /// <summary>
        /// Token and max_entries are both passed as strings; the returned page's nextPageToken has
        /// the same form as the nextPageToken parameter.
        /// </summary>
        helpers.ICCFTInfo GetNextChangedFilesList(String mountTragetSnapshotDiffUuid, String nextPageToken, String max_entries);

        bool IsTargetSnapshotExist(String snapUuid);

        helpers.ICMountTargetDet GetMountTargetDetailsByName(String MountTargetName);

        /// <summary>
        /// Exposes a CErrorValue, a code with a message, as a read-write property.
        /// </summary>
        CErrorValue err { get; set; }
    }

    /// <summary>
    /// A second dual interface with its own GUID; connectAFS takes the same five string connection
    /// arguments as Connect.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("32529FAE-6137-4c62-9945-DE4198FA9D1B")]
    public interface INutanixManager
    {
        void InitContext();

        bool connectAFS(String ipAddress, String username, String password, String protocol, String port);
    }
}
