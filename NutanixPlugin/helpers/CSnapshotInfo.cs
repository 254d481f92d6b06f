/*
 * COM-visible snapshot result with state, uuid, name and an error message, which COM clients reach
 * only through ICSnapshotInfo.
 */
using System;
using System.Runtime.InteropServices;

namespace NutanixPlugin.helpers
{
    [Guid("d0e73b80-2d91-39db-a302-4edbf47feab7")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class CSnapshotInfo : ICSnapshotInfo
    {
        public string state { get; set; }
        public string snapUUID { get; set; }
        public string snapName { get; set; }
        public string ErrorMsg { get; set; }
    }
}
