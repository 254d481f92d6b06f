/*
 * COM interface for the snapshot result that createMountTargetSanpshot returns, with state and
 * error message strings.
 */
using System;
using System.Runtime.InteropServices;

namespace NutanixPlugin.helpers
{
    [ComVisible(true)]
    [Guid("890BBE1B-C84F-40D9-ABB7-38C74C8BF568")]
    public interface ICSnapshotInfo
    {
        string state { get; set; }
        string snapUUID { get; set; }
        string snapName { get; set; }
        string ErrorMsg { get; set; }
    }
}
