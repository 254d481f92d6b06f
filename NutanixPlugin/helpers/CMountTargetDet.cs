/*
 * COM-visible mount target summary with name, uuid, protocol list and a canBackup flag, which COM
 * reaches only through ICMountTargetDet.
 */
using System;
using System.Runtime.InteropServices;

namespace NutanixPlugin.helpers
{
    [Guid("d0e73b80-2d91-39db-a302-4edbf47fede7")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class CMountTargetDet: ICMountTargetDet
    {
        public string TargetName { get; set; }
        public string TargetUUID { get; set; }
        public string[] ProtocolList { get; set; }
        public bool canBackup { get; set; }
    }
}
