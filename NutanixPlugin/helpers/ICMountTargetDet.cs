/*
 * COM interface for the mount target summary that GetMountTargetDetailsByName returns, including
 * the canBackup flag.
 */
using System;
using System.Runtime.InteropServices;

namespace NutanixPlugin.helpers
{
    [ComVisible(true)]
    [Guid("890BBE1B-C84F-40D9-ABB7-38C74C8BF41E")]
    public interface ICMountTargetDet
    {
        string TargetName { get; set; }
        string TargetUUID { get; set; }
        string[] ProtocolList { get; set; }
        bool canBackup { get; set; }
    }
}
